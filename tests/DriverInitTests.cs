using System.Collections.ObjectModel;
using System.Linq;
using AlgoPhy;
using DataIO.Viper.DriverInterface.Driver;
using Xunit;

namespace AlgoStmSTM32C0.Tests
{
    public class DriverInitTests
    {
        [Fact]
        public void InitBuildsTheFlashAndOptionByteRegionsAndValidates()
        {
            foreach (var driver in new AlgoSTM32C0[] { new AlgoSTM32C0(), new AlgoSTM32C0x1() })
            {
                driver.FpgaApi = new VhdlMB3_V03Api();
                driver.Init();

                var flash = driver.MemoryRegions[0];
                Assert.Equal((32L, 2048L, 0x08000000L), (flash.SliceCount, flash.SliceSizeBytes, flash.MemoryMapOffset));
                Assert.Equal(new[] { "Program", "Read", "Verify" }, flash.Operations.Select(o => o.Name));
                Assert.IsType<AlgoSTM32C0BlankCheck>(Assert.Single(flash.BlankCheckOperation));

                var options = driver.MemoryRegions[1];
                Assert.Same(driver.McuFlashRegister, options);
                Assert.Equal((128L, 0x1FFF7800L), (options.Size, options.MemoryMapOffset));

                var errors = new Collection<DriverValidationError>();
                Assert.True(driver.Validate(ref errors));
            }
        }
    }
}
