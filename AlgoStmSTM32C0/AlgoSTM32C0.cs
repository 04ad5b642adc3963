/*
 * Describes one STM32C0 device for the programmer's driver and builds the operations that program
 * it over SWD. The constructor sets fixed catalog values (device id, part and adapter strings,
 * page geometry, MCU id and flash size) and assembles the option byte help text. Init must run
 * next: it builds the SwdSTM32C0Parameters record and hands it to the blank check, write, read,
 * verify, power-up, ID check, erase and flash-register objects, then registers the flash and
 * flash-register regions. ConstructOperationQueue later turns the job settings and enabled region
 * indexes into an ordered queue of those operations. CollectDeviceInfo reports the three unique ID
 * words as JSON.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

using AlgoSwd;

using DataIO.Logger;

using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;

using ViperExceptions;

using AlgoBase;
using AlgoFoundation;
using AlgoPhy;

using Newtonsoft.Json;

using AlgoSwdDesignStmSTM32C0;

namespace AlgoStmSTM32C0
{
    /// <summary>
    /// Setup is split across two calls. The constructor sets only static values, and Init wires
    /// them to the FPGA API and builds the regions. ConstructOperationQueue reads EraseOperation
    /// and PreRegionOperations[0], which only Init sets, so calling it before Init finds them
    /// unset.
    /// </summary>
    public class AlgoSTM32C0 : AlgoSwd.AlgoSwd, IDriverOperationQueue
    {
        /// <summary>
        /// Continuity test must fail since the first function
        /// used on a device after the continuity test is a reset
        /// </summary>
        /// <returns>
        /// A boolean value to indicate if the device fails a continuity test
        /// </returns>
        public override bool DoContinuityTest()
        {
            return false;
        }

        /// <summary>
        /// Like DoContinuityTest, this returns false unconditionally and probes nothing on the
        /// socket.
        /// </summary>
        public override bool DoEmptySocketTest()
        {
            return false;
        }

        /// <summary>
        /// Only plain values are assigned here, and no hardware is touched. Init reads several of
        /// them (AdapterListString, PartNamesString, PageSize, NumUserPages, McuId, McuFlashSize,
        /// AlgoTypeSTM32C0), so they must be final before Init runs.
        /// </summary>
        public AlgoSTM32C0()
        {
            Name = "STM32C0xx support";

            // Device parameters.
            DriverFeature = "STM32C0xx support";
            Keywords = "STM32C0xx Algo";
            Manufacturer = ManufacturerList.Stm;
            IoVoltageLevels = VoltageLevels.VoltageLevelNA;

            // These are static values as they need to replicated in the
            // algo downloader's list of available algos.
            AlgoTypeVersion = 0x01;
            // Version, AlgoTypeVersion, AlgoFlavor and DeviceId are all inputs to
            // CalculateDriverId below, so changing any of them changes DriverId.
            Version = 0x00;
            AlgoFlavor = 0x00;

            DeviceId = 0x102F9;
            MemorySize = "64kByte";
            DeviceMenuName = "STM32C051G8U";
            PartNamesString = "STM32C051G8U";
            DevicePackage = "UFQFPN28";
            AdapterListString = "220143";
            // Init passes this value to the erase operation it creates.
            AlgoTypeSTM32C0 = AlgoTypeSTM32C0.STM32C01x;

            // 32 pages of 2048 bytes give 65536 bytes. This matches the "64kByte" MemorySize and
            // the MaxSubRangeSize set in Init.
            PageSize = 2048;
            NumUserPages = 32;

            /// Derive device specific parameters.

            McuId = 0x044C;  // From AlgoSTM32C0Data.MasterPartNumber
            // 0x40 is 64 decimal, the same figure as the 64 kByte MemorySize. Init copies this
            // value and McuId into STM32C0Parameters.
            McuFlashSize = 0x40;  // From AlgoSTM32C0Data.MasterPartNumber


            IoVoltageLevels = VoltageLevels.VoltageLevelNA;
            // This must come after every value it reads has been assigned. DeviceId, Version,
            // AlgoTypeVersion and AlgoFlavor are all set above.
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);
            ChipId = new byte[1];

            PinResourceFilter = new String[] //SkipPin= SIG_MCU_BT3_2, EX27=P_V18, EX28=P_V33, SIG_FPGA_PA_DIR=EX7, SIG_FPGA_RES_SEL=EX13, SIG_FPGA_IOREF_SEL_1_0=EX24, P_VBBLOAD=EX1, RESET_VBAT_SWITCH=EX2
        {
            "EX5&SKIP", // SIG_FPGA_CFG13 reserved (tied to GND)
            "EX8", //SIG_MCU_IOREF_SW_EN - no connection on socket
            "EX9&SKIP", // SIG_FPGA_CFG14 reserved (tied to GND)
            "EX17&SKIP" // SIG_FPGA_CFG12 used to switch arm core clock between 25MHz (HSI16) and 48MHz (PLLCLK) when target=1 or 0
        };
            AlgoVersioning = new AlgoVersioning("MB_3_V03");

            // The data helper is created once with a reference to this driver. It is configured
            // later by Init, which calls AlgoSTM32C0Data.Init with the FPGA API and parameters. It
            // is then passed to the ID check, erase and flash-register objects, and
            // CollectDeviceInfo uses it to format the unique ID.
            AlgoSTM32C0Data = new AlgoSTM32C0Data(this);
            // With this default, ConstructOperationQueue enqueues both an erase and a blank check
            // before any write.
            JobBceProcessEnum = JobBceProcessEraseBlankCheck.EraseWriteAndCheckBlanknessBeforeWrite;


            // The help text is built by string concatenation. Each later block is appended after a
            // "\r\n\r\n" separator, so every register description starts as its own paragraph.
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


            // The register addresses in these appended blocks rise from the OPTR address
            // 0x1FFF7800. Init uses that same address as OptionBytesStartAddress for the
            // flash-register region.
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
           "    - Bits 22:16 WRP1A_END[6:0]: WRP area A end offset\r\n" +
           "\r\n" +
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

            // 0xFF is also the value that AlgoSTM32C0BlankCheck fills its repeat buffer with. The
            // flash region is created in Init with 0xFF among its arguments.
            FootNotes += "\r\n\r\n" +
            "The Flash Blank State is 0xFF.";

        }

        // Properties
        public AlgoTypeSTM32C0 AlgoTypeSTM32C0 { get; set; }

        /// <summary>
        /// Holds the reference created in the constructor, and the same object is shared with the
        /// operations built in Init.
        /// </summary>
        public AlgoSTM32C0Data AlgoSTM32C0Data { get; set; }

        /// <summary>
        /// Null until Init runs, because Init builds it from the constructor values and fixed
        /// addresses. Every operation object created in Init receives it.
        /// </summary>
        public SwdSTM32C0Parameters STM32C0Parameters { get; set; }

        /// <summary>
        /// Assigned only in Init, where it is also added to MemoryRegions and given its blank
        /// check, write, read and verify operations.
        /// </summary>
        [MemoryRegion("ARM Cortex M0+")]
        public MemoryRegionV4 FlashBank1 { get; set; }

        [MemoryRegion("ARM Cortex M0+")]
        public MemoryRegionV4 FlashBank2 { get; set; }

        [MemoryRegion("ARM Cortex M0+")]
        public MemoryRegionV4 EepromBank1 { get; set; }

        [MemoryRegion("ARM Cortex M0+")]
        public MemoryRegionV4 EepromBank2 { get; set; }

        /// <summary>
        /// The STM32C0xx flash registers.
        /// </summary>
        [MemoryRegion("ARM Cortex M33")]
        public AlgoSTM32C0FlashRegister McuFlashRegister { get; set; }

        /// <summary>
        /// Number of Pages in the EEPROM
        /// </summary>
        [Configurable("EEPROM Number of Pages",
                        DataIO.Viper.DriverInterface.Driver.ConfigurationAccess.DeviceManufacturingReadOnly,
                        "Number of EEPROM Pages that can be programmed.")]
        public uint EEpromPageCount { get; set; }

        /// <summary>
        /// Init copies this value into STM32C0Parameters.McuId when building the parameters. A
        /// change made after Init therefore does not reach the operations already created.
        /// </summary>
        [Configurable("MCU ID", ConfigurationAccess.DeviceManufacturingReadOnly,
                      "from Register 0x40015800 - Mask: 0x00000FFF", ConfigurationPresentation.Hex)]
        public UInt32 McuId { get; set; }

        /// <summary>
        /// As with McuId, the value is copied into STM32C0Parameters only when Init runs.
        /// </summary>
        [Configurable("Flash Size", ConfigurationAccess.DeviceManufacturingReadOnly,
                      "from Register 0x1FFFF7CC - Mask: 0x0000FFFF", ConfigurationPresentation.Hex)]
        public UInt32 McuFlashSize { get; set; }



        /// <summary>
        /// CollectDeviceInfo formats UniqueOne, UniqueTwo and UniqueThree in that order. The
        /// parameters carry the matching read addresses 0x1FFF7550, 0x1FFF7554 and 0x1FFF7558, four
        /// bytes apart.
        /// </summary>
        public UInt32 UniqueOne { get; set; }
        public UInt32 UniqueTwo { get; set; }
        public UInt32 UniqueThree { get; set; }


        public bool DualBankMode { get; set; }


        public uint OptionBytesMask { get; set; }
        public uint OptionBytesPeripheralAddress { get; set; }
        public uint flashsectorcnt { get; set; }

        /// <summary>
        /// The order of steps matters here. The parameters must exist before AlgoSTM32C0Data.Init
        /// and before any operation is built, because each constructor takes them. FpgaApi is cast
        /// with "as", so FpgaApiMb3V03 is null whenever FpgaApi is not a VhdlMB3_V03Api.
        /// </summary>
        public override void Init()
        {
            // Get list of Adapters and Part Names.
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
            // Both lists are parsed from the strings set in the constructor. Assigning a different
            // string after Init does not rebuild them.
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);

            /// Get the FPGA API.
            FpgaApiMb3V03 = FpgaApi as VhdlMB3_V03Api;

            // Load in any algo-specific parameters.
            STM32C0Parameters = new SwdSTM32C0Parameters()
            {
                DutId = DutId,
                IoVoltage = IoVoltageLevels,
                ApSelectInitVal = 0,
                ApCswInitValue = 0x03000040,
                NvicBaseAddress = 0xE000E000,
                DwtBaseAddress = 0xE0001000,
                FlashStartAddress = 0x08000000,
                McuId = McuId, // From AlgoSTM32C0Data.MasterPartNumber
                McuFlashSize = McuFlashSize, // From AlgoSTM32C0Data.MasterPartNumber
                AlgoSwdDesignSTM32C = new AlgoSwdDesignSTM32C0(FpgaApiMb3V03),
                PageSize = (uint)PageSize,
                PageCount = (uint)NumUserPages,

                CpuCoreId = 0x0BC11477,
                ProgDelay = 60,

                OptionBytesStartAddress = 0x1FFF_7800, // OPTR register address

                McuIdAddress = 0x40015800,
                FlashSizeAddress = 0x1FFF75A0,

                UniqueId1Address = 0x1FFF_7550,
                UniqueId2Address = 0x1FFF_7554,
                UniqueId3Address = 0x1FFF_7558
            };

            /// Setup the STRUCT for calling and handling SWD commands.
            AlgoSTM32C0Data.Init(FpgaApiMb3V03, STM32C0Parameters);

            /// Create the Memory Regions.
            IDictionary<String, String> optFeatures = new Dictionary<String, String>();
            // 65536 equals PageSize times NumUserPages (2048 × 32), so one sub-range can cover the
            // whole user flash.
            optFeatures.Add(MemoryRegionV4Features.MaxSubRangeSize, "65536");
            // The region starts at FlashStartAddress 0x08000000 and holds 32 pages of 2048 bytes,
            // so it ends at 0x0800FFFF.
            FlashBank1 = new MemoryRegionV4("Flash", NumUserPages, PageSize, 0x00, 0xFF, 1024, false, STM32C0Parameters.FlashStartAddress, optFeatures);

            MemoryRegions.Add(FlashBank1);


            // The blank check's slice size and repeat buffer both come from
            // STM32C0Parameters.PageSize, so each slice is one 2048-byte page. Its BeginRange
            // turns the slice index into a byte offset; for example, start slice 3 gives offset 3
            // × 2048 = 6144.
            FlashBank1.BlankCheckOperation.Add(
                new AlgoSTM32C0BlankCheck(FpgaApiMb3V03, STM32C0Parameters));

            // Write receives the page size again as an explicit argument, alongside the shared
            // parameters.
            FlashBank1.Operations.Add(
                new AlgoSTM32C0Write(FpgaApiMb3V03, STM32C0Parameters, (uint)PageSize, 16));

            FlashBank1.Operations.Add(
                new AlgoSTM32C0Read(FpgaApiMb3V03, STM32C0Parameters));

            FlashBank1.Operations.Add(
                new AlgoSTM32C0Verify(FpgaApiMb3V03, STM32C0Parameters));

            /// Setup the device control commands.
            PowerUp = new AlgoSTM32C0PowerUp(FpgaApiMb3V03, STM32C0Parameters);
            // PowerDown is the only control object here built from the FPGA API alone, without the
            // parameters.
            PowerDown = new AlgoSTM32C0PowerDown(FpgaApiMb3V03);
            // ConstructOperationQueue enqueues PreRegionOperations[0] at the head of both the
            // standard and singular flows.
            PreRegionOperations.Add(new AlgoSTM32C0IdCheck(FpgaApiMb3V03, STM32C0Parameters, AlgoSTM32C0Data));
            // ConstructOperationQueue enqueues this erase when the blank-check setting calls for
            // one.
            EraseOperation = new AlgoSTM32C0Erase(FpgaApiMb3V03, STM32C0Parameters, AlgoSTM32C0Data, AlgoTypeSTM32C0);

            ///* NON-USER REGIONS */

            IDictionary<String, String> optNUFeatures = new Dictionary<String, String>();
            optNUFeatures.Add("IsDataAlgoBound", "true");

            // This region is anchored at OptionBytesStartAddress, 0x1FFF7800. It gets the API, the
            // parameters and the data helper so it can act on the registers directly.
            McuFlashRegister = new AlgoSTM32C0FlashRegister("Flash Register",
                                      STM32C0Parameters.OptionBytesStartAddress,
                                      1,
                                      128,
                                      optNUFeatures,
                                      FpgaApiMb3V03, STM32C0Parameters, AlgoSTM32C0Data);
            // It is added after FlashBank1, so it follows the flash region in MemoryRegions.
            MemoryRegions.Add(McuFlashRegister);
        }

        /// <summary>
        /// Validate the pre and post region operation collections for errors.
        /// </summary>
        /// <param name="errors">
        /// A collection of DriverValidationErrors found during validation.
        /// </param>
        /// <returns>
        /// Boolean statement indicating whether operations validated successfully.
        /// </returns>
        public override Boolean Validate(ref Collection<DriverValidationError> errors)
        {
            /// Breakout validation of operations into respective groups.
            return ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2,
                                                    PostRegionOperations, PostRegionOperationsSet2);
        }

        /// <summary>
        /// The values in UniqueOne, UniqueTwo and UniqueThree at call time are formatted into one
        /// string. That string is wrapped in a ValueHolder under key 1 and serialized with
        /// Json.NET.
        /// </summary>
        public override String CollectDeviceInfo()
        {
            ValueHolder<string> info = new ValueHolder<string>(AlgoSTM32C0Data.FormatUniqueId(UniqueOne, UniqueTwo, UniqueThree));

            String jsonString = JsonConvert.SerializeObject(new KeyedEntry<int, ValueHolder<string>>(1, info));

            return jsonString;
        }

        /// <summary>
        /// Method to create ordered queue of operations to validate and issue.
        /// </summary>
        /// <returns>
        /// Returns a Queued DriverOpertation class
        /// </returns>
        public Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions)
        {

            // An empty queue is returned as is when type is neither Standard nor Singular.
            Queue<DriverOperation> operationQueue = new Queue<DriverOperation>();

            // JobProcessEnum is compared as an integer against JobProcessEraseBlankCheck members.
            // A value matching neither case adds no write or verify entries.
            int selectedJobProcess = Convert.ToInt32(JobProcessEnum);

            // In the standard flow the queue order is fixed: the first pre-region operation, then
            // erase, then blank check, then write and verify for region 0, then for region 1.
            if (type == ExecutionFlowType.Standard) // Standard Execution Flow
            {
                // Pre Regions
                operationQueue.Enqueue(new DriverOperation(DriverOperationType.PreRegion,
                                                        PreRegionOperations[0], null));


                // The four blank-check settings produce these entries.
                // EraseWriteAndCheckBlanknessBeforeWrite and checkBlankAfterErase enqueue both
                // erase and blank check. erase enqueues only the erase, and onlyCheckBlankess only
                // the blank check. Any other value enqueues neither.
                int selectedJobBceProcess = Convert.ToInt32(JobBceProcessEnum);


                // Add Erase operation if needed
                if (selectedJobBceProcess == (int)JobBceProcessEraseBlankCheck.EraseWriteAndCheckBlanknessBeforeWrite
                        || selectedJobBceProcess == (int)JobBceProcessEraseBlankCheck.checkBlankAfterErase
                        || selectedJobBceProcess == (int)JobBceProcessEraseBlankCheck.erase)
                {
                    // The erase is enqueued ahead of the blank check, so the check runs on flash
                    // that has just been erased.
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.Erase, EraseOperation, null));
                }



                // Add Blank Check Operation if needed
                if (selectedJobBceProcess == (int)JobBceProcessEraseBlankCheck.EraseWriteAndCheckBlanknessBeforeWrite ||
                   selectedJobBceProcess == (int)JobBceProcessEraseBlankCheck.onlyCheckBlankess ||
                   selectedJobBceProcess == (int)JobBceProcessEraseBlankCheck.checkBlankAfterErase)
                {
                    // new int[1] is an array holding the single index 0, so the blank check
                    // targets region 0 only.
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.BlankCheck, null, new int[1]));

                }


                // Write & Verify. Even if you are checking blankness and write/verify, Pre-Erase the region first, then blank check, write, then verify
                if (null != enabledRegions && enabledRegions.Contains(0)) // Check against all active regions
                {

                    // This is skipped when enabledRegions is null or lacks index 0. Region 0's
                    // entries always come before region 1's, whatever order the indexes appear in
                    // the array.
                    switch (selectedJobProcess)
                    {
                        // Write is enqueued before verify so the verify reads back the data just
                        // written.
                        case (int)JobProcessEraseBlankCheck.EraseAndWriteData:
                            {
                                operationQueue.Enqueue(new DriverOperation(DriverOperationType.WriteData, null, new int[] { 0 }));
                                operationQueue.Enqueue(new DriverOperation(DriverOperationType.VerifyData, null, new int[] { 0 }));
                                break;
                            }
                        case (int)JobProcessEraseBlankCheck.WriteData:
                            {
                                operationQueue.Enqueue(new DriverOperation(DriverOperationType.VerifyData, null, new int[] { 0 }));
                                break;
                            }
                    }
                }


                // Region 1 gets its own entries after region 0's. For example, with enabledRegions
                // {1, 0} and EraseAndWriteData, the result is write 0, verify 0, write 1, verify
                // 1.
                if (null != enabledRegions && enabledRegions.Contains(1))
                {
                    switch (selectedJobProcess)
                    {
                        case (int)JobProcessEraseBlankCheck.EraseAndWriteData:
                            {
                                operationQueue.Enqueue(new DriverOperation(DriverOperationType.WriteData, null, new int[] { 1 }));
                                operationQueue.Enqueue(new DriverOperation(DriverOperationType.VerifyData, null, new int[] { 1 }));
                                break;
                            }
                        case (int)JobProcessEraseBlankCheck.WriteData:
                            {
                                operationQueue.Enqueue(new DriverOperation(DriverOperationType.VerifyData, null, new int[] { 1 }));
                                break;
                            }
                    }
                }
            }
            else if (type == ExecutionFlowType.Singular) // Singular Execution Flow
            {
                // Pre regions
                operationQueue.Enqueue(new DriverOperation(DriverOperationType.PreRegion,
                                                           PreRegionOperations[0], null));

                // Regions we need to operate on.
                if (null != enabledRegions && enabledRegions.Length != 0)
                {
                    // A single ReadData entry carries the whole enabledRegions array. This flow
                    // adds no erase, blank check, write or verify.
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.ReadData, null, enabledRegions));
                }
                else
                {
                    // A null or empty enabledRegions aborts queue construction with
                    // ErrorConstructingOperationList.
                    throw new ViperException(ErrorCodes.ErrorConstructingOperationList, "ConstructOperationQueue has been called without a region enabled.");
                }

                // Ignore post regions operations since Neither are ran in ReadData Algos
            }

            /// Return queue to the caller.
            return operationQueue;
        }


    }
}
