using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using AlgoFoundation;
using AlgoPhy;
using AlgoSwd;
using AlgoSwdDesignStmSTM32C0;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.DriverBase.Driver;
using Newtonsoft.Json;
using AlgoBase;
using ViperExceptions;

namespace AlgoStmSTM32C0
{
    /// <summary>
    /// Device driver for the STM32C051G8U in the UFQFPN28 package: a 64 kbyte flash region of 32
    /// pages of 2048 bytes, plus an option byte register region.
    /// </summary>
    public class AlgoSTM32C0x1 : AlgoSTM32C0, IDriverOperationQueue
    {
        /// <summary>
        /// Returns true when the socket is taken to be empty, which means the SWD DP ID read back
        /// is anything other than the expected core ID 0x0BC11477.
        /// </summary>
        public override bool DoEmptySocketTest()
        {
            var result = false;

            // The device has to be powered before the DP ID can be read over SWD.
            PowerUp.Run();

            // The MicroBlaze setup has to run before ReadDpID, because the read goes through it.
            AlgoSTM32C0Data.SetUpMicroBlaze();
            var dpid = AlgoSTM32C0Data.ReadDpID();
            Logger.Info("SWD ID from device {0:X8}", dpid);
            // A missing part, a dead part or a part of another family all give a different ID, so
            // each one counts as an empty socket.
            if (dpid != STM32C0Parameters.CpuCoreId)
                result = true;

            // Power is always dropped before returning, so the next operation starts from an
            // unpowered device.
            PowerDown.Run();

            return result;
        }

        /// <summary>
        /// Only fixed identity and layout values are set here. Regions and operations are built in
        /// Init, because they need FpgaApi.
        /// </summary>
        public AlgoSTM32C0x1()
        {
            Name = "STM32C0x1 support";
            DriverFeature = "Flash,Option Bytes";
            Keywords = "STM32C0x1 Algo";
            Manufacturer = ManufacturerList.Stm;
            // The value has to be set even though this part does not use a 1.8V IO level.
            IoVoltageLevels = VoltageLevels.V1p8; // this part does not support 1.8V IO voltage, but the source must be set to something.
            AlgoTypeVersion = 1;
            Version = 0;
            AlgoFlavor = 0;
            PageSize = 2048; // flash page size
            DeviceId = 0x102F9;
            MemorySize = "64kByte";
            DeviceMenuName = "STM32C051G8U"; // the string that will appear in the Device selection list.
            PartNamesString = "STM32C051G8U"; // Part name in the device menu
            DevicePackage = "UFQFPN28"; // Package name displayed in the Device tab
            AdapterListString = "220143";

            AlgoTypeSTM32C0 = AlgoTypeSTM32C0.STM32C05x;
            // NumUserPages times PageSize has to match MemorySize and McuFlashSize: 32 * 2048 =
            // 65536 bytes = 64 kbyte.
            NumUserPages = 32; // flash page count. 2048*32 = 64Kbyte
            // only relevant when doing the flash and option bytes for the F373, where the eeprom is within the user flash. otherwise zero
            EEpromPageCount = 0;
            // Mcu Configuration - To the Algo from the IC from HAL GetDEVID() for example
            McuId = 0x044C; // 0x044C is the STM32C05x ID.
            // the flash size placed here is not currently in use by the calibration. It is set to 64kbyte.
            McuFlashSize = 64; // flash size 64 kbytes
            // mark this as true for the STM32C07x or similar that can switch between single and dual bank modes using a bit in the OPTION BYTE 
            DualBankMode = false;
            // This is the mask handed to the option byte handling. Bits that are clear in it are
            // presumably left out when option bytes are compared or written.
            OptionBytesMask = 0x80FF01FF;
            OptionBytesPeripheralAddress = Stm32CRegisters.FLASH_OPTR;

            // DriverId is derived from DeviceId, Version, AlgoTypeVersion and AlgoFlavor, so it
            // changes when any of them changes.
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);
            ChipId = new byte[1] { 0 };

            PinResourceFilter = new string[]
            {
                "EX5&SKIP",
                "EX8",
                "EX9&SKIP",
                "EX17&SKIP"
            };

            // The version string has to match the FPGA design that is cast to VhdlMB3_V03Api in
            // Init.
            AlgoVersioning = new AlgoVersioning("MB_3_V03");

            // This is created after the fields above are set, because it takes this driver
            // instance.
            AlgoSTM32C0Data = new AlgoSTM32C0Data(this);

            JobBceProcessEnum = JobBceProcessEraseBlankCheck.EraseBlankCheck;

