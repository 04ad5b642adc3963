// Stand-in for the host software's driver base (DataIO.Viper.DriverBase.Driver), which cannot be
// had here: memory regions, the operation queue the host runs and the job settings it hands in.
using System.Collections.Generic;
using DataIO.Viper.DriverInterface.Driver;

namespace DataIO.Viper.DriverBase.Driver
{
    public static class MemoryRegionV4Features
    {
        public const string MaxSubRangeSize = "MaxSubRangeSize";
    }

    /// <summary>
    /// A region of sliceCount slices of sliceSizeBytes from memoryMapOffset, with its operations.
    /// </summary>
    public class MemoryRegionV4 : IMemoryRegion
    {
        public MemoryRegionV4(string name, long sliceCount, long sliceSizeBytes, int reserved, byte blankValue,
            long subRangeMinSize, bool reservedFlag, long memoryMapOffset, IDictionary<string, string> features)
        {
            Name = name;
            SliceCount = sliceCount;
            SliceSizeBytes = sliceSizeBytes;
            BlankValue = blankValue;
            SubRangeMinSize = subRangeMinSize;
            MemoryMapOffset = memoryMapOffset;
        }

        public string Name { get; }
        public long SliceCount { get; }
        public long SliceSizeBytes { get; }
        public long Size => SliceCount * SliceSizeBytes;
        public byte BlankValue { get; }
        public long SubRangeMinSize { get; }
        public long MemoryMapOffset { get; }

        public List<ISliceOperationV3> Operations { get; } = new List<ISliceOperationV3>();
        public List<IRepeatDataV3> BlankCheckOperation { get; } = new List<IRepeatDataV3>();
    }

    public enum DriverOperationType
    {
        PreRegion,
        RunOperation,
        Erase,
        EraseDevice,
        BlankCheck,
        BlankCheckRegion,
        WriteData,
        ProgramRegion,
        VerifyData,
        VerifyRegion,
        ReadData,
        RunRemainingOperations
    }

    public enum ExecutionFlowType
    {
        Standard,
        Singular,
        ExecutionOnly,
        BlankCheckEraseOnly
    }

    /// <summary>
    /// One step of a job: an operation to run, or the regions (by index) to run a region step on.
    /// </summary>
    public class DriverOperation
    {
        public DriverOperation(DriverOperationType type, IRun operation, int[] regions)
        {
            Type = type;
            Operation = operation;
            Regions = regions;
        }

        public DriverOperationType Type { get; }
        public IRun Operation { get; }
        public int[] Regions { get; }
    }

    public interface IDriverOperationQueue
    {
        Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions);
    }

    /// <summary>
    /// 1, 3 and 4 erase; 2, 3 and 4 blank-check.
    /// </summary>
    public enum JobBceProcessEraseBlankCheck
    {
        erase = 1,
        onlyCheckBlankess = 2,
        checkBlankAfterErase = 3,
        EraseWriteAndCheckBlanknessBeforeWrite = 4,
        EraseBlankCheck = 4
    }

    /// <summary>
    /// 0 programs and verifies, 1 only verifies.
    /// </summary>
    public enum JobProcessEraseBlankCheck
    {
        EraseAndWriteData = 0,
        WriteData = 1
    }
}
