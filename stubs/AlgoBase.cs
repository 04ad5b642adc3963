// Stand-in for the host framework's soft-processor support (AlgoBase), which cannot be had here:
// a command library hands its byte code to the programmer, which starts its soft processor.
using AlgoPhy;

namespace AlgoBase
{
    public interface IMicroBlaze
    {
        byte[] GetByteCode();
    }

    public class MbApiResponse
    {
        public bool Fail { get; set; }
        public string ResponseString { get; set; }
        public uint ResponseValue { get; set; }
    }

    public static class MicroBlazeHandler
    {
        public static void LoadByteCode(IMicroBlaze microBlaze, VhdlMB3_V03Api api)
        {
            api.LoadByteCode(microBlaze.GetByteCode());
        }
    }
}
