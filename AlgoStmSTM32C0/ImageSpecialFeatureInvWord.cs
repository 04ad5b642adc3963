/*
 * Turns a 16-bit value into a four-byte image field holding the low byte, the high byte and then
 * their bitwise complements, and rebuilds the value from two little-endian bytes. By default the
 * field sits at offset 0x1FFF8000 with value 0.
 */
using System;

namespace AlgoStmSTM32C0
{
    public class ImageSpecialFeatureInvWord : DataIO.Viper.DriverInterface.Driver.SpecialFeature.ImageSpecialFeature
    {
        public ImageSpecialFeatureInvWord()
            : base(
                (ushort)0,
                0x1FFF8000,
                4)
        {
        }

        public ImageSpecialFeatureInvWord(
            object defaultValue,
            long startByteOffset,
            long byteLength)
            : base(defaultValue, startByteOffset, byteLength)
        {
            // The base constructor has already run when this rejects a length other than four.
            if (byteLength != 4) throw new ArgumentException("Length Error - SF is made for 2 WORDS - 4 Bytes in length");
        }

        protected override DataIO.Viper.DriverInterface.Driver.DataBuffer GetData(
            object newValue)
        {
            // The boxed value must be a ushort; unboxing any other type, such as int, throws
            // InvalidCastException.
            var wordVal = (ushort)newValue;

            var byteLow = (byte)(wordVal & 0xFF);
            var byteHigh = (byte)((wordVal >> 8) & 0xFF);

            var invByteLow = (byte)~byteLow;
            var invByteHigh = (byte)~byteHigh;

            // For 0x12A5 this yields A5 12 5A ED.
            return new DataIO.Viper.DriverInterface.Driver.DataBuffer(StartByteOffset, new byte[] { byteLow, byteHigh, invByteLow, invByteHigh });
        }

        public override void SetValue(
            byte[] newValue)
        {
            // Arrays of any other length leave Value unchanged.
            if (newValue.Length == 2)
            {
                ushort byteLow = newValue[0];
                ushort byteHigh = newValue[1];

                byteLow += (ushort)(byteHigh << 8);

                Value = byteLow;
            }
        }
    }
}