            // The FootNotes text is shown to the user and only describes the option byte fields.
            // The code does not read it.
            FootNotes = "Option Byte Description:\r\n" +
                        "Flash OPTR - 0x1FFF 7800\r\n" +
                        "   Bits     Name                Settings\r\n" +
                        "   7-0      Read Protection     0xAA = Level 0 - no protection\r\n" +
                        "                                0xXX = (except 0xAA and 0xCC): Level 1 - memory read protection - protects Flash program memory\r\n" +
                        "                                0xCC = Level 2 - Disable debug and chip read protection\r\n" +
                        "    8       BOR_EN              0: Configurable brown out reset disabled, 1: Configurable brown out reset enabled\r\n" +
                        "  10-9      BORR_LEV            0xxx: BOR threshold at rising VDD supply\r\n" +
                        "                                00: BOR rising level 1 with threshold around 2.1 V\r\n" +
                        "                                01: BOR rising level 2 with threshold around 2.3 V\r\n" +
                        "                                10: BOR rising level 3 with threshold around 2.6 V\r\n" +
                        "                                11: BOR rising level 4 with threshold around 2.9 V\r\n" +
                        "  12-11     BORF_LEV            0xxx: BOR threshold at falling VDD supply\r\n" +
                        "                                00: BOR falling level 1 with threshold around 2.0 V\r\n" +
                        "                                01: BOR falling level 2 with threshold around 2.2 V\r\n" +
                        "                                10: BOR falling level 3 with threshold around 2.5 V\r\n" +
                        "                                11: BOR falling level 4 with threshold around 2.8 V\r\n" +
                        "    13      NRST_STOP           0: Reset generated when entering Stop mode, 1: No reset generated\r\n" +
                        "    14      NRST_STDBY          0: Reset generated when entering Standby mode, 1: No reset generated\r\n" +
                        "    15      nRST_SHDW           0: Reset generated when entering Shutdown mode, 1: No reset generated\r\n" +
                        "    16      IWDG_SW             0: Hardware independent watchdog, 1: Software independent watchdog\r\n" +
                        "    17      IWDG_STOP           0: Independent watchdog counter is frozen in Stop mode, 1: counter is running\r\n" +
                        "    18      IWDG_STDBY          0: Independent watchdog counter is frozen in Stop mode, 1: counter is running\r\n" +
                        "    \r\n" +
                        "    19      WWDG_SW             0: Hardware window watchdog, 1: Software window watchdog\r\n" +
                        "    20      Reserved            0 (Default)\r\n" +
                        "    21      HSE_NOT_REMAPPED    0: Enable 1:Disable\r\n" +
                        "    22      RAM_PARITY_CHECK    0: Enable 1:Disable\r\n" +
                        "    23      SECURE_MUXING_EN    0: Disable 1:Enable\r\n" +
                        "    24      NBOOT_SEL           0: BOOT0 pin 1:NBOOT0 option bit\r\n" +
                        "    25      NBOOT1\r\n" +
                        "    26      NBOOT0              0: NBOOT0 = 0 1:NBOOT0=1\r\n" +
                        "  28-27     NRST_MODE[1:0]      PF2-NRST pin configuration\r\n" +
                        "                                00: reserved\r\n" +
                        "                                01: Reset input only\r\n" +
                        "                                10: PF2 GPIO\r\n" +
                        "                                11: Bidirectional reset\r\n" +
                        "    29      IRHEN               0: Internal resets are propagated as simple pulse on NRST pin 1:Internal resets drives NRST pin low until it is seen as low level\r\n" +
                        "  31-30     FDCAN_BL_CK[1:0]    FDCAN bootloader clock source\r\n" +
                        "                                00: HSI48\r\n" +
                        "                                01: HSE crystal - 12MHz\r\n" +
                        "                                10: HSE crystal - 24MHz\r\n" +
                        "                                11: HSE crystal - 48MHz";
            FootNotes += "\r\n\r\n" +
                        "FLASH PCROP1ASR Register     - 0x1FFF 7808\r\n" +
                        "   Bits     Name                Settings\r\n" +
                        "   8-0     PCROP1A_START[8:0]   PCROP1A area start offset\r\n" +
                        "\r\n" +
                        "FLASH PCROP1AER Register     - 0x1FFF 7810\r\n" +
                        "Bits Name                Settings\r\n" +
                        "   8-0     PCROP1A_END[8:0]     PCROP1A area end offset\r\n" +
                        "    31     PCROP_RDP            0: Not erased 1: Erased";
            FootNotes += "\r\n\r\n" +
                        "Write protection option bytes - 0x1FFF 7818\r\n" +
                        "    - Bits 6:0   WRP1A_STRT[6:0]: WRP area A start offset\r\n" +
                        "    - Bits 22:16 WRP1A_END[6:0]: WRP area A end offset\r\n\r\n" +
                        "Write protection option bytes - 0x1FFF 7820\r\n" +
                        "    - Bits 6:0   WRP1B_STRT[6:0]: WRP area B start offset \r\n" +
                        "    - Bits 31:16 WRP1B_END[6:0]: WRP area B end offset";
            FootNotes += "\r\n\r\n" +
                        "FLASH PCROP1BSR Register     - 0x1FFF 7828\r\n" +
                        "Bits Name                Settings\r\n" +
                        "   8-0     PCROP1B_START[8:0]   PCROP1B area start offset\r\n" +
                        "\r\n" +
                        "FLASH PCROP1BER Register     - 0x1FFF 7830\r\n" +
                        "Bits Name                Settings\r\n" +
                        "   8-0     PCROP1B_END[8:0]     PCROP1B area end offset\r\n" +
                        "\r\n" +
                        "FLASH SECR Register          - 0x1FFF 7870\r\n" +
                        "Bits Name                Settings\r\n" +
                        "   6-0     SEC_SIZE[6:0]:       Securable memory area size\r\n" +
                        "    16     BOOT_LOCK            0: Boot based on the pad/option bit configuration 1: Boot forced from main flash memory";
            FootNotes += "\r\n\r\n" +
                         "Optional:MCU REV_ID can be check as well. Enable the check and enter the expected Revision.";
            // This matches the 0xFF blank value given to FlashBank1 in Init.
            FootNotes += "\r\n\r\n" +
                         "The Flash Blank State is 0xFF.";

        }

