/*
 * Erases an STM32C0 target over SWD when the Viper operation framework calls Run. Run first
 * compares each option-byte register (OPTR, WRP1AR/BR, PCROP1A/B start and end, SECR) with its
 * blank value under a mask. If any of them differs, it raises RDP to level 1, then writes the
 * blank OPTR value, rewrites every protection register to blank, and reloads the option bytes and
 * reconnects SWD after each launch. It then unlocks flash, clears the status error flags and
 * erases pages 0 to PageCount - 1, waiting on BSY1 each time. All register access goes through the
 * SWD design object held in the parameters, while the data object supplies the unlock and
 * reconnect steps and the API drives the EX5 pin.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading;

using DataIO.Viper.DriverInterface.Driver;
using DataIO.Logger;
using DataIO.Viper.DriverBase;

using AlgoPhy;
using AlgoSwd;
using AlgoFoundation;
using ViperExceptions;

namespace AlgoStmSTM32C0
{
    /// <summary>
    /// Erase operation for the driver control tree; it holds no device state beyond the
    /// collaborators handed to the constructor and the enabled flag.
    /// </summary>
    [Serializable]
    public class AlgoSTM32C0Erase : IRun, IOperation
    {
        /// <summary>
        /// Shared by all instances; here it is only used to report a status register that is not
        /// clear before page erase.
        /// </summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Backs Enabled and starts true, so a new instance takes part unless it is switched off.
        /// </summary>
        private bool _enabled = true;
        private readonly VhdlMB3_V03Api _api;
        /// <summary>
        /// Supplies the SWD access object, the CSW base value and PageCount, and Run reads all of
        /// them on every call.
        /// </summary>
        private SwdSTM32C0Parameters _params;
        /// <summary>
        /// Provides the flash and option unlock steps and the SWD reconnect sequence used after
        /// each option-byte reload.
        /// </summary>
        private AlgoSTM32C0Data _swdSTM32C0Data;
        private AlgoTypeSTM32C0 _STM32C0x;

        /// <summary>
        /// Stores references only; nothing is touched on the target until Run is called.
        /// </summary>
        public AlgoSTM32C0Erase(VhdlMB3_V03Api api, SwdSTM32C0Parameters parameter, AlgoSTM32C0Data swdStm32C0Data, AlgoTypeSTM32C0 stm32C0x)
        {
            _api = api;
            _params = parameter;
            _swdSTM32C0Data = swdStm32C0Data;
            _STM32C0x = stm32C0x;
        }

        public void Run()
        {
            Console.WriteLine("E R A S E ... ");

            //set the 32 bit access
            _params.AlgoSwdDesignSTM32C.SWD_Write32(SwdCommand.SWD_AP_CSW_WR, _params.ApCswInitValue | SwdRegisterBits.SWD_AP_CSW_32BIT);

            // Each check reads a register and compares it, under its mask, with the blank value,
            // and the code treats a true result as a mismatch, so each flag is true when that
            // register is not at its default. The final 0 is the argument that later becomes 50 *
            // 1000 when polling BSY1.
            bool RdpErase = _params.AlgoSwdDesignSTM32C.SWD_CompareMemSet(Stm32CRegisters.FLASH_OPTR, Stm32CRegisterValues.FLASH_OPTR_BLANK_VAL, Stm32CRegisterValues.FLASH_OPTR_MSK, 0);
            bool Wrp1arErase = _params.AlgoSwdDesignSTM32C.SWD_CompareMemSet(Stm32CRegisters.FLASH_WRP1AR, Stm32CRegisterValues.FLASH_WRP1_BLANK_VAL, Stm32CRegisterValues.FLASH_WRP1_BLANK_VAL_MSK_64K, 0);
            Console.WriteLine($"wrp1ar: {Wrp1arErase} ");
            bool Wrp1brErase = _params.AlgoSwdDesignSTM32C.SWD_CompareMemSet(Stm32CRegisters.FLASH_WRP1BR, Stm32CRegisterValues.FLASH_WRP1_BLANK_VAL, Stm32CRegisterValues.FLASH_WRP1_BLANK_VAL_MSK_64K, 0);
            Console.WriteLine($"wrp1br: {Wrp1brErase} ");
            bool PcropStatus = _params.AlgoSwdDesignSTM32C.SWD_CompareMemSet(Stm32CRegisters.FLASH_PCROP1ASR, Stm32CRegisterValues.FLASH_PCROP1ASR_BLANK_VAL, Stm32CRegisterValues.FLASH_PCROP1ASR_BLANK_VAL_MSK_64K, 0);
            Console.WriteLine($"pcrop1asr: {PcropStatus} ");
            bool PCropErase = _params.AlgoSwdDesignSTM32C.SWD_CompareMemSet(Stm32CRegisters.FLASH_PCROP1AER, Stm32CRegisterValues.FLASH_PCROP1AER_BLANK_VAL, Stm32CRegisterValues.FLASH_PCROP1AER_BLANK_VAL_MSK_64K, 0);
            Console.WriteLine($"pcrop1aer: {PCropErase} ");
            bool PcropBstatus = _params.AlgoSwdDesignSTM32C.SWD_CompareMemSet(Stm32CRegisters.FLASH_PCROP1BSR, Stm32CRegisterValues.FLASH_PCROP1BSR_BLANK_VAL, Stm32CRegisterValues.FLASH_PCROP1BSR_BLANK_VAL_MSK_64K, 0);
            Console.WriteLine($"pcrop1bsr: {PcropBstatus} ");
            bool PCropBErase = _params.AlgoSwdDesignSTM32C.SWD_CompareMemSet(Stm32CRegisters.FLASH_PCROP1BER, Stm32CRegisterValues.FLASH_PCROP1BER_BLANK_VAL, Stm32CRegisterValues.FLASH_PCROP1BER_BLANK_VAL_MSK_64K, 0);
            Console.WriteLine($"pcrop1ber: {PCropBErase} ");
            bool SecProtErase = _params.AlgoSwdDesignSTM32C.SWD_CompareMemSet(Stm32CRegisters.FLASH_SECR, Stm32CRegisterValues.FLASH_SECR_BLANK_VAL, Stm32CRegisterValues.FLASH_SECR_BLANK_VAL_MSK, 0);
            Console.WriteLine($"secr: {SecProtErase} ");

            // A single non-default register sends the target through the whole option-byte
            // sequence; when all eight match, Run goes straight to page erase.
            if ((RdpErase ||Wrp1arErase || Wrp1brErase || PcropStatus || PCropErase || PcropBstatus || PCropBErase || SecProtErase))
            {
                uint regval = 0;
                Console.WriteLine(" ... Erase Option Bytes - Optionbytes are not default set.");
                //set the 32 bit access
                _params.AlgoSwdDesignSTM32C.SWD_Write32(SwdCommand.SWD_AP_CSW_WR, _params.ApCswInitValue | SwdRegisterBits.SWD_AP_CSW_32BIT);

                // Both locks must be opened before option writes go to FLASH_CR, and the check
                // below throws if LOCK or OPTLOCK still reads set.
                _swdSTM32C0Data.UnlockPeLock();
                _swdSTM32C0Data.UnlockOptLock();

                _params.AlgoSwdDesignSTM32C.SWD_ReadMemSet(ref regval, Stm32CRegisters.FLASH_CR, "ProgErase ControlRegister");

                if (_params.AlgoSwdDesignSTM32C.SWD_CompareMemSet(Stm32CRegisters.FLASH_CR, 0x0, (Stm32CRegisterValues.FLASH_CR_LOCK | Stm32CRegisterValues.FLASH_CR_OPTLOCK), 0))
                {
                    throw new ViperException(ErrorCodes.BlankVerifyFail, " Failed to unlock the OPT/flash... ");
                }

                // PCROP1AER gets 0x80000000 and SECR is cleared before RDP is raised to level 1.
                _params.AlgoSwdDesignSTM32C.SWD_WriteMemSet(Stm32CRegisters.FLASH_PCROP1AER, 0x80000000u);

                _params.AlgoSwdDesignSTM32C.SWD_WriteMemSet(Stm32CRegisters.FLASH_SECR, 0);

                //Set rdp_level1
                _params.AlgoSwdDesignSTM32C.SWD_WriteMemSet(Stm32CRegisters.FLASH_OPTR, Stm32CRegisterValues.FLASH_OPTR_RDP_LEVEL1);

                // A short pause follows, then a wait for BSY1 to drop before the option program is
                // started.
                Thread.Sleep(10);

                _params.AlgoSwdDesignSTM32C.SWD_CompareMemSet(Stm32CRegisters.FLASH_SR, 0, Stm32CRegisterValues.FLASH_SR_BSY1, 50 * 1000);

                //Option Program Start
                _params.AlgoSwdDesignSTM32C.SWD_WriteMemSet(Stm32CRegisters.FLASH_CR, Stm32CRegisterValues.FLASH_CR_OPTSTRT);

                // The code polls BSY1 with the 50 * 1000 argument, and a true result means it did
                // not clear, so the level 1 step is abandoned.
                if (_params.AlgoSwdDesignSTM32C.SWD_CompareMemSet(Stm32CRegisters.FLASH_SR, 0, Stm32CRegisterValues.FLASH_SR_BSY1, 50 * 1000))
                {
                    throw new ViperException(ErrorCodes.BlankVerifyFail, " Erase - Set Level 1 timeout ... ");
                }

                //Option Program Rload
                _params.AlgoSwdDesignSTM32C.SWD_WriteMemSet(Stm32CRegisters.FLASH_CR, Stm32CRegisterValues.FLASH_CR_OBL_LAUNCH);


                // After OBL_LAUNCH the code drives EX5 low and rebuilds the SWD connection and
                // debug mode before it touches the target again.
                Thread.Sleep(1);

                _api.SetPin("EX5", false);
                Thread.Sleep(100);

                // ConnectSwd and EnterDebugMode both report failure by returning true.
                if (_swdSTM32C0Data.ConnectSwd())
                {
                    throw new ViperException(ErrorCodes.UartTimeout, " Error in ConnectSwd() ");
                }

                if (_swdSTM32C0Data.EnterDebugMode())
                {
                    throw new ViperException(ErrorCodes.UartTimeout, " Error in EnterDebugMode() ");
                }
                //set the 32 bit access
                _params.AlgoSwdDesignSTM32C.SWD_Write32(SwdCommand.SWD_AP_CSW_WR, _params.ApCswInitValue | SwdRegisterBits.SWD_AP_CSW_32BIT);

                // After reconnecting, both locks are reopened and checked exactly as in the first
                // pass.
                _swdSTM32C0Data.UnlockPeLock();
                _swdSTM32C0Data.UnlockOptLock();

                _params.AlgoSwdDesignSTM32C.SWD_ReadMemSet(ref regval, Stm32CRegisters.FLASH_CR, "ProgErase ControlRegister");

                if (_params.AlgoSwdDesignSTM32C.SWD_CompareMemSet(Stm32CRegisters.FLASH_CR, 0x0, (Stm32CRegisterValues.FLASH_CR_LOCK | Stm32CRegisterValues.FLASH_CR_OPTLOCK), 0))
                {
                    throw new ViperException(ErrorCodes.BlankVerifyFail, " Failed1 to unlock the OPT/flash... ");
                }
                _params.AlgoSwdDesignSTM32C.SWD_WriteMemSet(Stm32CRegisters.FLASH_PCROP1AER, 0x80000000u);

                // Writes the blank OPTR value in place of the level 1 value written before the
                // reload; the 500 ms pause before polling BSY1 is the longest wait in this
                // sequence.
                _params.AlgoSwdDesignSTM32C.SWD_WriteMemSet(Stm32CRegisters.FLASH_OPTR, Stm32CRegisterValues.FLASH_OPTR_BLANK_VAL);

                Thread.Sleep(500);

                if (_params.AlgoSwdDesignSTM32C.SWD_CompareMemSet(Stm32CRegisters.FLASH_SR, 0, Stm32CRegisterValues.FLASH_SR_BSY1, 50 * 1000))
                {
                    throw new ViperException(ErrorCodes.BlankVerifyFail, " Erase - Set Level 0 timeout ... ");
                }

                // Each protection register is rewritten to its blank value in turn. BSY1 must
                // clear after each write, or the erase aborts with a message naming that register.
                _params.AlgoSwdDesignSTM32C.SWD_WriteMemSet(Stm32CRegisters.FLASH_WRP1AR, Stm32CRegisterValues.FLASH_WRP1_BLANK_VAL);
                if (_params.AlgoSwdDesignSTM32C.SWD_CompareMemSet(Stm32CRegisters.FLASH_SR, 0, Stm32CRegisterValues.FLASH_SR_BSY1, 50 * 1000))
                {
                    throw new ViperException(ErrorCodes.BlankVerifyFail, " Erase - FLASH_WRP1AR timeout ... ");
                }
                _params.AlgoSwdDesignSTM32C.SWD_WriteMemSet(Stm32CRegisters.FLASH_WRP1BR, Stm32CRegisterValues.FLASH_WRP1_BLANK_VAL);
                if (_params.AlgoSwdDesignSTM32C.SWD_CompareMemSet(Stm32CRegisters.FLASH_SR, 0, Stm32CRegisterValues.FLASH_SR_BSY1, 50 * 1000))
                {
                    throw new ViperException(ErrorCodes.BlankVerifyFail, " Erase - FLASH_WRP1BR timeout ... ");
                }
                _params.AlgoSwdDesignSTM32C.SWD_WriteMemSet(Stm32CRegisters.FLASH_PCROP1ASR, Stm32CRegisterValues.FLASH_PCROP1ASR_BLANK_VAL);
                if (_params.AlgoSwdDesignSTM32C.SWD_CompareMemSet(Stm32CRegisters.FLASH_SR, 0, Stm32CRegisterValues.FLASH_SR_BSY1, 50 * 1000))
                {
                    throw new ViperException(ErrorCodes.BlankVerifyFail, " Erase - FLASH_PCROP1A_START timeout ... ");
                }
                _params.AlgoSwdDesignSTM32C.SWD_WriteMemSet(Stm32CRegisters.FLASH_PCROP1BSR, Stm32CRegisterValues.FLASH_PCROP1BSR_BLANK_VAL);
                if (_params.AlgoSwdDesignSTM32C.SWD_CompareMemSet(Stm32CRegisters.FLASH_SR, 0, Stm32CRegisterValues.FLASH_SR_BSY1, 50 * 1000))
                {
                    throw new ViperException(ErrorCodes.BlankVerifyFail, " Erase - FLASH_PCROP1BSR_START timeout ... ");
                }
                _params.AlgoSwdDesignSTM32C.SWD_WriteMemSet(Stm32CRegisters.FLASH_PCROP1BER, Stm32CRegisterValues.FLASH_PCROP1BER_BLANK_VAL);
                if (_params.AlgoSwdDesignSTM32C.SWD_CompareMemSet(Stm32CRegisters.FLASH_SR, 0, Stm32CRegisterValues.FLASH_SR_BSY1, 50 * 1000))
                {
                    throw new ViperException(ErrorCodes.BlankVerifyFail, " Erase - FLASH_PCROP1BER_END timeout ... ");
                }
                _params.AlgoSwdDesignSTM32C.SWD_WriteMemSet(Stm32CRegisters.FLASH_SECR, Stm32CRegisterValues.FLASH_SECR_BLANK_VAL);
                if (_params.AlgoSwdDesignSTM32C.SWD_CompareMemSet(Stm32CRegisters.FLASH_SR, 0, Stm32CRegisterValues.FLASH_SR_BSY1, 50 * 1000))
                {
                    throw new ViperException(ErrorCodes.BlankVerifyFail, " Erase - FLASH_SECR timeout ... ");
                }

                //Option Program Start
                _params.AlgoSwdDesignSTM32C.SWD_WriteMemSet(Stm32CRegisters.FLASH_CR, Stm32CRegisterValues.FLASH_CR_OPTSTRT);

                // Commits all the blank values written above in one option program, using the same
                // BSY1 timeout as the other steps.
                if (_params.AlgoSwdDesignSTM32C.SWD_CompareMemSet(Stm32CRegisters.FLASH_SR, 0, Stm32CRegisterValues.FLASH_SR_BSY1, 50 * 1000))
                {
                    throw new ViperException(ErrorCodes.BlankVerifyFail, " Erase Option bytes timeout ... ");
                }

                //Option Program Rload
                _params.AlgoSwdDesignSTM32C.SWD_WriteMemSet(Stm32CRegisters.FLASH_CR, Stm32CRegisterValues.FLASH_CR_OBL_LAUNCH);

                // Second reload and reconnect, so the page erase below runs on a freshly connected
                // session.
                Thread.Sleep(1);

                _api.SetPin("EX5", false);
                Thread.Sleep(100);

                if (_swdSTM32C0Data.ConnectSwd())
                {
                    throw new ViperException(ErrorCodes.UartTimeout, " Error in ConnectSwd() ");
                }

                if (_swdSTM32C0Data.EnterDebugMode())
                {
                    throw new ViperException(ErrorCodes.UartTimeout, " Error in EnterDebugMode() after erease option bytes ");
                }
                //set the 32 bit access
                _params.AlgoSwdDesignSTM32C.SWD_Write32(SwdCommand.SWD_AP_CSW_WR, _params.ApCswInitValue | SwdRegisterBits.SWD_AP_CSW_32BIT);

                _swdSTM32C0Data.UnlockPeLock();
                _swdSTM32C0Data.UnlockOptLock();

                _params.AlgoSwdDesignSTM32C.SWD_ReadMemSet(ref regval, Stm32CRegisters.FLASH_CR, "ProgErase ControlRegister");

                // Final lock check; on success the option-byte path falls through to the same page
                // erase used when every register was already blank.
                if (_params.AlgoSwdDesignSTM32C.SWD_CompareMemSet(Stm32CRegisters.FLASH_CR, 0x0, (Stm32CRegisterValues.FLASH_CR_LOCK | Stm32CRegisterValues.FLASH_CR_OPTLOCK), 0))
                {
                    throw new ViperException(ErrorCodes.BlankVerifyFail, " Failed2 to unlock the OPT/flash... ");
                }

            }

            // Page erase only needs the flash lock, so only UnlockPeLock is called and only LOCK
            // is checked; this check passes 1 as the last argument instead of 0.
            Console.WriteLine(" ... Page - ERASE Flash Memory only.");
            _swdSTM32C0Data.UnlockPeLock();

            if (_params.AlgoSwdDesignSTM32C.SWD_CompareMemSet(Stm32CRegisters.FLASH_CR, 0x0, Stm32CRegisterValues.FLASH_CR_LOCK, 1))
            {
                throw new ViperException(ErrorCodes.BlankVerifyFail, " Failed to unlock the flash...***************** ");
            }
            //Always clear errors before starting page erase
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

            // If the status register still shows flags under FLASH_SR_MSK after clearing, that is
            // only logged and the erase carries on.
            if (_params.AlgoSwdDesignSTM32C.SWD_CompareMemSet(Stm32CRegisters.FLASH_SR, 0, Stm32CRegisterValues.FLASH_SR_MSK, 0))
            {
                Logger.Info(" the erase SR is not clear");
            }

            // Pages are erased one at a time; a PageCount of 0 skips the loop, and Run then
            // returns having handled only the option bytes.
            for (UInt32 page = 0; page < _params.PageCount; page++)
            {
                //Set PER bit before selecting Page
                _params.AlgoSwdDesignSTM32C.SWD_WriteMemSet(Stm32CRegisters.FLASH_CR, Stm32CRegisterValues.FLASH_CR_PER);
                // The page number is shifted left by 3 into the page field of FLASH_CR. For page 5
                // that adds 0x28 alongside PER and START, and START begins the erase.
                _params.AlgoSwdDesignSTM32C.SWD_WriteMemSet(Stm32CRegisters.FLASH_CR, Stm32CRegisterValues.FLASH_CR_PER | Stm32CRegisterValues.FLASH_CR_START | page << 3);

                // A brief pause comes before BSY1 is polled for this page.
                Thread.Sleep(1);

                if (_params.AlgoSwdDesignSTM32C.SWD_CompareMemSet(Stm32CRegisters.FLASH_SR, 0, Stm32CRegisterValues.FLASH_SR_BSY1, 50 * 1000))
                {
                    throw new ViperException(ErrorCodes.BlankVerifyFail, " Erase main flash error... ");
                }

                // Clearing FLASH_CR drops PER and the page number, so the next pass starts from an
                // empty control register.
                _params.AlgoSwdDesignSTM32C.SWD_WriteMemSet(Stm32CRegisters.FLASH_CR, 0);
            }
        }

        /// <summary>
        /// Always reports the operation as valid and adds nothing to errors.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return true;
        }

        #region IOperation Members

        /// <summary>
        /// Fixed at false, so the control tree cannot pass over this erase.
        /// </summary>
        public bool Optional
        {
            get
            {
                //If this is true then OK to not run and still
                //follow the control tree connection to the next driver...

                return false;
            }
        }

        #endregion

        #region IDriver Members

        /// <summary>
        /// Backed by _enabled, which starts true.
        /// </summary>
        public bool Enabled { get { return _enabled; } set { _enabled = value; } }

        public String Name
        {
            get { return "Chip Erase"; }
        }

        /// <summary>
        /// Fixed true, because Run writes option bytes and erases flash on the target.
        /// </summary>
        public bool ModifiesDevice
        {
            get { return true; }
        }

        public bool RunSerial
        {
            get { return false; }
        }

        /// <summary>
        /// Always returns false and leaves errors untouched; it is virtual, so a subclass can
        /// supply a real test.
        /// </summary>
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            //parent class does not use test...
            return false;
        }

        /// <summary>
        /// Returns null whatever is passed, and Run takes no data through these calls.
        /// </summary>
        public byte[] GetData(byte[] dat)
        {
            //returns all the data seen by the driver
            return null;
        }

        public byte[] PutData(byte[] dat)
        {
            //seeds all the data to be seen by the driver
            return null;
        }

        /// <summary>
        /// Both string hooks ignore their argument and return null.
        /// </summary>
        public string Get(string msg)
        {
            return null; // this method is called with a command string
        }

        public string Put(string cmd)
        {
            return null;
        }
        #endregion
    }
}
