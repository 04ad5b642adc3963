/*
 * Exposes the device's option-byte registers as one memory region and attaches three operations to
 * it: program, read and verify. The constructor builds a 32-bit register feature for each
 * register. Each feature gets a default from the 64 KB table and a fixed offset from
 * memoryMapOffset. Program and verify share the same parameters and AlgoSTM32C0Data helper, and
 * both index the slice at the same byte offsets. Program must release the locks before it stages
 * the words, then commit them and run the option-byte load, in that order. Read fetches the whole
 * slice from OptionBytesStartAddress in one SWD burst.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using AlgoBase;
using AlgoSwd;
using AlgoPhy;
using DataIO.Logger;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.DriverInterface.Driver.SpecialFeature;
using ViperExceptions;
using AlgoFoundation;


namespace AlgoStmSTM32C0
{
    /// <summary>
    /// Memory region that exposes the option-byte registers as one image, with program, read and
    /// verify operations and a default value for each register.
    /// </summary>
    public class AlgoSTM32C0FlashRegister : MemoryRegionV4
    {
        /// <summary>
        /// Each register feature is null until the constructor assigns it. Once assigned, it holds
        /// a default word, an absolute address and a width of 4 bytes.
        /// </summary>
        [Configurable("FLASH_OPTR", ConfigurationAccess.PROTECTED, "FLASH Option Register", "STM", ConfigurationPresentation.HEX32)]
        public ImageSpecialFeature FlashOptr { get; set; }
        [Configurable("FLASH_PCROP1ASR", ConfigurationAccess.PROTECTED, "FLASH PCROP area A start address register", "STM", ConfigurationPresentation.HEX32)]
        public ImageSpecialFeature FlashPcrop1Asr { get; set; }
        [Configurable("FLASH_PCROP1AER", ConfigurationAccess.PROTECTED, "FLASH PCROP area A end address register", "STM", ConfigurationPresentation.HEX32)]
        public ImageSpecialFeature FlashPcrop1Aer { get; set; }
        [Configurable("FLASH_WRP1_AREA_A", ConfigurationAccess.PROTECTED,
            "FLASH WRP1 area A address register", "STM", ConfigurationPresentation.HEX32)]
        public ImageSpecialFeature FlashWrRp1Ar { get; set; }
        [Configurable("FLASH_WRP1_AREA_B", ConfigurationAccess.PROTECTED,
            "FLASH WRP1 area B address register", "STM", ConfigurationPresentation.HEX32)]
        public ImageSpecialFeature FlashWrRp1Br { get; set; }
        [Configurable("FLASH_PCROP1BSR", ConfigurationAccess.PROTECTED, "FLASH PCROP area B start address register", "STM", ConfigurationPresentation.HEX32)]
        public ImageSpecialFeature FlashPcrop1Bsr { get; set; }
        [Configurable("FLASH_PCROP1BER", ConfigurationAccess.PROTECTED, "FLASH PCROP area B end address register", "STM", ConfigurationPresentation.HEX32)]
        public ImageSpecialFeature FlashPcrop1Ber { get; set; }
        [Configurable("FLASH_SECR", ConfigurationAccess.PROTECTED, "FLASH security register", "STM", ConfigurationPresentation.HEX32)]
        public ImageSpecialFeature FlashSecr { get; set; }
        
        /// <summary>
        /// The region size is pageCount * pageSize with 0xFF as the blank byte value, and each
        /// register sits at a fixed byte offset from memoryMapOffset.
        /// </summary>
        public AlgoSTM32C0FlashRegister(string name, long memoryMapOffset,
            long pageCount, long pageSize, IDictionary<string, string> regionFeature,
            VhdlMB3_V03Api api, SwdSTM32C0Parameters parameters, AlgoSTM32C0Data swdSTM32C0Data)
            : base(name, pageCount * pageSize, 1, 0, 0xFF, pageSize, false, memoryMapOffset, regionFeature)
        {
            // All three operations receive pageSize as their slice size, so the region's pageCount
            // * pageSize bytes are handled one page per slice.
            Operations.Add(new AlgoSTM32C0WriteFlashRegister(api, parameters, swdSTM32C0Data, pageSize));
                     Operations.Add(new AlgoSTM32C0ReadFlashRegister(api, parameters, pageSize, memoryMapOffset));
                     Operations.Add(new AlgoSTM32C0VerifyFlashRegister(api, parameters, swdSTM32C0Data, pageSize));

            // Only a 64 KB flash size has a default table. Any other McuFlashSize throws before
            // any register feature is created.
            uint[] defaultFlashRegisters;
            if (parameters.McuFlashSize == 64)
            {
                defaultFlashRegisters = swdSTM32C0Data.RegDefaultValueSTMC0x1_64K;
            }
            else
            {
                // The exception ends construction, so a region object never exists with its
                // register features unset.
                throw new ViperException(AlgoFoundation.ErrorCodes.InvalidArgument, " Undefined option bytes default vales ");
            }
           

            // The offsets match those used by the write and verify operations: registers 0 to 6
            // are 8 bytes apart (0x00 to 0x30) and FLASH_SECR sits at 0x70 (112). The default
            // table must therefore hold at least 8 words.
            FlashOptr = new ImageSpecialFeature(defaultFlashRegisters[0], memoryMapOffset , 4);
            // The offsets are absolute. For example, memoryMapOffset 0x1000 places FLASH_PCROP1ASR
            // at 0x1008 and FLASH_PCROP1BER at 0x1030.
            FlashPcrop1Asr = new ImageSpecialFeature(defaultFlashRegisters[1], memoryMapOffset + 8, 4);
            FlashPcrop1Aer = new ImageSpecialFeature(defaultFlashRegisters[2], memoryMapOffset + 16, 4);
            FlashWrRp1Ar = new ImageSpecialFeature(defaultFlashRegisters[3], memoryMapOffset + 24, 4);
            FlashWrRp1Br = new ImageSpecialFeature(defaultFlashRegisters[4], memoryMapOffset + 32, 4);
            FlashPcrop1Bsr = new ImageSpecialFeature(defaultFlashRegisters[5], memoryMapOffset + 40, 4);
            FlashPcrop1Ber = new ImageSpecialFeature(defaultFlashRegisters[6], memoryMapOffset + 48, 4);
            // Offsets 0x38 to 0x6F get no feature. FLASH_SECR jumps to 0x70, so a region starting
            // at 0x1000 puts it at 0x1070.
            FlashSecr = new ImageSpecialFeature(defaultFlashRegisters[7], memoryMapOffset + 112, 4);
        }

        /// <summary>
        /// Programs the option bytes from one slice. All the work happens in EndWrite.
        /// </summary>
        [Serializable]
        public class AlgoSTM32C0WriteFlashRegister : IConsumeDataV3
        {
            /// <summary>
            /// The write itself goes through _swdData; _params supplies DutId for the log line.
            /// </summary>
            private SwdSTM32C0Parameters _params;
            private AlgoSTM32C0Data _swdData;
            protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

            private VhdlMB3_V03Api _api;
            /// <summary>
            /// Starts true, and only the Enabled setter changes it.
            /// </summary>
            private bool _enabled = true;

            /// <summary>
            /// Doubles as SliceSize, so each slice handed to EndWrite is one page of the region
            /// image.
            /// </summary>
            long _pageSize;

            public AlgoSTM32C0WriteFlashRegister(VhdlMB3_V03Api api, SwdSTM32C0Parameters parameters, AlgoSTM32C0Data swdSTM32C0Data, long pageSize)
            {
                _params = parameters;
                _api = api;
                _swdData = swdSTM32C0Data;
                _pageSize = pageSize;
            }

            /// <summary>
            /// One page per slice; the slice must be large enough to reach offset 0x70 plus 4
            /// bytes.
            /// </summary>
            public long SliceSize => _pageSize;

            /// <summary>
            /// Nothing is staged per slice here; everything, including the lock release, waits for
            /// EndWrite.
            /// </summary>
            public void BeginWrite(IMultiSlice slice)
            {
            }

            /// <summary>
            /// Only the slice's own buffer is read: slice.SliceOffset is never consulted, so every
            /// call programs from byte 0 of its slice. slice.Data must hold at least 0x74 bytes, or
            /// indexing the FLASH_SECR word at 0x70 fails.
            /// </summary>
            public void EndWrite(IMultiSlice slice)
            {
                // Bit 7 of byte 3 (bit 31 of the little-endian FLASH_OPTR word) is reported as
                // tzEnabled, and it is only logged.
                bool tzEnabled = (slice.Data[3] & 0x80) == 0x80;
                byte rdp = slice.Data[0];

                Logger.Info($"   DUT{_params.DutId} - PROGRAM - Flash Register - EndWrite: OPT_ByteOffset3:0x{slice.Data[3]:X2}, isTzEnabled:{tzEnabled} -");
                // Scratch buffer for the register dump. It is 128 bytes, so it covers offsets up
                // to 0x70 plus 4.
                byte[] flashRegisters = new byte[128];
                _swdData.ReadFlashRegisters("Flash Register before setup ",  ref flashRegisters, true);
                // Both locks are released before any option register write, so these calls must
                // stay ahead of the writes.
                _swdData.UnlockPeLock();
                _swdData.UnlockOptLock();

                // Assembles FLASH_OPTR little-endian from bytes 0 to 3. For example, bytes AA 11
                // 22 33 give 0x332211AA.
                uint regValue = (uint)(slice.Data[0] | (slice.Data[1] << 8) | (slice.Data[2] << 16) | (slice.Data[3] << 24));
                // FLASH_OPTR is the only register assembled here and passed as a value with offset
                // 0. Every other register passes the raw slice plus its byte offset for
                // WriteFlashRegisterWord to read.
                _swdData.WriteFlashRegisterWord(regValue, 0, Stm32CRegisters.FLASH_OPTR,
                    "FLASH_OPTR");
                _swdData.WriteFlashRegisterWord(slice.Data, 0x8, Stm32CRegisters.FLASH_PCROP1ASR,
                    "FLASH_PCROP1ASR");
                _swdData.WriteFlashRegisterWord(slice.Data, 0x10, Stm32CRegisters.FLASH_PCROP1AER,
                    "FLASH_PCROP1AER");
                _swdData.WriteFlashRegisterWord(slice.Data, 0x18, Stm32CRegisters.FLASH_WRP1AR,
                    "FLASH_WRP1AR");
                _swdData.WriteFlashRegisterWord(slice.Data, 0x20, Stm32CRegisters.FLASH_WRP1BR,
                    "FLASH_WRP1BR");
                _swdData.WriteFlashRegisterWord(slice.Data, 0x28, Stm32CRegisters.FLASH_PCROP1BSR,
                    "FLASH_PCROP1BSR");
                _swdData.WriteFlashRegisterWord(slice.Data, 0x30, Stm32CRegisters.FLASH_PCROP1BER,
                    "FLASH_PCROP1BER");
                // The offsets 0x08 to 0x30 and 0x70 must stay in step with the verify operation
                // and the constructor's features, or the wrong image bytes reach a register.
                _swdData.WriteFlashRegisterWord(slice.Data, 0x70, Stm32CRegisters.FLASH_SECR,
                    "FLASH_SECR");
                // The staged words are committed first, then reloaded by the option-byte load. The
                // order matters because the dump that follows should show the new values.
                _swdData.WriteOptionRegisterWords();
                _swdData.OptionByteLoading();
                _swdData.ReadFlashRegisters("Flash Register After Option bytes writing new values ", ref flashRegisters, true);
                
            }

            
            /// <summary>
            /// Range bounds and the range CRC array are not used; all programming happens in
            /// EndWrite.
            /// </summary>
            public void BeginRange(IMemoryRegion region, long startSliceIndex)
            {
            }

            public void EndRange(int[] rangeCrc)
            {
            }

            public void EndRange()
            {
                throw new NotImplementedException();
            }

            public bool Validate(Collection<DriverValidationError> errors)
            {
                return false;
            }

            public bool Optional => true;

            public bool Enabled
            { 
                get => _enabled;
                set => _enabled = value;
            }
            
            /// <summary>
            /// Name and ModifiesDevice are constants, so they are the same for every instance.
            /// </summary>
            public string Name => "Program";
            public bool ModifiesDevice => true;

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

        /// <summary>
        /// Compares each option register on the device with the image at the same offsets used for
        /// writing, applying a per-register mask. The masks in use are the 64 KB variants.
        /// </summary>
        [Serializable]
        public class AlgoSTM32C0VerifyFlashRegister : IConsumeDataV3
        {
            /// <summary>
            /// Like the write operation, this one reads register values through the shared _swdData
            /// helper, and _params only feeds DutId into the log lines.
            /// </summary>
            private SwdSTM32C0Parameters _params;
            private AlgoSTM32C0Data _swdData;
            protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

            private readonly VhdlMB3_V03Api _api;
            private bool _enabled = true;

            /// <summary>
            /// Used only as SliceSize, which keeps the verify slices aligned with the write slices
            /// of one page each.
            /// </summary>
            long _pageSize;

            public AlgoSTM32C0VerifyFlashRegister(VhdlMB3_V03Api api, SwdSTM32C0Parameters parameters, AlgoSTM32C0Data swdStm32C0Data, long pageSize)
            {
                _params = parameters;
                _api = api;
                _swdData = swdStm32C0Data;
                _pageSize = pageSize;
            }

            public long SliceSize => _pageSize;

            /// <summary>
            /// Only logs; nothing is prepared per slice before EndWrite.
            /// </summary>
            public void BeginWrite(IMultiSlice slice)
            {
                Logger.Info($"   DUT{_params.DutId} - Verify  - Flash Register  - BeginWrite:");
            }

            /// <summary>
            /// Runs the checks in the same register order and at the same offsets as the write
            /// operation's EndWrite. FLASH_OPTR and FLASH_SECR use masks without a size suffix. The
            /// other five use the _64K masks, which matches the constructor accepting only
            /// McuFlashSize 64.
            /// </summary>
            public void EndWrite(IMultiSlice slice)
            {
                Logger.Info($"   DUT{_params.DutId} - Verify  - Flash Register  - EndWrite: NumberOfSlicesSize:0x{slice.NumberOfSlices:X}, Offset:0x{slice.SliceOffset:X} - BufferSize:0x{slice.Data.Length:X} ");
                // Logs slice.Length next to SliceSize, so a slice that is shorter than one page
                // shows up in the log.
                Logger.Info($"DUT{_params.DutId}***** - slice.length{slice.Length}: - SliceSize{SliceSize}");

                _swdData.VerifyFlashRegisterWord(slice.Data, 0x00, Stm32CRegisters.FLASH_OPTR,
                    Stm32CRegisterValues.FLASH_OPTR_MSK, "FLASH_OPTR");
                _swdData.VerifyFlashRegisterWord(slice.Data, 0x08, Stm32CRegisters.FLASH_PCROP1ASR,
                    Stm32CRegisterValues.FLASH_PCROP1ASR_BLANK_VAL_MSK_64K, "FLASH_PCROP1ASR");
                _swdData.VerifyFlashRegisterWord(slice.Data, 0x10, Stm32CRegisters.FLASH_PCROP1AER,
                    Stm32CRegisterValues.FLASH_PCROP1AER_BLANK_VAL_MSK_64K, "FLASH_PCROP1AER");
                _swdData.VerifyFlashRegisterWord(slice.Data, 0x18, Stm32CRegisters.FLASH_WRP1AR,
                    Stm32CRegisterValues.FLASH_WRP1_BLANK_VAL_MSK_64K, "FLASH_WRP1AR");
                // FLASH_WRP1AR and FLASH_WRP1BR share one mask constant, so both are checked on
                // the same bits.
                _swdData.VerifyFlashRegisterWord(slice.Data, 0x20, Stm32CRegisters.FLASH_WRP1BR,
                    Stm32CRegisterValues.FLASH_WRP1_BLANK_VAL_MSK_64K, "FLASH_WRP1BR");
                _swdData.VerifyFlashRegisterWord(slice.Data, 0x28, Stm32CRegisters.FLASH_PCROP1BSR,
                    Stm32CRegisterValues.FLASH_PCROP1BSR_BLANK_VAL_MSK_64K, "FLASH_PCROP1BSR");
                _swdData.VerifyFlashRegisterWord(slice.Data, 0x30, Stm32CRegisters.FLASH_PCROP1BER,
                    Stm32CRegisterValues.FLASH_PCROP1BER_BLANK_VAL_MSK_64K, "FLASH_PCROP1BER");
               
                // The FLASH_SECR word sits at 0x70, so the slice needs at least 0x74 bytes here
                // too.
                _swdData.VerifyFlashRegisterWord(slice.Data, 0x70, Stm32CRegisters.FLASH_SECR, Stm32CRegisterValues.FLASH_SECR_BLANK_VAL_MSK, "FLASH_SECR");

                // Logs a dump of the registers after the check. The buffer contents are not used
                // afterwards.
                byte[] flashRegisters = new byte[128];
                _swdData.ReadFlashRegisters("Flash Register After writing new values ", ref flashRegisters, false);

            }
            
            /// <summary>
            /// Only logs; the region and start index are not used by the verify checks.
            /// </summary>
            public void BeginRange(IMemoryRegion region, long startSliceIndex)
            {
                Logger.Info($"   DUT{_params.DutId} - Verify  - Flash Register - BeginRange");
            }

            /// <summary>
            /// The range CRC values are ignored; the per-register comparison in EndWrite is the
            /// whole check.
            /// </summary>
            public void EndRange(int[] rangeCrc)
            {
                Logger.Info($"   DUT{_params.DutId} - Verify  - Flash Register - EndRange");
            }
            
            public void EndRange()
            {
                throw new NotImplementedException();
            }

            public bool Validate(Collection<DriverValidationError> errors)
            {
                return false;
            }

            public bool Optional => true;

            public bool Enabled
            {
                get => _enabled;
                set => _enabled = value;
            }
            
            public string Name => "Verify";

            public bool ModifiesDevice => true;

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

        /// <summary>
        /// Reads the option-byte block from OptionBytesStartAddress in one burst transfer. The
        /// _readOffset value computed in BeginRange is not used by Read.
        /// </summary>
        [Serializable]
        public class AlgoSTM32C0ReadFlashRegister : IProduceDataV3
        {
            /// <summary>
            /// Supplies the SWD design object, the access-port CSW base value and
            /// OptionBytesStartAddress used by Read.
            /// </summary>
            private SwdSTM32C0Parameters _params;
            protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

            private VhdlMB3_V03Api _api;
            public void EndRange()
            {
                throw new NotImplementedException();
            }

            /// <summary>
            /// One page per slice, the same as the program and verify operations.
            /// </summary>
            public long SliceSize => _pageSize;

            private long _pageSize;
            private long _memoryOffset;
            
            private bool _enabled = true;
            private uint _readOffset;

            public AlgoSTM32C0ReadFlashRegister(VhdlMB3_V03Api api, SwdSTM32C0Parameters parameters, long pageSize, long memoryMapOffset)
            {
                _api = api;
                _params = parameters;
                _pageSize = pageSize;
                // Kept only to compute _readOffset in BeginRange.
                _memoryOffset = memoryMapOffset;
            }

            /// <summary>
            /// Fills dataSlice.Data from index 0 with dataSlice.Length bytes. Every call starts at
            /// OptionBytesStartAddress, whichever slice is requested.
            /// </summary>
            public void Read(IMultiSlice dataSlice)
            {
                // Receives the word from the first DRW read; Read does not use it afterwards.
                uint value = 0;
                
                // Enables address auto-increment for the block read, and the last statement in
                // Read turns it back off. Every read ends with the CSW left in plain 32-bit mode.
                _params.AlgoSwdDesignSTM32C.SWD_Write32(SwdCommand.SWD_AP_CSW_WR, _params.ApCswInitValue | SwdRegisterBits.SWD_AP_CSW_32BIT | SwdRegisterBits.SWD_AP_CSW_ADDRINC);
                // TAR points the access port at the option-byte block. With 32-bit size and
                // ADDRINC set in CSW, each DRW access advances it by 4 bytes.
                _params.AlgoSwdDesignSTM32C.SWD_Write32(SwdCommand.SWD_AP_TAR_WR, _params.OptionBytesStartAddress);
                // A single DRW read is done before the block read. It must stay ahead of
                // SWD_ReadBlock.
                _params.AlgoSwdDesignSTM32C.SWD_Read32(SwdCommand.SWD_AP_DRW_RD, ref value, false);
                // SWD_ReadBlock takes the length in bytes.
                uint length = (uint)dataSlice.Length;
                Logger.Info($"   DUT{_params.DutId}  ****   SWD Read - Block: Address: 0x{_params.OptionBytesStartAddress:X8} - BlockLength: 0x{length:X4} **** - Read @ 0x{_params.OptionBytesStartAddress:X} ");
                // The block read continues from the address left by the earlier single DRW access,
                // with auto-increment still active.
                _params.AlgoSwdDesignSTM32C.SWD_ReadBlock(SwdCommand.SWD_AP_DRW_RD, dataSlice.Data, 0, length);
                _params.AlgoSwdDesignSTM32C.SWD_Write32(SwdCommand.SWD_AP_CSW_WR,   _params.ApCswInitValue | SwdRegisterBits.SWD_AP_CSW_32BIT);
            }

            public void BeginRange(IMemoryRegion region, long startSliceIndex)
            {
                Logger.Info($"   DUT{_params.DutId}  ****   STM32C0xx Read - Flash Register  - Begin Range  ****");
                // For example, memoryOffset 0x1000, startSliceIndex 2 and SliceSizeBytes 0x800
                // give 0x1000 + 2 * 0x800 = 0x2000. The cast to uint drops any bits above 32.
                _readOffset = (uint)(_memoryOffset + startSliceIndex*region.SliceSizeBytes);
                
            }

            /// <summary>
            /// Only logs; the CRC array passed in is not inspected.
            /// </summary>
            public void EndRange(int[] rangeCrc)
            {
                Logger.Info($"   DUT{_params.DutId}  ****   STM32C0xx Read - Flash Register - End Range ****");
            }

            public bool Optional => true;

            public bool Enabled
            {
                get => _enabled;
                set => _enabled = value;
            }

            public string Name => "Read";

            /// <summary>
            /// Read changes only the access-port CSW and TAR, and leaves flash contents untouched.
            /// </summary>
            public bool ModifiesDevice => false;

            public bool Validate(Collection<DriverValidationError> errors)
            {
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

}