        /// <summary>
        /// Builds the parameters, the memory regions and the operations. It has to run before
        /// Validate or ConstructOperationQueue.
        /// </summary>
        public override void Init()
        {
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);

            // If FpgaApi is not a VhdlMB3_V03Api, the cast gives null, and that null is passed to
            // every operation below.
            FpgaApiMb3V03 = FpgaApi as VhdlMB3_V03Api;

            // Every operation built below shares this one parameter object, so a later change to
            // it is seen by all of them.
            STM32C0Parameters = new SwdSTM32C0Parameters
            {
                // the SWD design - Don't change
                DutId = DutId,
                IoVoltage = IoVoltageLevels,
                ApSelectInitVal = 0x00,
                ApCswInitValue = 0x03000040,

                // address locations - Don't change
                NvicBaseAddress = 0xe000e000,
                DwtBaseAddress = 0xe0001000,
                // Algo work area
                FlashStartAddress = 0x08000000,

                // Don't change McuID, McuFlashSize,
                // This should match the IC being used by the Algo
                McuId = McuId,
                McuFlashSize = McuFlashSize,

                // all microblaze algos use SWD design manager
                AlgoSwdDesignSTM32C = new AlgoSwdDesignSTM32C0(FpgaApiMb3V03),
                // page size is needed for compatibility with legacy legacy code in Algo
                PageSize = (uint)PageSize,
                PageCount = (uint)NumUserPages,
                // mark as true for the STM32C0
                DualBankMode = DualBankMode,
                // Every STM32C0 xxx has an uncontrolled, extra flash bank that gets automatically partitioned from the lesser of
                // 32-kbyte and the two quarters of the main Flash that are the furthest from the total capacity organized in two equal quarters (from the compile time of the 
                // Algo). EEPROM is implemented with flash as part of user flash space. The algo is not managing EEPROM.
                EepromPageSize = 0x800,
                EepromPageCount = EEpromPageCount,
                EepromStartAddress = 0x08080000,
                EepromStartAddressBank2 = 0x08080C00,
                CpuCoreId = 0x0BC11477, // check for locked chip (alternatively use devId)

                ProgDelay = 60,

                OptionBytesStartAddress = 0x1FFF7800,
                OptionBytesMask = OptionBytesMask,
                OptionBytesPeripheralAddress = OptionBytesPeripheralAddress,
                SwdClockSpeed = 4,

                McuIdAddress = 0x40015800, // the address of the DEVID - always 0x40015800 for STM32C0
                FlashSizeAddress = 0x1FFF75A0, // register containing flash size - always 0x1FFF75A0 for STM32C0.
                UniqueId1Address = 0x1FFF7550, // Unique Device ID bits N31-0 always at this address for STM32C0
                UniqueId2Address = 0x1FFF7554, // Unique Device ID bits N63-31
                UniqueId3Address = 0x1FFF7558, // Unique Device ID bits N95-64

            };

