using System;
using System.Collections.ObjectModel;

using AlgoBase;
using AlgoFoundation;
using AlgoPhy;

using DataIO.Logger;

using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;
using AlgoSwd;
using AlgoSwdDesignStmSTM32C0;

using AlgoStmSTM32C0;

namespace AlgoStmSTM32C0
{
    // Blank Check for the entire flash
    [Serializable]
    public class AlgoSTM32C0BlankCheck : IRepeatDataV3, ISliceOperationV3
    {
        // Independent watchdog key register and reload key.
        private const UInt32 IwdgKeyRegister = 0x40003000;
        /// <summary>
        /// 0xAAAA is the independent watchdog reload key. Writing it to the key register restarts
        /// the watchdog countdown so a long blank check does not reset the chip.
        /// </summary>
        private const UInt32 IwdgReloadKey = 0xAAAA;

        private SwdSTM32C0Parameters _params;
        private Boolean enabled = true;
        private Int64 _pageSize;
        /// <summary>
        /// Byte offset from the region start, set in BeginRange from the slice index and moved
        /// past each slice in EndWrite.
        /// </summary>
        private UInt32 _startOffset;  // While we are hardcoding to Bank 1, up to AlgoSTM32C0FlashRegister to support region swapping.


        // Constructor Method.
        public AlgoSTM32C0BlankCheck(VhdlMB3_V03Api api, SwdSTM32C0Parameters parameters)
        {
            _params = parameters;
            _api = api;
            enabled = true;
            // The slice size, repeat length and buffer length all come from this one page size, so
            // they always agree.
            _pageSize = parameters.PageSize; /// Page size

            /// Define the buffer once since it won't change throughout the test.
            buffer = new byte[_pageSize];
            // Every byte is 0xFF, the flash blank state, so on-chip data is compared against an
            // all-blank page.
            for (UInt32 i = 0; i < _pageSize; i++) buffer[i] = 0xFF;
        }

        // IOperation Methods
        public Boolean Optional
        {
            get { return true; }
        }

        public Boolean Enabled //IOperation
        {
            get { return enabled; }
            set { enabled = value; }
        }

        public String Name
        {
            get { return "BlankCheck"; }
        }

        /// <summary>
        /// Reports that this step leaves the device unchanged, since it only reads and compares.
        /// </summary>
        public Boolean ModifiesDevice
        {
            get { return false; }
        }

        // ISliceOperation Methods
        public Int64 SliceSize
        {
            get { return _pageSize; }
        }

        // IRepeatData Methods
        public Int64 RepeatLength
        {
            get { return _pageSize; }
            // The setter ignores its value, so RepeatLength always stays equal to the page size.
            set { }
        }

        private Byte[] buffer;
        public Byte[] RepeatData
        {
            get { return buffer; }
            // The setter ignores its value, so the 0xFF buffer cannot be replaced.
            set { }
        }

        /// <summary>
        /// This method is invoked at the beginning of a write slice section.  Note that
        /// a slice failure will not call EndWrite.
        /// </summary>
        public void BeginWrite(IMultiSlice slice)
        {
            // Starts a DMA verify of slice.Length bytes at _startOffset. EndWrite waits for it to
            // finish. If BeginWrite fails, EndWrite is not called.
            MbApiResponse r = _params.AlgoSwdDesignSTM32C.SWD_StartVerifyBlockDma(_startOffset, (UInt32)slice.Length);

            if (r.Fail)
            {
                /// Re-wrap for publishing up the food chain.
                throw new ViperException(ErrorCodes.ErrorExecutingBlankCheck, r.ResponseString);
            }


        }

        /// <summary>
        /// This method is invoked at the end of a write slice section.
        /// </summary>
        public void EndWrite(IMultiSlice slice)
        {
            // Waits for the DMA verify started in BeginWrite. A mismatch or transfer error
            // surfaces here as a failed response.
            MbApiResponse r = _params.AlgoSwdDesignSTM32C.SWD_WaitBlockDma(_startOffset, (UInt32)slice.Length);

            if (r.Fail)
            {
                /// Re-wrap for publishing up the food chain.
                throw new ViperException(ErrorCodes.ErrorExecutingBlankCheck, r.ResponseString);
            }


            /// Ping the watchdog.
            if (_params.IWDGon)
            {
                // Refreshes the watchdog after each slice, so that the gap between refreshes is
                // one page-sized verify.
                _params.AlgoSwdDesignSTM32C.SWD_WriteMemSet(IwdgKeyRegister, IwdgReloadKey);
            }
            /// The next slice follows this one.
            _startOffset += (UInt32)slice.Length;
        }

        public void BeginRange(IMemoryRegion region, Int64 startSliceIndex)
        {
            /// Ping the watchdog one more time to start w/ a fresh timer.
            if (_params.IWDGon)
            {
                _params.AlgoSwdDesignSTM32C.SWD_WriteMemSet(IwdgKeyRegister, IwdgReloadKey);
            }

            /// Tracking number, not func.
            _startOffset = (UInt32)(startSliceIndex * region.SliceSizeBytes);

            /// Configure the size of the DAP-AP transactions.
            _params.AlgoSwdDesignSTM32C.SWD_Write32(SwdCommand.SWD_AP_CSW_WR,
                            _params.ApCswInitValue | SwdRegisterBits.SWD_AP_CSW_32BIT
                                                   | SwdRegisterBits.SWD_AP_CSW_ADDRINC);
        }

        public void EndRange(Int32[] rangeCrc)
        {
            if (_params.IWDGon)
            {
                _params.AlgoSwdDesignSTM32C.SWD_WriteMemSet(IwdgKeyRegister, IwdgReloadKey);
            }
        }

        /// <summary>
        /// Always returns false, whatever is passed in.
        /// </summary>
        public Boolean Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual Boolean Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public String Get(String msg)
        {
            return null;
        }

        public String Put(String cmd)
        {
            return null;
        }

        // Private Members
        private AlgoPhy.VhdlMB3_V03Api _api;

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();


    }
}
