/*
 * Checks target memory against slice data over SWD, as a consumer step that does not modify the
 * device. BeginRange sets a byte offset from the starting slice index and turns on 32-bit access
 * with address increment. Each slice is verified in two halves: BeginWrite starts a DMA verify at
 * the current offset and EndWrite waits for its result, so the two calls must come in pairs.
 * EndWrite advances the offset by the slice length, and EndRange(int[]) drops the
 * address-increment bit again.
 */
using System;
using System.Collections.ObjectModel;
using AlgoFoundation;
using AlgoPhy;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;
using AlgoSwd;

namespace AlgoStmSTM32C0
{
    [Serializable]
    public class AlgoSTM32C0Verify : IConsumeDataV3
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        private SwdSTM32C0Parameters _params;
        private long _pageSize;
        /// <summary>
        /// Byte offset from the slice index, not an absolute address: unlike Read, BeginRange does
        /// not add the region's memory-map offset.
        /// </summary>
        private uint _startOffset;
        private AlgoPhy.VhdlMB3_V03Api _api;
        private bool _enabled = true;

        public AlgoSTM32C0Verify(AlgoPhy.VhdlMB3_V03Api api, SwdSTM32C0Parameters parameters)
        {
            _params = parameters;
            _api = api;
            _pageSize = parameters.PageSize;
        }

        public string Name
        {
            get { return "Verify"; }
        }

        public bool ModifiesDevice
        {
            get { return false; }
        }

        public long SliceSize { get { return _pageSize; } set { _pageSize = value; } }

        public void BeginWrite(IMultiSlice slice)
        {
            // Both this start call and the wait in EndWrite raise SWDECUVERIFYFAIL, so the error
            // code alone does not tell which stage failed.
            var response = _params.AlgoSwdDesignSTM32C.SWD_StartVerifyBlockDma(_startOffset, (uint)slice.Length);
            if (response.Fail)
            {
                throw new ViperException(ErrorCodes.SWDECUVERIFYFAIL, response.ResponseString);
            }
        }

        public void EndWrite(IMultiSlice slice)
        {
            var response = _params.AlgoSwdDesignSTM32C.SWD_WaitBlockDma(_startOffset, (uint)slice.Length);
            
            if (response.Fail)
            {
                throw new ViperException(ErrorCodes.SWDECUVERIFYFAIL, response.ResponseString);
            }

            // This runs only after the wait succeeds, so a failed slice throws before this write
            // and before _startOffset moves.
            if (_params.IWDGon)
            {
                _params.AlgoSwdDesignSTM32C.SWD_WriteMemSet(0x40003000u, 0xAAAAu);
            }
            // The next slice follows this one.
            _startOffset += (uint)slice.Length;
        }

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            // With startSliceIndex 2 and SliceSizeBytes 0x800, the first verify starts at offset
            // 0x1000.
            _startOffset = (uint)(startSliceIndex * region.SliceSizeBytes);
            _params.AlgoSwdDesignSTM32C.SWD_Write32(SwdCommand.SWD_AP_CSW_WR, (_params.ApCswInitValue | SwdRegisterBits.SWD_AP_CSW_32BIT | SwdRegisterBits.SWD_AP_CSW_ADDRINC));
        }

        public void EndRange(int[] rangeCrcs)
        {
            _params.AlgoSwdDesignSTM32C.SWD_Write32(SwdCommand.SWD_AP_CSW_WR, (_params.ApCswInitValue | SwdRegisterBits.SWD_AP_CSW_32BIT));
        }

        /// <summary>
        /// Does nothing; only the overload taking range CRCs resets the access port, and it ignores
        /// those CRCs.
        /// </summary>
        public void EndRange()
        {
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return true;
        }

        public bool Optional { get { return true; } }
        public bool Enabled { get { return _enabled; } set { _enabled = value; } }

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