            // This has to run before the ID check and erase operations are created, because they
            // take AlgoSTM32C0Data.
            AlgoSTM32C0Data.Init(FpgaApiMb3V03, STM32C0Parameters);

            //
            // Create the memory region
            //
            IDictionary<string, string> regionFeatures = new Dictionary<string, string>
            {
                { MemoryRegionV4Features.MaxSubRangeSize, "65536" }
            };

            // ReSharper disable once UseObjectOrCollectionInitializer
            FlashBank1 = new MemoryRegionV4(
                "Flash Bank 1",
                NumUserPages,
                PageSize,
                0,
                0xFF,
                PageSize,
                false,
                STM32C0Parameters.FlashStartAddress,
                regionFeatures);

            //
            // Add the memory region to the internal list
            //
            MemoryRegions.Add(FlashBank1);

            //
            // Blank Check
            //
            FlashBank1.BlankCheckOperation.Add(new AlgoSTM32C0BlankCheck(FpgaApiMb3V03, STM32C0Parameters));

            //
            // Writes a the data into flash.
            //            
            FlashBank1.Operations.Add(new AlgoSTM32C0Write(FpgaApiMb3V03, STM32C0Parameters, (uint)PageSize, 20));

            //
            // Reads data from flash.
            //
            FlashBank1.Operations.Add(new AlgoSTM32C0Read(FpgaApiMb3V03, STM32C0Parameters));

            //
            // Verifies the flash against a device.
            //
            FlashBank1.Operations.Add(new AlgoSTM32C0Verify(FpgaApiMb3V03, STM32C0Parameters));

            // PowerUp and PowerDown are assigned here, so DoEmptySocketTest needs Init to have run
            // first.
            PowerUp = new AlgoSTM32C0PowerUp(FpgaApiMb3V03, STM32C0Parameters);
            PowerDown = new AlgoSTM32C0PowerDown(FpgaApiMb3V03);

            // ConstructOperationQueue refers to this operation as PreRegionOperations[0], so it
            // has to stay first in the list.
            PreRegionOperations.Add(new AlgoSTM32C0IdCheck(FpgaApiMb3V03, STM32C0Parameters, AlgoSTM32C0Data));
            //
            // Erases the entire device.
            //
            EraseOperation = new AlgoSTM32C0Erase(FpgaApiMb3V03, STM32C0Parameters, AlgoSTM32C0Data, AlgoTypeSTM32C0);

            //
            // Create the flash register region
            //
            IDictionary<string, string> flashControlRegister = new Dictionary<string, string>
            {
                { "IsDataAlgoBound", "true" }
            };

            // ReSharper disable once UseObjectOrCollectionInitializer
            McuFlashRegister = new AlgoSTM32C0FlashRegister(
                "Flash Register",
                STM32C0Parameters.OptionBytesStartAddress,
                1,
                128,
                flashControlRegister,
                FpgaApiMb3V03,
                STM32C0Parameters,
                AlgoSTM32C0Data);

