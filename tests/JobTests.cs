using Xunit;

namespace AlgoStmSTM32C0.Tests
{
    public class JobTests
    {
        private static void Erase(AlgoSTM32C0 driver)
        {
            driver.PowerUp.Run();
            driver.PreRegionOperations[0].Run();
            driver.EraseOperation.Run();
        }

        [Fact]
        public void EraseResetsTheOptionBytesToTheirBlankValues()
        {
            var api = Chip.InSocket();
            api.WriteTargetWord(0x4002202C, 0x00000000); // WRP1AR protects page 0
            Erase(Chip.Loaded<AlgoSTM32C0x1>(api));
            Assert.Equal(0x1FFu, api.ReadTargetWord(0x40022024));
            Assert.Equal(0x1FFu, api.ReadTargetWord(0x1FFF7808));
        }

        [Fact]
        public void EraseOfTheC0xxDriverErasesTheFlashPages()
        {
            var api = Chip.InSocket();
            api.WriteTargetWord(0x0800F800, 0);
            Erase(Chip.Loaded<AlgoSTM32C0>(api));
            Assert.Equal(0xFFFFFFFFu, api.ReadTargetWord(0x0800F800));
        }
    }
}
