/*
 * Exercises the SWD command library's compare, block-read and verify calls, checking both their
 * return values and their failure strings. Each test gets a live connection from Started, which
 * loads a driver and runs power-up, MicroBlaze set-up and SWD connect in that order, then returns
 * the driver's SWD design object. Block tests call Chip.StartBlock first, so the AP already has an
 * auto-incrementing address and a primed posted read when words are pulled. Throughout, a return
 * of true, or a result with Fail set, means failure.
 */
using AlgoPhy;
using AlgoSwd;
using AlgoSwdDesignStmSTM32C0;
using Xunit;

namespace AlgoStmSTM32C0.Tests
{
    /// <summary>
    /// The command library's compare, block and verify calls, on their result and error paths.
    /// </summary>
    public class CommandLibraryTests
    {
        private const uint Nvic = 0xE000E000;
        /// <summary>
        /// Every block call here reads through DRW, relying on the posted-read and auto-increment
        /// set-up from Chip.StartBlock.
        /// </summary>
        private const uint Drw = SwdCommand.SWD_AP_DRW_RD;

        /// <summary>
        /// ConnectSwd's result is not checked, so an empty programmer also yields a usable object
        /// whose transfers all fail.
        /// </summary>
        private static AlgoSwdDesignSTM32C0 Started(VhdlMB3_V03Api api)
        {
            var driver = Chip.Loaded<AlgoSTM32C0x1>(api);
            driver.PowerUp.Run();
            driver.AlgoSTM32C0Data.SetUpMicroBlaze();
            driver.AlgoSTM32C0Data.ConnectSwd();
            return driver.STM32C0Parameters.AlgoSwdDesignSTM32C;
        }

        [Fact]
        public void CompareCoreComparesTheCoreRegister()
        {
            var swd = Started(Chip.InSocket());
            swd.SWD_WriteCore(Nvic, SwdRegisterBits.CORTEXMX_WR_XPSR, 0);
            // XPSR holds 0 and the masked compare against 0 matches, so false here means a match.
            Assert.False(swd.SWD_CompareCore(Nvic, SwdRegisterBits.CORTEXMX_WR_XPSR, 0, SwdRegisterBits.XPSR_THUMB_BIT));
            swd.SWD_WriteCore(Nvic, SwdRegisterBits.CORTEXMX_WR_XPSR, SwdRegisterBits.XPSR_THUMB_BIT);
            // With the Thumb bit set, the masked value no longer equals 0, so the call reports a
            // mismatch.
            Assert.True(swd.SWD_CompareCore(Nvic, SwdRegisterBits.CORTEXMX_WR_XPSR, 0, SwdRegisterBits.XPSR_THUMB_BIT));
        }

        [Fact]
        public void FailedTransfersAreFailuresWhateverTheDataReads()
        {
            // No chip is inserted, so every transfer fails. Even an all-ones expected value under
            // an all-ones mask must still report failure.
            var swd = Started(new VhdlMB3_V03Api());
            Assert.True(swd.SWD_Compare32(SwdCommand.SWD_DP_CTRLSTAT_RD, 0xFFFFFFFF, 0xFFFFFFFF));
            Assert.True(swd.SWD_CompareCore(Nvic, SwdRegisterBits.CORTEXMX_WR_XPSR, 0xFFFFFFFF, 0xFFFFFFFF));
            Assert.True(swd.SWD_ReadBlock(Drw, new byte[8], 0, 8));

            var verify = swd.SWD_VerifyBlock(Drw, new byte[8], 0, 8);
            Assert.True(verify.Fail);
            Assert.StartsWith("Verify TimeOut Fail", verify.ResponseString);
            var masked = swd.SWD_VerifyBlockMask(Drw, new byte[8], new uint[2], 0, 8);
            Assert.True(masked.Fail);
            Assert.StartsWith("Verify TimeOut Fail", masked.ResponseString);
        }

        [Fact]
        public void ReadBlockReportsSuccessWhateverTheLastWord()
        {
            var api = Chip.InSocket();
            api.WriteTargetWord(0x08000000, 0x04030201);
            var swd = Started(api);
            var buffer = new byte[8];

            Chip.StartBlock(swd, 0x08000000);
            // The second word is erased flash and reads 0xFFFFFFFF. The first word 0x04030201
            // lands as bytes 1, 2, 3, 4.
            Assert.False(swd.SWD_ReadBlock(Drw, buffer, 0, 8));
            Assert.Equal(new byte[] { 1, 2, 3, 4, 0xFF, 0xFF, 0xFF, 0xFF }, buffer);
        }

        [Fact]
        public void VerifyBlockMaskComparesOnlyTheMaskedBits()
        {
            var api = Chip.InSocket();
            api.WriteTargetWord(0x08000000, 0x11223344);
            api.WriteTargetWord(0x08000004, 0x55667788);
            var swd = Started(api);
            // Each mask applies to one word: only the low half of word 0 and the high half of word
            // 1 are compared.
            var masks = new uint[] { 0x0000FFFF, 0xFFFF0000 };

            // Reads as 0x11003344 and 0x55660000. Masked, these give 0x3344 and 0x55660000, which
            // equal the flash words masked, so the unmasked bytes don't matter.
            var outside = new byte[] { 0x44, 0x33, 0x00, 0x11, 0x00, 0x00, 0x66, 0x55 };
            Chip.StartBlock(swd, 0x08000000);
            Assert.False(swd.SWD_VerifyBlockMask(Drw, outside, masks, 0, 8).Fail);

            // Word 1 reads as 0x00667788. Masked it is 0x00660000 against 0x55660000, so the
            // failure names address 0x08000004 and echoes the mask.
            var inside = new byte[] { 0x44, 0x33, 0x22, 0x11, 0x88, 0x77, 0x66, 0x00 };
            // The previous verify moved the auto-incremented address, so the block has to be
            // primed again.
            Chip.StartBlock(swd, 0x08000000);
            var result = swd.SWD_VerifyBlockMask(Drw, inside, masks, 0, 8);
            Assert.True(result.Fail);
            Assert.Equal("Verify Fail - Expected:0x00667788, Actual:0x55667788, Address:0x08000004, Mask:0xFFFF0000", result.ResponseString);
        }
    }
}