            //
            // Add the memory region to the internal list
            //
            MemoryRegions.Add(McuFlashRegister);
        }

        /// <summary>
        /// Checks the pre-region and post-region operation sets that Init builds.
        /// </summary>
        public override bool Validate(ref Collection<DriverValidationError> errors)
        {
            return ValidateOperations(
                ref errors,
                PreRegionOperations,
                PreRegionOperationsSet2,
                PostRegionOperations,
                PostRegionOperationsSet2);
        }
        
        /// <summary>
        /// Returns the unique ID as JSON keyed by 1. Leading whitespace is trimmed from the
        /// formatted ID first.
        /// </summary>
        public override string CollectDeviceInfo()
        {
            var uniqueId = new ValueHolder<string>(AlgoSTM32C0Data.FormatUniqueId(UniqueOne, UniqueTwo, UniqueThree).TrimStart());
            var info = new KeyedEntry<int, ValueHolder<string>>(1, uniqueId);
            var result = JsonConvert.SerializeObject(info);
            // add this line if we want to print out the unique ID in the log file
            Logger.Info(result);
            return result;
        }
        
        /// <summary>
        /// Builds the ordered steps for one job. The region indexes follow the order in which Init
        /// adds regions to MemoryRegions.
        /// </summary>
        public Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions)
        {
            // Index 0 is FlashBank1 and index 1 is McuFlashRegister, matching the order of the
            // MemoryRegions.Add calls.
            const int flashBank1Index = 0;
            const int flashRegisterIndex = 1;

            var returnVal = new Queue<DriverOperation>();
            // In the switches below, 0 means program and 1 means verify. Any other value adds no
            // region step.
            var jobProcess = Convert.ToInt32(JobProcessEnum);
            // execution only flow
            if (type == ExecutionFlowType.ExecutionOnly)
            {
                // The ID check always comes first, so no erase or write starts on the wrong chip.
                returnVal.Enqueue(new DriverOperation(DriverOperationType.RunOperation, PreRegionOperations[0], null));
                var jobBceProcess = Convert.ToInt32(JobBceProcessEnum);

                // Codes 1, 3 and 4 include an erase. The erase is queued before the blank check,
                // so the check sees the erased state.
                if (jobBceProcess == (int)JobBceProcessEraseBlankCheck.EraseBlankCheck || jobBceProcess == (int)JobBceProcessEraseBlankCheck.checkBlankAfterErase || jobBceProcess == (int)JobBceProcessEraseBlankCheck.erase)
                    returnVal.Enqueue(new DriverOperation(DriverOperationType.EraseDevice, EraseOperation, null));
                // The blank check only ever covers FlashBank1. The option byte region is never
                // blank checked here.
                if (jobBceProcess == (int)JobBceProcessEraseBlankCheck.EraseBlankCheck || jobBceProcess == (int)JobBceProcessEraseBlankCheck.checkBlankAfterErase || jobBceProcess == (int)JobBceProcessEraseBlankCheck.onlyCheckBlankess)
                    returnVal.Enqueue(new DriverOperation(DriverOperationType.BlankCheckRegion, null, new[] { flashBank1Index }));

                //
                // Check to see if flashBank1 is in the operation list.  If it is continue,
                // if not, bypass flashBank1.
                //
                if (enabledRegions != null && enabledRegions.Contains(flashBank1Index))
                {
                    // If enabledRegions is null, no region step is queued, but the erase and blank
                    // check above still run.
                    switch (jobProcess)
                    {
                        case 0: //Program
                            // Power is cycled and the ID is checked again after the erase, so
                            // programming starts from a fresh reset state.
                            returnVal.Enqueue(new DriverOperation(DriverOperationType.RunOperation, PowerDown, null));
                            returnVal.Enqueue(new DriverOperation(DriverOperationType.RunOperation, PowerUp, null));
                            returnVal.Enqueue(new DriverOperation(DriverOperationType.RunOperation, PreRegionOperations[0], null));
                            returnVal.Enqueue(new DriverOperation(DriverOperationType.ProgramRegion, null, new[] { flashBank1Index }));
                            // Verify directly follows program, so a failed write stops the job
                            // before the option bytes are touched.
                            returnVal.Enqueue(new DriverOperation(DriverOperationType.VerifyRegion, null, new[] { flashBank1Index }));
                            break;

                        case 1: // Verify
                            returnVal.Enqueue(new DriverOperation(DriverOperationType.VerifyRegion, null, new[] { flashBank1Index }));
                            break;
                    }
                }
                //
                // Check to see if flashRegister is in the operation list.  If it is continue,
                // if not, bypass flashRegister.
                //
                if (enabledRegions != null && enabledRegions.Contains(flashRegisterIndex))
                {
                    // The option bytes are handled after the flash, so protection settings only
                    // take effect once the flash is already written and verified.
                    switch (jobProcess)
                    {
                        case 0: //Program
                            returnVal.Enqueue(new DriverOperation(DriverOperationType.ProgramRegion, null, new[] { flashRegisterIndex }));
                            returnVal.Enqueue(new DriverOperation(DriverOperationType.VerifyRegion, null, new[] { flashRegisterIndex }));
                            break;

                        case 1: // Verify
                            returnVal.Enqueue(new DriverOperation(DriverOperationType.VerifyRegion, null, new[] { flashRegisterIndex }));
                            break;
                    }
                }
            }
            // bce flow
            else if (type == ExecutionFlowType.BlankCheckEraseOnly)
            {
                returnVal.Enqueue(new DriverOperation(DriverOperationType.RunOperation, PreRegionOperations[0], null));
                // The ID check is queued before this test, but the throw happens while the queue
                // is being built, so nothing runs.
                if (enabledRegions == null || enabledRegions.Length <= 0)
                {
                    throw new ViperException(ErrorCodes.InvalidOperation,
                        "ConstructOperationQueue has been called without a region enabled.");
                }
                returnVal.Enqueue(new DriverOperation(DriverOperationType.RunRemainingOperations, null, enabledRegions));
            }
            return returnVal;
        }
    }
}
