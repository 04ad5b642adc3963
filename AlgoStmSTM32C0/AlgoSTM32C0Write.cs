/*
 * Programs target flash over SWD, one range of slices at a time. BeginRange computes the starting
 * byte offset and unlocks the flash controller if its lock bit is set. It then writes the status
 * error bits and sets FLASH_CR to the programming bit. Each slice is programmed by a BeginWrite
 * that starts a DMA block write and an EndWrite that waits for it and advances the offset.
 * EndRange(int[]) writes zero to FLASH_CR, so the controller state set in BeginRange holds for
 * every slice in between.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using AlgoFoundation;
using AlgoPhy;
using AlgoSwd;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

namespace AlgoStmSTM32C0
{
    [Serializable]
    public class AlgoSTM32C0Write : IConsumeDataV3
    {
        private readonly Stopwatch _timer;
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        private SwdSTM32C0Parameters _params;
        private AlgoPhy.VhdlMB3_V03Api _api;
        private uint _startOffset;
        /// <summary>
        /// Unlike Read and Verify, page size and unit size come from constructor arguments rather
        /// than from the parameters object.
        /// </summary>
        private long _pageSize;
        /// <summary>
        /// Passed unchanged as the unit size to every SWD_StartWriteBlockDma call.
        /// </summary>
        private uint _unitSize;

        private bool _enabled = true;

        public AlgoSTM32C0Write(AlgoPhy.VhdlMB3_V03Api api, SwdSTM32C0Parameters parameters, uint pageSize, uint unitSize)
        {
            _params = parameters;
            _api = api;
            _timer = new Stopwatch();
            _pageSize = pageSize;
            _unitSize = unitSize;
        }

        public long SliceSize { get { return _pageSize; } set { _pageSize = value; } }
        public bool Optional { get { return true; } }
        public bool Enabled { get { return _enabled; } set { _enabled = value; } }

        public string Name
        {
            get { return "Program"; }
        }

        public bool ModifiesDevice
        {
            get { return true; }
        }

        public bool RunSerial
        {
            get { return false; }
        }

        public void BeginWrite(IMultiSlice slice)
        {
            // BeginRange leaves the port in 32-bit mode without address increment while it touches
            // flash registers, so each slice turns increment back on before its block transfer.
            _params.AlgoSwdDesignSTM32C.SWD_Write32(SwdCommand.SWD_AP_CSW_WR, (_params.ApCswInitValue | SwdRegisterBits.SWD_AP_CSW_32BIT | SwdRegisterBits.SWD_AP_CSW_ADDRINC));

            Logger.Info("   DUT{0}  BeginWrite: NumberOfSlices={1} Length={2}, SliceOffset={3}", _params.DutId, slice.NumberOfSlices, slice.Length, slice.SliceOffset);
            Logger.Info("   DUT{0}  BeginWrite: Call MB; _StartOffset={1:X} Length={2:X}, Delay={3}", _params.DutId, _startOffset, slice.Length, _params.ProgDelay);

            // Only starts the transfer; EndWrite waits for it, reports its result and moves
            // _startOffset past the slice.
            var response = _params.AlgoSwdDesignSTM32C.SWD_StartWriteBlockDma(_startOffset, (uint)slice.Length, _unitSize);

            if (response.Fail)
            {
                Logger.Error("error happened******************");
                throw new ViperException(ErrorCodes.SWDWRITEFAIL, response.ResponseString);
            }
        }

        public void EndWrite(IMultiSlice slice)
        {
            Logger.Info("   DUT{0}  EndWrite: NumberOfSlices={1} Length={2}, SliceOffset={3}", _params.DutId, slice.NumberOfSlices, slice.Length, slice.SliceOffset);
            var response = _params.AlgoSwdDesignSTM32C.SWD_WaitBlockDma(_startOffset, (uint)slice.Length);

            // Failures here and in BeginWrite both raise SWDWRITEFAIL, so the code does not tell
            // the start and the wait apart.
            if (response.Fail)
            {
                throw new ViperException(ErrorCodes.SWDWRITEFAIL, response.ResponseString);
            }

            if (_params.IWDGon)
            {
                _params.AlgoSwdDesignSTM32C.SWD_WriteMemSet(0x40003000u, 0xAAAAu);
            }
            // With _startOffset 0x1000 and a 0x800-byte slice, the next BeginWrite starts at
            // 0x1800; an exception above leaves the offset unchanged.
            _startOffset += (uint)slice.Length;
        }

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            Logger.Info("   DUT{0}  * SWD Write * - BeginRange {1}, SliceIndex={2}, SliceSize{3}, ProgMinsize{4}", _params.DutId, region.Name, startSliceIndex, region.SliceSizeBytes, region.SubRangeMinSize);
            // Offset is the slice index times the slice size in bytes, relative to the region;
            // index 4 with 0x800-byte slices gives 0x2000.
            _startOffset = (uint)(startSliceIndex * region.SliceSizeBytes);
            _params.AlgoSwdDesignSTM32C.SWD_Write32(SwdCommand.SWD_AP_CSW_WR, (_params.ApCswInitValue | SwdRegisterBits.SWD_AP_CSW_32BIT));

            // The lock test runs twice. The first decides whether to write the two keys to
            // FLASH_KEYR in order; the second checks again, and a lock that is still set throws
            // FAILTOUNLOCKFLASH before any programming bit is set.
            if (_params.AlgoSwdDesignSTM32C.SWD_CompareMemSet(Stm32CRegisters.FLASH_CR, 0, Stm32CRegisterValues.FLASH_CR_LOCK, 0))
            {
                Console.WriteLine("   DUT{0} - Unlock Program Prog ", _params.DutId);
                _params.AlgoSwdDesignSTM32C.SWD_WriteMemSet(Stm32CRegisters.FLASH_KEYR, Stm32CRegisterValues.FLASH_KEY1);
                _params.AlgoSwdDesignSTM32C.SWD_WriteMemSet(Stm32CRegisters.FLASH_KEYR, Stm32CRegisterValues.FLASH_KEY2);
            }

            if (_params.AlgoSwdDesignSTM32C.SWD_CompareMemSet(Stm32CRegisters.FLASH_CR, 0, Stm32CRegisterValues.FLASH_CR_LOCK, 0))
            {
                throw new ViperException(ErrorCodes.FAILTOUNLOCKFLASH, " Failed to unlock the flash... BeginRange");
            }

            // All the listed error bits go to FLASH_SR in one write, before PG is set.
            _params.AlgoSwdDesignSTM32C.SWD_WriteMemSet(Stm32CRegisters.FLASH_SR, Stm32CRegisterValues.FLASH_SR_OPTVERR |
                                                                                  Stm32CRegisterValues.FLASH_SR_RDERR |
                                                                                  Stm32CRegisterValues.FLASH_SR_FASTERR |
                                                                                  Stm32CRegisterValues.FLASH_SR_MISSERR |
                                                                                  Stm32CRegisterValues.FLASH_SR_PGSERR |
                                                                                  Stm32CRegisterValues.FLASH_SR_SIZEERR |
                                                                                  Stm32CRegisterValues.FLASH_SR_PGAERR |
                                                                                  Stm32CRegisterValues.FLASH_SR_WRPERR |
                                                                                  Stm32CRegisterValues.FLASH_SR_PROGERR |
                                                                                  Stm32CRegisterValues.FLASH_SR_OPERR);

            // The value written is FLASH_CR_PG alone, and it stays in place until EndRange(int[])
            // writes zero.
            _params.AlgoSwdDesignSTM32C.SWD_WriteMemSet(Stm32CRegisters.FLASH_CR, Stm32CRegisterValues.FLASH_CR_PG);
        }

        public void EndRange(int[] rangeCrcs)
        {
            // Zero carries neither PG nor any other bit; the access port stays in the mode the
            // last BeginWrite left it in.
            _params.AlgoSwdDesignSTM32C.SWD_WriteMemSet(Stm32CRegisters.FLASH_CR, 0);
        }

        public void EndRange()
        {
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            // Returns false, while Read and Verify return true from Validate; errors is left
            // untouched.
            return false;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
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
