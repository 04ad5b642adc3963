/*
 * Tests AlgoSTM32C0Data and the SWD design object as Init wires them, against a chip placed by
 * Chip.InSocket. xUnit makes a new class instance for every test, so each test starts with a fresh
 * chip and driver. Connect runs the start-up order the other calls need: PowerUp, SetUpMicroBlaze,
 * ConnectSwd, then EnterDebugMode, each returning false on success. Tests then check the effects
 * by reading target words directly.
 */
using AlgoFoundation;
using AlgoPhy;
using AlgoSwd;
using AlgoSwdDesignStmSTM32C0;
using ViperExceptions;
using Xunit;

namespace AlgoStmSTM32C0.Tests
{
    /// <summary>
    /// The command library and AlgoSTM32C0Data against the programmer stand-in, built as Init builds them.
    /// </summary>
    public class ProgrammerTests
    {
        private readonly VhdlMB3_V03Api _api = Chip.InSocket();
        private readonly AlgoSTM32C0x1 _driver;

        public ProgrammerTests()
        {
            _driver = Chip.Loaded<AlgoSTM32C0x1>(_api);
        }

        /// <summary>
        /// The SWD object is reached through the driver's parameters, the one Init created.
        /// </summary>
        private AlgoSwdDesignSTM32C0 Swd => _driver.STM32C0Parameters.AlgoSwdDesignSTM32C;

        private void Connect()
        {
            _driver.PowerUp.Run();
            _driver.AlgoSTM32C0Data.SetUpMicroBlaze();
            Assert.False(_driver.AlgoSTM32C0Data.ConnectSwd());
            Assert.False(_driver.AlgoSTM32C0Data.EnterDebugMode());
        }

        [Fact]
        public void StartUpConnectsAndHaltsTheChip()
        {
            Connect();
            // After connecting, the word at 0xE000EDF0 must read exactly 0x20000, the state the
            // test treats as halted.
            Assert.Equal(0x20000u, _api.ReadTargetWord(0xE000EDF0));
        }

        [Fact]
        public void ConnectSwdFailsOnAnEmptySocket()
        {
            var driver = Chip.Loaded<AlgoSTM32C0x1>(new VhdlMB3_V03Api());
            driver.PowerUp.Run();
            driver.AlgoSTM32C0Data.SetUpMicroBlaze();
            // The socket is empty, so the connect reports failure by returning true.
            Assert.True(driver.AlgoSTM32C0Data.ConnectSwd());
        }

        [Fact]
        public void HandshakeWithoutByteCodeThrows()
        {
            // The handshake is called with nothing powered or connected and must throw
            // FUNCTION_EXECUTION_ERROR.
            var e = Assert.Throws<ViperException>(() => _driver.AlgoSTM32C0Data.HandshakeWithMbCodeAtStartup());
            Assert.Equal(ErrorCodes.FUNCTION_EXECUTION_ERROR, e.ErrorCode);
        }

        [Fact]
        public void ReadFlashRegistersReturnsTheOptionAreaInOrder()
        {
            // Each of the first 30 words gets a distinct value, so any reordering or shift would
            // show.
            for (uint k = 0; k < 30; k++)
                _api.WriteTargetWord(0x1FFF7800 + 4 * k, 0xA0000000 + k);
            Connect();

            var buffer = new byte[128];
            _driver.AlgoSTM32C0Data.ReadFlashRegisters("", ref buffer);

            for (int k = 0; k < 30; k++)
                Assert.Equal(0xA0000000 + (uint)k, _driver.AlgoSTM32C0Data.GetWordFromBuffer(buffer, 4 * k));

            // 64 bytes cannot hold the 128-byte area, so the read throws.
            var small = new byte[0x40];
            var e = Assert.Throws<ViperException>(() => _driver.AlgoSTM32C0Data.ReadFlashRegisters("", ref small));
            Assert.Equal(ErrorCodes.FUNCTION_EXECUTION_ERROR, e.ErrorCode);
        }

        [Fact]
        public void SwdEraseErasesTheNamedPagesOnlyOnceUnlocked()
        {
            // Each of pages 0 to 2 starts with its own page index.
            for (uint page = 0; page < 3; page++)
                _api.WriteTargetWord(0x08000000 + page * 2048, page);
            Connect();

            // Before UnlockPeLock the erase fails and page 0 keeps its 0.
            var locked = Swd.SWD_Erase(0x08000000, 2, 2048, 2048);
            Assert.True(locked.Fail);
            Assert.StartsWith("Erase Fail", locked.ResponseString);
            Assert.Equal(0u, _api.ReadTargetWord(0x08000000));

            _driver.AlgoSTM32C0Data.UnlockPeLock();
            // Once unlocked, pages 0 and 1 read all ones and page 2 keeps its 2.
            Assert.False(Swd.SWD_Erase(0x08000000, 2, 2048, 2048).Fail);
            Assert.Equal(0xFFFFFFFFu, _api.ReadTargetWord(0x08000000));
            Assert.Equal(0xFFFFFFFFu, _api.ReadTargetWord(0x08000800));
            Assert.Equal(2u, _api.ReadTargetWord(0x08001000));
        }

        [Fact]
        public void SwdVerifyBlockReportsAMismatch()
        {
            _api.WriteTargetWord(0x08000004, 0x12345678);
            // Word 0 is erased flash. Word 1 is 0x12345678, stored low byte first.
            var image = new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0x78, 0x56, 0x34, 0x12 };
            Connect();

            Chip.StartBlock(Swd, 0x08000000);
            Assert.False(Swd.SWD_VerifyBlock(SwdCommand.SWD_AP_DRW_RD, image, 0, 8).Fail);

            // Byte 5 is the second byte of word 1, so the expected word becomes 0x12340078.
            image[5] = 0x00;
            // The first verify advanced the AP address, so the block is primed again.
            Chip.StartBlock(Swd, 0x08000000);
            var result = Swd.SWD_VerifyBlock(SwdCommand.SWD_AP_DRW_RD, image, 0, 8);
            Assert.True(result.Fail);
            Assert.Equal("Verify Fail - Expected:0x12340078, Actual:0x12345678, Address:0x08000004", result.ResponseString);
        }

        [Fact]
        public void SwdDelayReturnsSuccess()
        {
            Connect();
            // SWD_Delay returns 0 on success.
            Assert.Equal(0u, Swd.SWD_Delay(10, 100));
        }
    }
}
