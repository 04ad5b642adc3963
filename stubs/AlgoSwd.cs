// Stand-in for the programmer framework's SWD driver base (AlgoSwd), which cannot be had here:
// the base driver the host loads, the SWD parameters, and the ARM SWD request bytes, register
// bits and debug register offsets.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using AlgoFoundation;
using AlgoPhy;
using DataIO.Logger;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;

namespace AlgoSwd
{
    public abstract class AlgoSwd
    {
        protected static DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        public string Name { get; set; }
        public string DriverFeature { get; set; }
        public string Keywords { get; set; }
        public ManufacturerList Manufacturer { get; set; }
        public VoltageLevels IoVoltageLevels { get; set; }
        public int AlgoTypeVersion { get; set; }
        public int Version { get; set; }
        public int AlgoFlavor { get; set; }
        public int DeviceId { get; set; }
        public long DriverId { get; set; }
        public string MemorySize { get; set; }
        public string DeviceMenuName { get; set; }
        public string PartNamesString { get; set; }
        public string DevicePackage { get; set; }
        public string AdapterListString { get; set; }
        public List<string> AdapterIds { get; set; }
        public List<string> PartNames { get; set; }
        public int PageSize { get; set; }
        public int NumUserPages { get; set; }
        public byte[] ChipId { get; set; }
        public string[] PinResourceFilter { get; set; }
        public AlgoVersioning AlgoVersioning { get; set; }
        public JobBceProcessEraseBlankCheck JobBceProcessEnum { get; set; }
        public JobProcessEraseBlankCheck JobProcessEnum { get; set; }
        public string FootNotes { get; set; }
        public int DutId { get; set; }

        /// <summary>
        /// The programmer the host hands in; Init casts it to the API its design needs.
        /// </summary>
        public object FpgaApi { get; set; }
        public VhdlMB3_V03Api FpgaApiMb3V03 { get; set; }

        public List<MemoryRegionV4> MemoryRegions { get; } = new List<MemoryRegionV4>();
        public IRun PowerUp { get; set; }
        public IRun PowerDown { get; set; }
        public IRun EraseOperation { get; set; }
        public List<IRun> PreRegionOperations { get; } = new List<IRun>();
        public List<IRun> PreRegionOperationsSet2 { get; } = new List<IRun>();
        public List<IRun> PostRegionOperations { get; } = new List<IRun>();
        public List<IRun> PostRegionOperationsSet2 { get; } = new List<IRun>();

        /// <summary>
        /// Packs the device id and the three version bytes into one id.
        /// </summary>
        protected static long CalculateDriverId(int deviceId, int version, int algoTypeVersion, int algoFlavor)
        {
            return ((long)deviceId << 24) | ((long)version << 16) | ((long)algoTypeVersion << 8) | (long)algoFlavor;
        }

        protected static List<string> CreateAdapterListFromAdapterString(string adapters)
        {
            return Split(adapters);
        }

        protected static List<string> CreatePartNamesListFromPartNamesString(string partNames)
        {
            return Split(partNames);
        }

        private static List<string> Split(string list)
        {
            return list.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).ToList();
        }

        /// <summary>
        /// True when every operation of the lists validates.
        /// </summary>
        protected static bool ValidateOperations(ref Collection<DriverValidationError> errors, params List<IRun>[] lists)
        {
            var all = true;
            foreach (var operation in lists.SelectMany(list => list))
                all &= operation.Validate(errors);
            return all;
        }

        public virtual void Init()
        {
        }

        public virtual bool Validate(ref Collection<DriverValidationError> errors)
        {
            return true;
        }

        public virtual string CollectDeviceInfo()
        {
            return string.Empty;
        }

        public virtual bool DoContinuityTest()
        {
            return true;
        }

        public virtual bool DoEmptySocketTest()
        {
            return true;
        }
    }

    public class SwdParameters
    {
        public int DutId { get; set; }
        public VoltageLevels IoVoltage { get; set; }
        public uint ApSelectInitVal { get; set; }
        public uint ApCswInitValue { get; set; }
        public uint NvicBaseAddress { get; set; }
        public uint DwtBaseAddress { get; set; }
        public uint FlashStartAddress { get; set; }
        public uint McuId { get; set; }
        public uint McuFlashSize { get; set; }
        public bool IWDGon { get; set; }
    }

    /// <summary>
    /// SWD request bytes: start, APnDP, RnW, A[3:2], parity, stop and park, as ARM defines them.
    /// </summary>
    public static class SwdCommand
    {
        public const uint SWD_DP_IDCODE_RD = 0xA5;
        public const uint SWD_DP_CTRLSTAT_WR = 0xA9;
        public const uint SWD_DP_CTRLSTAT_RD = 0x8D;
        public const uint SWD_DP_SELECT_WR = 0xB1;
        public const uint SWD_DP_RDBUFF_RD = 0xBD;
        public const uint SWD_AP_CSW_WR = 0xA3;
        public const uint SWD_AP_TAR_WR = 0x8B;
        public const uint SWD_AP_DRW_RD = 0x9F;
        /// <summary>The IDR at 0xFC: the DRW request with AP bank 0xF selected.</summary>
        public const uint SWD_AP_IDR_RD = 0x9F;
    }

    public static class SwdRegisterBits
    {
        public const uint SWD_DP_CTRLSTAT_CSYSPWRUPREQ = 1u << 30;
        public const uint SWD_DP_CTRLSTAT_CDBGPWRUPREQ = 1u << 28;
        public const uint SWD_DP_CTRLSTAT_ORUNDETECT = 1u << 0;
        /// <summary>The two power-up acknowledge bits.</summary>
        public const uint SWD_DP_CTRLSTAT_CSYSDBGPWRUP_MSK = 0xA0000000;
        public const uint SWD_AP_CSW_32BIT = 0x2;
        public const uint SWD_AP_CSW_ADDRINC = 0x10;
        public const uint DEMCR_VC_CORERESET = 0x1;
        public const uint DHCSR_C_DEBUGEN = 0xA05F0001;
        public const uint DHCSR_C_HALT = 0xA05F0002;
        public const uint DHCSR_S_HALT = 0x20000;
        public const uint AIRCR_SYSRESETREQ = 0x05FA0004;
        public const uint CORTEXMX_WR_XPSR = 0x10010;
        public const uint XPSR_THUMB_BIT = 0x01000000;
    }

    /// <summary>
    /// Offsets of the system control and debug registers from the NVIC base 0xE000E000.
    /// </summary>
    public static class SwdAddressOffset
    {
        public const uint CPUID_ADDR_OFFSET = 0xD00;
        public const uint AIRCR_ADDR_OFFSET = 0xD0C;
        public const uint DHCSR_ADDR_OFFSET = 0xDF0;
        public const uint DEMCR_ADDR_OFFSET = 0xDFC;
    }
}
