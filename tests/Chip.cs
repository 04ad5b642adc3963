using AlgoPhy;
using AlgoSwd;
using AlgoSwdDesignStmSTM32C0;

namespace AlgoStmSTM32C0.Tests
{
    /// <summary>
    /// Puts an STM32C051 into a new programmer's socket, as the host does.
    /// </summary>
    internal static class Chip
    {
        public const uint UniqueOne = 0x44332211, UniqueTwo = 0x88776655, UniqueThree = 0xCCBBAA99;
        public static readonly uint[] OptionOffsets = { 0x00, 0x08, 0x10, 0x18, 0x20, 0x28, 0x30, 0x70 };
        public static readonly uint[] BlankOptions = { 0x3FEFFEAA, 0x1FF, 0, 0x7F, 0x7F, 0x1FF, 0, 0 };

        /// <summary>
        /// A chip with DEV_ID 0x44C (REV_ID 0x1000), 64 KB flash, blank flash and blank option bytes.
        /// </summary>
        public static VhdlMB3_V03Api InSocket(uint idCode = 0x1000044C, uint flashKb = 64)
        {
            var api = new VhdlMB3_V03Api();
            api.InsertChip(0x0BC11477);
            api.WriteTargetWord(0x40015800, idCode);
            api.WriteTargetWord(0x1FFF75A0, flashKb);
            api.WriteTargetWord(0x1FFF7550, UniqueOne);
            api.WriteTargetWord(0x1FFF7554, UniqueTwo);
            api.WriteTargetWord(0x1FFF7558, UniqueThree);
            for (int i = 0; i < OptionOffsets.Length; i++)
                api.WriteTargetWord(0x1FFF7800 + OptionOffsets[i], BlankOptions[i]);
            api.VccPowerDown(); // loads the option bytes
            return api;
        }

        public static T Loaded<T>(VhdlMB3_V03Api api) where T : AlgoSTM32C0, new()
        {
            var driver = new T { FpgaApi = api };
            driver.Init();
            return driver;
        }

        /// <summary>
        /// Points the AP at address with auto-increment and primes the posted DRW read, as the
        /// driver does before a block read.
        /// </summary>
        public static void StartBlock(AlgoSwdDesignSTM32C0 swd, uint address)
        {
            swd.SWD_Write32(SwdCommand.SWD_AP_CSW_WR, 0x03000040 | SwdRegisterBits.SWD_AP_CSW_32BIT | SwdRegisterBits.SWD_AP_CSW_ADDRINC);
            swd.SWD_Write32(SwdCommand.SWD_AP_TAR_WR, address);
            uint primed = 0;
            swd.SWD_Read32(SwdCommand.SWD_AP_DRW_RD, ref primed);
        }
    }
}
