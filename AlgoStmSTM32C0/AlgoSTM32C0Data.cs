/*
 * Drives an STM32C0 target over SWD through a MicroBlaze-based programmer: it loads and handshakes
 * the MicroBlaze byte code, connects the SWD debug port, halts the core and unlocks and writes the
 * flash option registers. Init must run first, because it stores the programmer API and the
 * parameter object that every later hardware method uses, and it picks the write-protection masks
 * and option-byte size from the flash size. A normal sequence is SetUpMicroBlaze, ConnectSwd,
 * EnterDebugMode, the unlock methods, the register write and verify methods, then
 * OptionByteLoading, which resets and reconnects. Boolean-returning SWD helpers are treated as
 * failed when they return true, and the write paths turn that into a ViperException.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Threading;

using AlgoBase;

using AlgoFoundation;

using AlgoPhy;

using AlgoSwd;

using AlgoSwdDesignStmSTM32C0;

using DataIO.Logger;

using ViperExceptions;

namespace AlgoStmSTM32C0
{
    /// <summary>
    /// Holds per-target state and the low-level SWD sequences for one device; _api and _params are
    /// null until Init runs.
    /// </summary>
    public class AlgoSTM32C0Data
    {
        #region - - - Attributes  - - - - - - - - - - - - - - - - - - - -
        /// <summary>
        /// One logger is shared by all instances; buffer dumps and SWD errors go here, while the
        /// unlock messages go to the console.
        /// </summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Back reference set only by the one-argument constructor; the parameterless constructor
        /// leaves it null.
        /// </summary>
        public AlgoSTM32C0 Ref;
        VhdlMB3_V03Api _api;
        SwdSTM32C0Parameters _params;

        /// <summary>
        /// Set by Init from McuFlashSize; for a flash size not listed in the switch, the masks keep
        /// their previous values, which are zero on a fresh instance.
        /// </summary>
        public uint Wrprot1Mask;
        public uint Wrprot2Mask;
        public uint OptionByteSize;
        /// <summary>
        /// Eight default words filled by SetRegisterValues each time Init runs, so a second Init
        /// replaces the array with a new one.
        /// </summary>
        public uint[] RegDefaultValueSTMC0x1_64K;


        #endregion - - - Attributes  - - - - - - - - - - - - - - - - - - - -

        public AlgoSTM32C0Data()
        {
        }

        #region - - - public functions - - - - - - - - - - - - - - - - - - - -
        //*********************************************************
        // Init
        //**********************************************************
        public AlgoSTM32C0Data(AlgoSTM32C0 classRef)
        {
            this.Ref = classRef;
        }

        /// <summary>
        /// Call this before any hardware method. Example: with McuFlashSize 192, Wrprot1Mask
        /// becomes 0xFFFFFFFF, Wrprot2Mask becomes 0xFFFF and OptionByteSize becomes 0x20, while
        /// every smaller listed size uses 0x10.
        /// </summary>
        public void Init(VhdlMB3_V03Api api, SwdSTM32C0Parameters parameter)
        {
            _api = api;
            _params = parameter;

            // Runs before the switch, so the default table is present even when the flash size
            // matches no case.
            SetRegisterValues();

            // There is no default branch; an unlisted size leaves the masks and OptionByteSize
            // unchanged.
            switch (_params.McuFlashSize)
            {
                case 16: // C031K4 Flash base 0x08000000
                    Wrprot1Mask = 0b00001111;
                    Wrprot2Mask = 0;
                    OptionByteSize = 0x10;
                    break;
                case 32: // C011K8 Flash base 0x08000000 C051F8 Flash base 0x08000000
                    Wrprot1Mask = 0b11111111;
                    Wrprot2Mask = 0;
                    OptionByteSize = 0x10;
                    break;
                case 64: // C031K6, C051C6, C011D8, C031C6, C051F8, C031D8, C071RB, C051T6, C011K8, C011D8, C051R8, C091NE
                    // Flash base 0x08000000
                    Wrprot1Mask = 0xFFFF;
                    Wrprot2Mask = 0;
                    OptionByteSize = 0x10;
                    break;
                case 128: // C051D8, (C091N8)
                    Wrprot1Mask = 0xFFFFFFFF;
                    Wrprot2Mask = 0;
                    OptionByteSize = 0x10;
                    break;
                case 192: // C091GB, (C031DC)
                    Wrprot1Mask = 0xFFFFFFFF;
                    Wrprot2Mask = 0xFFFF;
                    OptionByteSize = 0x20;
                    break;
            }
        }

        /// <summary>
        /// Allocates a new eight-element array on each call, so callers that kept the previous
        /// array reference do not see later changes.
        /// </summary>
        void SetRegisterValues()
        {
            RegDefaultValueSTMC0x1_64K = new uint[8];
            RegDefaultValueSTMC0x1_64K[0] = 0x3FEFFEAAu;
            RegDefaultValueSTMC0x1_64K[1] = 0x01FF;
            RegDefaultValueSTMC0x1_64K[2] = 0x00;
            RegDefaultValueSTMC0x1_64K[3] = 0x7F;
            RegDefaultValueSTMC0x1_64K[4] = 0x7F;
            RegDefaultValueSTMC0x1_64K[5] = 0x1FF;
            RegDefaultValueSTMC0x1_64K[6] = 0x0;
            RegDefaultValueSTMC0x1_64K[7] = 0x00;
        }

        #endregion


        #region - - - MicroBlaze handling - - - - - - - - - - - - - - - - - -

        /// <summary>
        /// Runs a three-stage mailbox handshake. The status word must read HS_CODE1, then 0xF is
        /// written to the command word and the status must read HS_CODE2, then 0 is written and the
        /// status must read 0xE1000000. Each stage allows at most ten reads with no delay between
        /// them and throws FUNCTION_EXECUTION_ERROR if the value never appears.
        /// </summary>
        public void HandshakeWithMbCodeAtStartup()
        {
            uint value;

            // wait till the MB byte-code identifies the magic code
            value = _api.MBReadMemory(AlgoSwdDesignSTM32C0.MbRegister.MB_DATA, false); // to give time - just a read around it
            for (int i = 0; i < 10; i++)
            {
                value = _api.MBReadMemory(AlgoSwdDesignSTM32C0.MbRegister.MB_STATUS_WORD, false);
                // The loop stops at the first match. The check after the loop relies on value
                // still holding the last read, so it also catches the case where all ten reads
                // missed.
                if (value == AlgoSwdDesignSTM32C0.MbRegister.HS_CODE1)
                {
                    break;
                }
            }

            if (value != AlgoSwdDesignSTM32C0.MbRegister.HS_CODE1)
            {
                throw new ViperException(ErrorCodes.FUNCTION_EXECUTION_ERROR, " MB - ByteCode did not start up. ");
            }

            // put message + data to the Mailbox-RAM for hooking loop
            _api.MBWriteMemory(0xf, AlgoSwdDesignSTM32C0.MbRegister.MB_COMMAND_WORD, false);

            // continue data download to MB-RAM
            for (int i = 0; i < 10; i++)
            {
                value = _api.MBReadMemory(AlgoSwdDesignSTM32C0.MbRegister.MB_STATUS_WORD, false);
                if (value == AlgoSwdDesignSTM32C0.MbRegister.HS_CODE2)
                {
                    break;
                }
            }

            if (value != AlgoSwdDesignSTM32C0.MbRegister.HS_CODE2)
            {
                throw new ViperException(ErrorCodes.FUNCTION_EXECUTION_ERROR, " MB - ByteCode did not react to first initial handshake. ");
            }

            // clear mailbox message to let microblaze run further
            _api.MBWriteMemory(0x0, AlgoSwdDesignSTM32C0.MbRegister.MB_COMMAND_WORD, false);

            // Like the earlier loops, this limit counts reads and is not a time interval.
            const uint timeout = 10;
            for (int i = 0; i < timeout; i++)
            {
                value = _api.MBReadMemory(AlgoSwdDesignSTM32C0.MbRegister.MB_STATUS_WORD, false);
                if (value == 0xE1000000)
                {
                    break;
                }
            }

            if (value != 0xE1000000)
            {
                throw new ViperException(ErrorCodes.FUNCTION_EXECUTION_ERROR, " MB - ByteCode did not react to second initial handshake. ");
            }
        }

        /// <summary>
        /// The byte code must be loaded before the handshake, because the handshake waits for
        /// status codes that the loaded code writes. The 10 ms pause follows a successful
        /// handshake.
        /// </summary>
        public void SetUpMicroBlaze()
        {
            MicroBlazeHandler.LoadByteCode(_params.AlgoSwdDesignSTM32C, _api);
            HandshakeWithMbCodeAtStartup();
            Thread.Sleep(10);
        }

        /// <summary>
        /// Returns the raw DP IDCODE without comparing it to anything. Unlike ConnectSwd, it leaves
        /// the SWD speed unchanged.
        /// </summary>
        public UInt32 ReadDpID()
        {
            _params.AlgoSwdDesignSTM32C.SwitchJtagToSwd();
            uint value = 0;
            //  set  up the default Access Port and other registers
            // checking jtag power handshake
            _params.AlgoSwdDesignSTM32C.SWD_Read32(SwdCommand.SWD_DP_IDCODE_RD, ref value);
            return value;
        }

        /// <summary>
        /// Returns false on success and true on failure, the same convention EnterDebugMode uses.
        /// It starts at speed 1, and EnterDebugMode later raises the speed to SwdClockSpeed.
        /// </summary>
        public bool ConnectSwd()
        {
            _params.AlgoSwdDesignSTM32C.SWD_Speed(1);
            _params.AlgoSwdDesignSTM32C.SwitchJtagToSwd();

            //  set  up the default Access Port and other registers
            // checking jtag power handshake
            uint value = 0;
            _params.AlgoSwdDesignSTM32C.SWD_Read32(SwdCommand.SWD_DP_IDCODE_RD, ref value, false);
            // An IDCODE that differs from CpuCoreId stops the connection before any power-up
            // request is sent.
            if (value != _params.CpuCoreId)
            {
                Logger.Error($" SWD init error: Expected CorteX M0(+) ID = {_params.CpuCoreId:X8}, from chip 0x{value:X8}");
                return true;
            }

            // making connection against DebugPort (DP) and its significant added Access Ports (AP)
            _params.AlgoSwdDesignSTM32C.SWD_Write32(SwdCommand.SWD_DP_CTRLSTAT_WR,
                                      SwdRegisterBits.SWD_DP_CTRLSTAT_CSYSPWRUPREQ |
                                      SwdRegisterBits.SWD_DP_CTRLSTAT_CDBGPWRUPREQ |
                                      SwdRegisterBits.SWD_DP_CTRLSTAT_ORUNDETECT);

            // Debug and system power-up are requested first; the CTRL/STAT acknowledge bits must
            // then read as set under the same mask before any AP access.
            if (_params.AlgoSwdDesignSTM32C.SWD_Compare32(SwdCommand.SWD_DP_CTRLSTAT_RD,
                    SwdRegisterBits.SWD_DP_CTRLSTAT_CSYSDBGPWRUP_MSK, SwdRegisterBits.SWD_DP_CTRLSTAT_CSYSDBGPWRUP_MSK))
            {
                Logger.Error($" SWD init error: Expected 0x{SwdRegisterBits.SWD_DP_CTRLSTAT_CSYSDBGPWRUP_MSK:X8} ");
                return true;
            }

            // Under ADIv5, the upper nibble of SELECT is the AP register bank, so OR-ing 0xF0
            // reaches the bank that holds the AP IDR.
            _params.AlgoSwdDesignSTM32C.SWD_Write32(SwdCommand.SWD_DP_SELECT_WR, _params.ApSelectInitVal | 0xF0);

            // we have to do at least one empty AP read- to wait till the chip returns the alive  signal
            _params.AlgoSwdDesignSTM32C.SWD_Read32(SwdCommand.SWD_AP_IDR_RD, ref value);
            // AP reads are posted, so the IDR value is collected through RDBUFF.
            _params.AlgoSwdDesignSTM32C.SWD_Read32(SwdCommand.SWD_DP_RDBUFF_RD, ref value);

            // Restores bank 0 so that the following CSW, TAR and DRW accesses hit the right
            // registers.
            _params.AlgoSwdDesignSTM32C.SWD_Write32(SwdCommand.SWD_DP_SELECT_WR, _params.ApSelectInitVal);

            // AHBAP_CSW - AHBAP_CSW_DEFAULT_CONFIG 0x23000002
            // 0x33800048 no secure needed  SYSTEM NON-SECURE 
            // HPROT 1xxx = data, non-cacheable, non-bufferable applies
            _params.AlgoSwdDesignSTM32C.SWD_Write32(SwdCommand.SWD_AP_CSW_WR, _params.ApCswInitValue | SwdRegisterBits.SWD_AP_CSW_32BIT);

            // get CortexM0 IDCode..
            _params.AlgoSwdDesignSTM32C.SWD_ReadMemSet(ref value, _params.NvicBaseAddress + SwdAddressOffset.CPUID_ADDR_OFFSET);

            // The CPUID is only logged; no check depends on it.
            Logger.Info($" SWD init - CPU ID = {value:X8}");
            return false;
        }

        /// <summary>
        /// Resets the core into a halted state. With EX5 held low, it sets reset vector catch,
        /// enables debug with halt and requests a system reset, then releases EX5 after 10 ms. It
        /// returns true only when DHCSR does not show S_HALT, and false otherwise.
        /// </summary>
        public bool EnterDebugMode()
        {
            uint value = 0;

            _api.SetPin("EX5", false);
            Thread.Sleep(1);
            // The flag is cleared here and set again below only when the FLASH_OPTR check leads
            // into the watchdog sequence.
            _params.IWDGon = false; // assume that the watchdog is not on 

            _params.AlgoSwdDesignSTM32C.SWD_WriteMemSet(_params.NvicBaseAddress + SwdAddressOffset.DEMCR_ADDR_OFFSET, SwdRegisterBits.DEMCR_VC_CORERESET);
            _params.AlgoSwdDesignSTM32C.SWD_WriteMemSet(_params.NvicBaseAddress + SwdAddressOffset.DHCSR_ADDR_OFFSET, SwdRegisterBits.DHCSR_C_DEBUGEN | SwdRegisterBits.DHCSR_C_HALT);
            _params.AlgoSwdDesignSTM32C.SWD_WriteMemSet(_params.NvicBaseAddress + SwdAddressOffset.AIRCR_ADDR_OFFSET, SwdRegisterBits.AIRCR_SYSRESETREQ);
            Thread.Sleep(10);
            _api.SetPin("EX5", true);

            // set up debug control and halting control
            if (_params.AlgoSwdDesignSTM32C.SWD_CompareMemSet(_params.NvicBaseAddress +
                                            SwdAddressOffset.DHCSR_ADDR_OFFSET,
                                            SwdRegisterBits.DHCSR_S_HALT,
                                            SwdRegisterBits.DHCSR_S_HALT, 0))
            {
                Logger.Error($" chip is not in HALT status: Expected 0x{SwdRegisterBits.DHCSR_S_HALT:X8}");
                return true;
            }

            // we need to have the CortexM thumb bit = XPSR_THUMB_BIT
            // rare case - may not be a problem on most systems - but not here
            _params.AlgoSwdDesignSTM32C.SWD_WriteCore(_params.NvicBaseAddress, SwdRegisterBits.CORTEXMX_WR_XPSR, SwdRegisterBits.XPSR_THUMB_BIT);
            // The result of this compare is not checked, so a wrong xPSR value does not make the
            // method fail.
            _params.AlgoSwdDesignSTM32C.SWD_CompareCore(_params.NvicBaseAddress, SwdRegisterBits.CORTEXMX_WR_XPSR,
                SwdRegisterBits.XPSR_THUMB_BIT, SwdRegisterBits.XPSR_THUMB_BIT);

            // little extra fix - just to have it off

            _params.AlgoSwdDesignSTM32C.SWD_WriteMemSet(_params.NvicBaseAddress + SwdAddressOffset.DEMCR_ADDR_OFFSET, 0);
            
            // set IWD to running 

            _params.AlgoSwdDesignSTM32C.SWD_WriteMemSet(0x40021060, 0x00800000);
            // CSW is rewritten before the option-register reads that follow.
            _params.AlgoSwdDesignSTM32C.SWD_Write32(SwdCommand.SWD_AP_CSW_WR, _params.ApCswInitValue | SwdRegisterBits.SWD_AP_CSW_32BIT);

            // The watchdog block runs when this compare returns true, which this class treats as a
            // mismatch, meaning the masked FLASH_OPTR bit did not read as set.
            if (_params.AlgoSwdDesignSTM32C.SWD_CompareMemSet(Stm32CRegisters.FLASH_OPTR,
                0x00010000, 0x00010000, 0x1))
            {
                // These writes go in this order, with a 10 ms pause before the final write, and
                // IWDGon is set only after the whole sequence.
                _params.AlgoSwdDesignSTM32C.SWD_WriteMemSet(0x40003000, 0xCCCC);
                _params.AlgoSwdDesignSTM32C.SWD_WriteMemSet(0x40003000, 0x5555);
                _params.AlgoSwdDesignSTM32C.SWD_WriteMemSet(0x40003004, 0x07);
                Thread.Sleep(10); // wait sometimes to update internal watchdog register
                _params.AlgoSwdDesignSTM32C.SWD_WriteMemSet(0x40003000, 0xAAAA);
                Logger.Info($" IWDG is on... ");
                _params.IWDGon = true;
            }

            // The faster clock is applied only after halt and the setup above are done at speed 1.
            if (_params.SwdClockSpeed != 1)
            {
                _params.AlgoSwdDesignSTM32C.SWD_Speed(_params.SwdClockSpeed);
            }

            // reset AP CSW value
            _params.AlgoSwdDesignSTM32C.SWD_Write32(SwdCommand.SWD_AP_CSW_WR, _params.ApCswInitValue | SwdRegisterBits.SWD_AP_CSW_32BIT);

            // read out some interesting registers first - just for reporting
            _params.AlgoSwdDesignSTM32C.SWD_ReadMemSet(ref value, _params.McuIdAddress, "DBGMCU_IDCODE_ADDR", true);
            // The same variable receives each read in turn; passing true is assumed to report each
            // value under the given name.
            _params.AlgoSwdDesignSTM32C.SWD_ReadMemSet(ref value, _params.FlashSizeAddress, "DEV_FLASH_SIZE_IDR", true);

            // deliver unique ID
            _params.AlgoSwdDesignSTM32C.SWD_ReadMemSet(ref value, _params.UniqueId1Address, "DEV_UNIQUE_IDR 1", true);
            _params.AlgoSwdDesignSTM32C.SWD_ReadMemSet(ref value, _params.UniqueId2Address, "DEV_UNIQUE_IDR 2", true);
            _params.AlgoSwdDesignSTM32C.SWD_ReadMemSet(ref value, _params.UniqueId3Address, "DEV_UNIQUE_IDR 3", true);

            return false;
        }

        /// <summary>
        /// FLASH_KEY1 then FLASH_KEY2 are written only when the LOCK bit does not read as 0. An
        /// already unlocked controller gets no key writes.
        /// </summary>
        public void UnlockPeLock()
        {
            Logger.Info($"unlock flash LOCK bit");
            if (_params.AlgoSwdDesignSTM32C.SWD_CompareMemSet(Stm32CRegisters.FLASH_CR, 0, Stm32CRegisterValues.FLASH_CR_LOCK))
            {
                Console.WriteLine($"   DUT{_params.DutId} - Unlock Erase Prog ");
                _params.AlgoSwdDesignSTM32C.SWD_WriteMemSet(Stm32CRegisters.FLASH_KEYR, Stm32CRegisterValues.FLASH_KEY1);
                _params.AlgoSwdDesignSTM32C.SWD_WriteMemSet(Stm32CRegisters.FLASH_KEYR, Stm32CRegisterValues.FLASH_KEY2);
            }
        }

        /// <summary>
        /// Same pattern as UnlockPeLock for OPTLOCK, using the option key pair.
        /// </summary>
        public void UnlockOptLock()
        {
            if (_params.AlgoSwdDesignSTM32C.SWD_CompareMemSet(Stm32CRegisters.FLASH_CR, 0, Stm32CRegisterValues.FLASH_CR_OPTLOCK))
            {
                Console.WriteLine($"   DUT{_params.DutId} - Unlock OPTION Prog ");
                _params.AlgoSwdDesignSTM32C.SWD_WriteMemSet(Stm32CRegisters.FLASH_OPTKEYR, Stm32CRegisterValues.OPTKEY1);
                _params.AlgoSwdDesignSTM32C.SWD_WriteMemSet(Stm32CRegisters.FLASH_OPTKEYR, Stm32CRegisterValues.OPTKEY2);
            }
        }

        /// <summary>
        /// Assembles a little-endian word from four bytes at offset and writes it only when it
        /// differs from defaultValue. Example: bytes AA FE EF 3F give 0x3FEFFEAA, which equals
        /// RegDefaultValueSTMC0x1_64K[0], so nothing is written. The buffer must hold offset+4
        /// bytes.
        /// </summary>
        public void WriteFlashRegisterWord(byte[] buf, UInt32 offset, UInt32 address, string regName, uint defaultValue)
        {
            UInt32 newValue = (UInt32)(
                    buf[offset + 0] |
                    buf[offset + 1] << 8 |
                    buf[offset + 2] << 16 |
                    buf[offset + 3] << 24);

            if (newValue != defaultValue)
            {
                WriteFlashRegisterWord(newValue, offset, address, regName);
            }
        }

        /// <summary>
        /// Same byte assembly as the overload above, but it always writes.
        /// </summary>
        public void WriteFlashRegisterWord(byte[] buf, UInt32 offset, UInt32 address, string regName)
        {
            UInt32 newValue = (UInt32)(
                    (buf[offset + 0])
                    | (buf[offset + 1] << 8)
                    | (buf[offset + 2] << 16)
                    | (buf[offset + 3] << 24));
            
            WriteFlashRegisterWord(newValue, offset, address, regName);
        }

        /// <summary>
        /// Shared by both byte-buffer overloads. offset is used only in the error messages, and
        /// address selects the register that is written.
        /// </summary>
        public void WriteFlashRegisterWord(UInt32 newValue, UInt32 offset, UInt32 address, string regName)
        {
            if (_params.AlgoSwdDesignSTM32C.SWD_WriteMemSet(address, newValue))
            {
                throw new ViperException(ErrorCodes.CONFIGURE_ERROR, $" Write Error to {regName} - offset: 0x{offset:X8} value: {newValue:X8} ");
            }

            // Waits for BSY1 in FLASH_SR to read as 0, at most for ProgDelay, before the next
            // word is written.
            if (_params.AlgoSwdDesignSTM32C.SWD_CompareMemSet(Stm32CRegisters.FLASH_SR,
                    0, Stm32CRegisterValues.FLASH_SR_BSY1,
                    _params.ProgDelay))
            {
                throw new ViperException(ErrorCodes.CONFIGURE_ERROR, $" Status Register Error: Write  {regName} - offset: 0x{offset:X8} value: {newValue:X8}");
            }
        }

        /// <summary>
        /// Compares only the bits in msk against the word built from the buffer. A mismatch is both
        /// logged and thrown as VERIFY_FAILED.
        /// </summary>
        public void VerifyFlashRegisterWord(byte[] buf, UInt32 offset, UInt32 address, UInt32 msk, string regName)
        {
            UInt32 expValue = (UInt32)(
                    (buf[offset + 0])
                    | (buf[offset + 1] << 8)
                    | (buf[offset + 2] << 16)
                    | (buf[offset + 3] << 24));

            
            if(_params.AlgoSwdDesignSTM32C.SWD_CompareMemSet(address, expValue, msk))
            {
                Logger.Error(" Verify Option Register Error:  {0} - offset: 0x{1:X8} value: {2:X8}",
                    regName, offset, expValue);
                throw new ViperException(ErrorCodes.VERIFY_FAILED, " Verify Option Register Error:  " + regName + $" - offset: 0x{offset:X8} value: {expValue:X8}");
            }
        }

        /// <summary>
        /// Starts the option-byte programming by setting OPTSTRT with EOPIE, then waits with a
        /// fixed limit of 200000 for BSY1 to clear instead of using ProgDelay.
        /// </summary>
        public void WriteOptionRegisterWords()
        {
            if (_params.AlgoSwdDesignSTM32C.SWD_WriteMemSet(Stm32CRegisters.FLASH_CR,
                                                Stm32CRegisterValues.FLASH_CR_EOPIE |
                                                Stm32CRegisterValues.FLASH_CR_OPTSTRT
            ))
            {
                throw new ViperException(ErrorCodes.CONFIGURE_ERROR, $" Flash Register Write Error ");
            }

            if (_params.AlgoSwdDesignSTM32C.SWD_CompareMemSet(Stm32CRegisters.FLASH_SR,
                    0, Stm32CRegisterValues.FLASH_SR_BSY1, 200000))
            {
                throw new ViperException(ErrorCodes.VERIFY_FAILED, $" Secure Option bytes timeout ... ");
            }
        }

        /// <summary>
        /// Launching option-byte loading resets the target, so the connection is rebuilt. It holds
        /// EX5 low, waits 100 ms, then calls ConnectSwd and EnterDebugMode, and EnterDebugMode
        /// releases EX5. Both locks are reopened afterwards because the reset brings them back.
        /// </summary>
        public void OptionByteLoading()
        {
            if (_params.AlgoSwdDesignSTM32C.SWD_WriteMemSet(Stm32CRegisters.FLASH_CR, Stm32CRegisterValues.FLASH_CR_OBL_LAUNCH))
            {
                throw new ViperException(ErrorCodes.CONFIGURE_ERROR, " Write Error to OBL ");
            }

            Thread.Sleep(1);
            _api.SetPin("EX5", false);

            Thread.Sleep(100); // wait until reset

            // need to reconnect after reset
            if (ConnectSwd())
            {
                throw new ViperException(ErrorCodes.INCOMPATIBLE_HARDWARE, " Error in ConnectSwd() ");
            }

            if (EnterDebugMode())
            {
                throw new ViperException(ErrorCodes.INCOMPATIBLE_HARDWARE, " Error in EnterDebugMode() ");
            }

            UnlockPeLock();
            UnlockOptLock();

        }

        /// <summary>
        /// Reads 0x78 bytes from OptionBytesStartAddress into buffer in one auto-increment block. A
        /// smaller buffer throws before any SWD traffic, and a larger one keeps its bytes past 0x78
        /// untouched.
        /// </summary>
        public void ReadFlashRegisters(string info, ref Byte[] buffer, bool writeBufferToLog = false)
        {
            uint value = 0;

            // check if buffer is of correct size
            // 0x78 for the block read below
            if (buffer.Length < 0x78)
            {
                throw new ViperException(ErrorCodes.FUNCTION_EXECUTION_ERROR, " Flash Register Buffer needs to be 0x78 or larger. ");
            }

            // We have no format difference in a 32 or 8 bit access since always the whole registers are accessed

            // turn on auto increment...
            _params.AlgoSwdDesignSTM32C.SWD_Write32(SwdCommand.SWD_AP_CSW_WR, 
                                        _params.ApCswInitValue | 
                                        SwdRegisterBits.SWD_AP_CSW_32BIT |
                                        SwdRegisterBits.SWD_AP_CSW_ADDRINC);

            // TAR is loaded once; with ADDRINC set, each DRW access after that moves to the next
            // word.
            _params.AlgoSwdDesignSTM32C.SWD_Write32(SwdCommand.SWD_AP_TAR_WR, _params.OptionBytesStartAddress);
            _params.AlgoSwdDesignSTM32C.SWD_Read32(SwdCommand.SWD_AP_DRW_RD, ref value);
            Logger.Info("   DUT{0}  ****   SWD Read - Block: Address: 0x{1:X8} - BlockLength: 0x{2:X4} **** - Read @ 0x{1:X} ", _params.DutId, _params.OptionBytesStartAddress, 0x78);
            // The block read length 0x78 is the minimum buffer size checked above.
            _params.AlgoSwdDesignSTM32C.SWD_ReadBlock(SwdCommand.SWD_AP_DRW_RD, buffer, 0, 0x78);

            // reset AP CSW value
           _params.AlgoSwdDesignSTM32C.SWD_Write32(SwdCommand.SWD_AP_CSW_WR, _params.ApCswInitValue | SwdRegisterBits.SWD_AP_CSW_32BIT);

            // The optional dump prints every byte of buffer, not only the 0x78 bytes read.
            if (writeBufferToLog)
            {
                WriteBufferToLogFileFormatted(info, buffer);
            }
        }

        /// <summary>
        /// Example: bytes 0x0A and 0xFF give " 0A FF", with a leading space before every byte.
        /// </summary>
        public string ConvertByteToString(Byte[] buffer)
        {
            StringBuilder builder = new StringBuilder();
            foreach (Byte single in buffer)
            {
                builder.Append($" {single:X2}");
            }

            return builder.ToString();
        }

        /// <summary>
        /// Example: 0x1234 gives 0x34 here and 0x12 from SecondByte.
        /// </summary>
        public Byte LowByte(long value)
        {
            return (Byte)(value & 0xFF);
        }

        public Byte SecondByte(long value)
        {
            return (Byte)((value >> 8) & 0xFF);
        }

        /// <summary>
        /// Prints each word least significant byte first. Example: one = 0x11223344 starts the
        /// result with " 44 33 22 11", then two and three follow in the same way.
        /// </summary>
        public string FormatUniqueId(uint one, uint two, uint three)
        {
            Byte[] buffer = new Byte[12];

            for (int i = 0; i < 4; i++)
            {
                buffer[i] = (Byte)((one >> (i * 8)) & 0xFF);
                buffer[i + 4] = (Byte)((two >> (i * 8)) & 0xFF);
                buffer[i + 8] = (Byte)((three >> (i * 8)) & 0xFF);
            }

            return ConvertByteToString(buffer);
        }

        /// <summary>
        /// A null buffer logs only startText. Unlike ConvertByteToString, each byte is followed by
        /// a space rather than preceded by one.
        /// </summary>
        public void WriteBufferToLogFile(string startText, byte[] buffer)
        {
            // catenate to one string
            StringBuilder text = new StringBuilder();
            text.Append(startText);
            if (buffer != null)
            {
                foreach (Byte value in buffer)
                {
                    text.Append(string.Format("{0:X2} ", value));
                }
            }

            Logger.Info($"{text}");
        }

        /// <summary>
        /// Logs startText on its own line, then four little-endian words per line. Example: a
        /// 0x78-byte buffer is 30 words, giving seven full lines and a last line of two words.
        /// </summary>
        public void WriteBufferToLogFileFormatted(string startText, byte[] buffer)
        {
            uint counter = 0;

            StringBuilder text = new StringBuilder();
            text.Append(startText);

            Logger.Info($"{text}");
            text.Clear();

            // catenate to one string
            if (buffer != null)
            {
                // Each step reads four bytes, so a length that is not a multiple of 4 makes
                // GetWordFromBuffer index past the end and throw IndexOutOfRangeException.
                for (int i = 0; i < buffer.Length; i += 4)
                {
                    counter++;
                    UInt32 value = GetWordFromBuffer(buffer, i);
                    text.Append(string.Format("{0:X8} ", value));
                    if (counter == 4)
                    {
                        Logger.Info($"{text}");
                        text.Clear();
                        counter = 0;
                    }
                }

                // Flushes a last line that holds fewer than four words.
                if (counter != 0)
                    Logger.Info($"{text}");
            }
        }

        /// <summary>
        /// Little-endian: the byte at offset is the least significant one. Example: 01 02 03 04
        /// gives 0x04030201.
        /// </summary>
        public UInt32 GetWordFromBuffer(byte[] buffer, int offset)
        {
            return (UInt32)(
                    buffer[offset + 0]
                    | buffer[offset + 1] << 8
                    | buffer[offset + 2] << 16
                    | buffer[offset + 3] << 24);
        }

        #endregion
    }
}
