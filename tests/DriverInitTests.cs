/*
 * Checks what Init builds before any chip is touched, and how the inverted-word image feature lays
 * out its bytes. Both driver classes must come out of Init with the same two memory regions and
 * pass Validate. A flash size with no option-byte defaults makes Init throw. The last test covers
 * ImageSpecialFeatureInvWord's encoding, its SetValue length handling and its minimum size.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using AlgoFoundation;
using AlgoPhy;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;
using Xunit;

namespace AlgoStmSTM32C0.Tests
{
    public class DriverInitTests
    {
        [Fact]
        public void InitBuildsTheFlashAndOptionByteRegionsAndValidates()
        {
            // Both classes are checked because each must build the same layout.
            foreach (var driver in new AlgoSTM32C0[] { new AlgoSTM32C0(), new AlgoSTM32C0x1() })
            {
                driver.FpgaApi = new VhdlMB3_V03Api();
                driver.Init();

                var flash = driver.MemoryRegions[0];
                // 32 slices of 2048 bytes make 65536 bytes, the 64 KB flash at 0x08000000.
                Assert.Equal((32L, 2048L, 0x08000000L), (flash.SliceCount, flash.SliceSizeBytes, flash.MemoryMapOffset));
                Assert.Equal(new[] { "Program", "Read", "Verify" }, flash.Operations.Select(o => o.Name));
                Assert.IsType<AlgoSTM32C0BlankCheck>(Assert.Single(flash.BlankCheckOperation));

                var options = driver.MemoryRegions[1];
                // The option-byte region is exposed twice, as region 1 and as McuFlashRegister,
                // and both must be the same object.
                Assert.Same(driver.McuFlashRegister, options);
                Assert.Equal((128L, 0x1FFF7800L), (options.Size, options.MemoryMapOffset));

                var errors = new Collection<DriverValidationError>();
                Assert.True(driver.Validate(ref errors));
            }
        }

        [Fact]
        public void InitRefusesAFlashSizeWithoutOptionByteDefaults()
        {
            // McuFlashSize is set before Init. Init throws InvalidArgument instead of building
            // regions for 32 KB.
            var driver = new AlgoSTM32C0x1 { FpgaApi = new VhdlMB3_V03Api(), McuFlashSize = 32 };
            Assert.Equal(ErrorCodes.InvalidArgument, Assert.Throws<ViperException>(() => driver.Init()).ErrorCode);
        }

        [Fact]
        public void InvWordFeatureWritesTheWordAndItsComplement()
        {
            var feature = new ImageSpecialFeatureInvWord((ushort)0x1234, 0x1FFF8000, 4);
            Assert.Equal(0x1FFF8000L, feature.ImageData.Offset);
            // 0x1234 is stored low byte first as 34 12, followed by its complement 0xEDCB as CB
            // ED.
            Assert.Equal(new byte[] { 0x34, 0x12, 0xCB, 0xED }, feature.ImageData.Data);

            feature.SetValue(new byte[] { 0x78, 0x56 });
            // The three-byte value leaves Value at 0x5678, set by the two-byte call before it.
            feature.SetValue(new byte[] { 1, 2, 3 });
            Assert.Equal((ushort)0x5678, feature.Value);

            // A size of 2 leaves room for the word but not its complement, so the constructor
            // throws.
            Assert.Throws<ArgumentException>(() => new ImageSpecialFeatureInvWord((ushort)0, 0x1FFF8000, 2));
        }
    }
}
