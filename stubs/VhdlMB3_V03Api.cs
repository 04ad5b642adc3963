// Stand-in for the programmer hardware (AlgoPhy.VhdlMB3_V03Api), which cannot be had here.
// An empty shell for now: it holds the members the drivers call.
namespace AlgoPhy
{
    public class VhdlMB3_V03Api
    {
        public void LoadByteCode(byte[] byteCode)
        {
        }

        public uint MBReadMemory(uint address, bool debug = false)
        {
            return 0xFFFFFFFF;
        }

        public void MBWriteMemory(uint value, uint address, bool debug = false)
        {
        }

        public void StartReadDmaTransfer(byte[] data, int length)
        {
        }

        public void SetPin(string pin, bool level)
        {
        }

        public byte[] ReadPin(string pin)
        {
            return new byte[1];
        }

        public void MBControl(MBControlE control, bool on)
        {
        }

        public void VccPowerUp(float voltage)
        {
        }

        public void VioPowerUp(float voltage)
        {
        }

        public void VccPowerDown()
        {
        }

        public void VioPowerDown()
        {
        }
    }
}
