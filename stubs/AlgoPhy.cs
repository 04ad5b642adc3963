// Stand-in for the programmer framework's enums (AlgoPhy), which cannot be had here.
namespace AlgoPhy
{
    public enum MBControlE
    {
        SWD
    }

    public enum VoltageLevels
    {
        VoltageLevelNA,
        LEVEL_1_8,
        V1p8 = LEVEL_1_8,
        LEVEL_2_5,
        LEVEL_3_3
    }
}
