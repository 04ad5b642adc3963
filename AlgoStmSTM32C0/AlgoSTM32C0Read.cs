/*
 * Reads target memory over SWD into slices supplied by the caller, as a step that produces data
 * and leaves the device unchanged. BeginRange records the region's memory-map offset and switches
 * the access port to 32-bit transfers with address increment. Each Read then derives its flash
 * address from that offset and the slice index, and fills the slice buffer with one DMA block
 * read. When IWDGon is set, EndRange() writes 0xAAAA to 0x40003000 once per range; the remaining
 * interface members return fixed values or null.
 */
using System;
using System.Collections.ObjectModel;
using AlgoFoundation;
using AlgoPhy;
using AlgoSwd;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

namespace AlgoStmSTM32C0
{
    [Serializable]
    public class AlgoSTM32C0Read : IProduceDataV3
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        private AlgoPhy.VhdlMB3_V03Api _api;
        private SwdSTM32C0Parameters _params;

        /// <summary>
        /// Byte step between slices when Read computes addresses; it starts as parameters.PageSize,
        /// but SliceSize can replace it.
        /// </summary>
        private long _pageSize;
        public long SliceSize { get { return _pageSize; } set { _pageSize = value; } }

        private bool _enabled = true;
        /// <summary>
        /// Only BeginRange sets this, so Read has no region base until BeginRange has run.
        /// </summary>
        private long _regionAddress;

        public AlgoSTM32C0Read(AlgoPhy.VhdlMB3_V03Api api, SwdSTM32C0Parameters parameters)
        {
            _api = api;
            _params = parameters;
            _pageSize = parameters.PageSize;
        }

        public void Read(IMultiSlice dataSlice)
        {
            Logger.Info("   DUT{0}  ****   SWD Read **** - Length:0x{1:X}, NumOfSlice:0x{2:X}, SliceOffset:{3:X} ", _params.DutId, dataSlice.Length, dataSlice.NumberOfSlices, dataSlice.SliceOffset);
            // The slice index is scaled by the page size, not by Length: with _regionAddress
            // 0x08000000, SliceOffset 3 and _pageSize 0x800, the read starts at 0x08001800.
            var readFlashAddress = (uint)(_regionAddress + dataSlice.SliceOffset * _pageSize);

            Console.WriteLine(" DUT{0} - Read Flash: Address: 0x{1:X}, Length:0x{2:X}", _params.DutId, readFlashAddress, dataSlice.Length);

            // Length bytes go straight into dataSlice.Data; a failed response becomes a
            // ViperException with SWDREADFAIL and the response text, and there is no retry.
            var response = _params.AlgoSwdDesignSTM32C.SWD_ReadBlockDma(readFlashAddress, (int)dataSlice.Length, dataSlice.Data);
            if (response.Fail)
            {
                throw new ViperException(ErrorCodes.SWDREADFAIL, response.ResponseString);
            }
        }

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            _regionAddress = region.MemoryMapOffset;
            Logger.Info("   DUT{0}  ****   SWD Read **** - BeginRange - Region Address {1:X8} ", _params.DutId, _regionAddress);
            // The 32-bit and address-increment bits are ORed onto ApCswInitValue, and nothing in
            // this class clears them again.
            _params.AlgoSwdDesignSTM32C.SWD_Write32(SwdCommand.SWD_AP_CSW_WR, (_params.ApCswInitValue | SwdRegisterBits.SWD_AP_CSW_32BIT | SwdRegisterBits.SWD_AP_CSW_ADDRINC));
        }

        public void EndRange(int[] rangeCrcs)
        {
            Logger.Info("   DUT{0}  ****   SWD Read **** - EndRange ", _params.DutId);
        }

        public void EndRange()
        {
            Logger.Info("   DUT{0}  ****   SWD Read **** - EndRange ", _params.DutId);
            // Write and Verify do this after every slice, but Read does it only once, at the end
            // of the range.
            if (_params.IWDGon)
            {
                _params.AlgoSwdDesignSTM32C.SWD_WriteMemSet(0x40003000u, 0xAAAAu);
            }
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return true;
        }

        public bool Optional { get { return true; } }
        public bool Enabled { get { return _enabled; } set { _enabled = value; } }

        public string Name
        {
            get { return "Read"; }
        }

        public bool ModifiesDevice
        {
            get { return false; }
        }

        public bool RunSerial
        {
            get { return false; }
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public byte[] GetData(byte[] dat)
        {
            return null;
        }

        public byte[] PutData(byte[] dat)
        {
            return null;
        }

        public string Get(string msg)
        {
            return null;
        }

        public string Put(string cmd)
        {
            return null;
        }
    }
}
