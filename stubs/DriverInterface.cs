// Stand-in for the host software's driver interface (DataIO.Viper.DriverInterface.Driver), which
// cannot be had here: the operation contracts the host calls, the slices it hands over and the
// attributes it reads.
using System;
using System.Collections.ObjectModel;

namespace DataIO.Viper.DriverInterface.Driver
{
    public interface IOperation
    {
        string Name { get; }
        bool Enabled { get; set; }
        bool Validate(Collection<DriverValidationError> errors);
    }

    public interface IRun : IOperation
    {
        void Run();
    }

    public interface ISliceOperationV3 : IOperation
    {
        long SliceSize { get; }
        void BeginRange(IMemoryRegion region, long startSliceIndex);
        void EndRange(int[] rangeCrc);
    }

    public interface IConsumeDataV3 : ISliceOperationV3
    {
        void BeginWrite(IMultiSlice slice);
        void EndWrite(IMultiSlice slice);
    }

    public interface IProduceDataV3 : ISliceOperationV3
    {
        void Read(IMultiSlice slice);
    }

    /// <summary>
    /// A blank check: the host feeds it RepeatData repeated over the region and runs it like a
    /// consumer.
    /// </summary>
    public interface IRepeatDataV3 : IConsumeDataV3
    {
        long RepeatLength { get; }
        byte[] RepeatData { get; }
    }

    public interface IMultiSlice
    {
        byte[] Data { get; }
        long Length { get; }
        long NumberOfSlices { get; }
        long SliceOffset { get; }
    }

    public interface IMemoryRegion
    {
        string Name { get; }
        long SliceSizeBytes { get; }
        long SubRangeMinSize { get; }
        long MemoryMapOffset { get; }
    }

    public class DriverValidationError
    {
    }

    public class DataBuffer
    {
        public DataBuffer(long offset, byte[] data)
        {
            Offset = offset;
            Data = data;
        }

        public long Offset { get; }
        public byte[] Data { get; }
    }

    public enum ConfigurationAccess
    {
        DeviceManufacturingReadOnly,
        PROTECTED,
        READ_ONLY
    }

    public enum ConfigurationPresentation
    {
        Hex,
        HEX,
        HEX32
    }

    public enum Condition
    {
        ENABLED
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class ConfigurableAttribute : Attribute
    {
        public ConfigurableAttribute(string name, ConfigurationAccess access, string description)
        {
        }

        public ConfigurableAttribute(string name, ConfigurationAccess access, string description,
            ConfigurationPresentation presentation)
        {
        }

        public ConfigurableAttribute(string name, ConfigurationAccess access, string description,
            string group, ConfigurationPresentation presentation)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class DependentConfigurableAttribute : Attribute
    {
        public DependentConfigurableAttribute(string name, Condition condition, object value)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class MemoryRegionAttribute : Attribute
    {
        public MemoryRegionAttribute(string core)
        {
        }
    }
}

namespace DataIO.Viper.DriverInterface.Driver.SpecialFeature
{
    /// <summary>
    /// A value the host places into a region's image at StartByteOffset (a memory-map address).
    /// </summary>
    public class ImageSpecialFeature
    {
        private readonly long _byteLength;

        public ImageSpecialFeature(object defaultValue, long startByteOffset, long byteLength)
        {
            Value = defaultValue;
            StartByteOffset = startByteOffset;
            _byteLength = byteLength;
        }

        public object Value { get; set; }

        public long StartByteOffset { get; set; }

        /// <summary>
        /// What the host writes into the image for the current Value.
        /// </summary>
        public DataBuffer ImageData => GetData(Value);

        public virtual void SetValue(byte[] newValue)
        {
            ulong value = 0;
            for (int i = newValue.Length - 1; i >= 0; i--)
                value = (value << 8) | newValue[i];
            Value = value;
        }

        /// <summary>
        /// The value's little-endian bytes, byteLength of them, at StartByteOffset.
        /// </summary>
        protected virtual DataBuffer GetData(object newValue)
        {
            ulong value = Convert.ToUInt64(newValue);
            var data = new byte[_byteLength];
            for (int i = 0; i < data.Length; i++)
                data[i] = (byte)(value >> (8 * i));
            return new DataBuffer(StartByteOffset, data);
        }
    }
}
