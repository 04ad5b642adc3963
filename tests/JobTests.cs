/*
 * Runs each driver job end to end. ConstructOperationQueue builds a queue for an execution flow
 * and a list of regions. ProgrammerHost runs that queue against VhdlMB3_V03Api with an image per
 * region and returns the data read back for each region. PageByPage instead calls one operation's
 * IConsumeDataV3 steps directly, one 2048-byte page per slice, to show the same results when a
 * host slices finely. Failures arrive as ViperException, so tests compare ErrorCode and, for
 * verify, the exact message. The job settings JobBceProcessEnum and JobProcessEnum are changed on
 * the driver between runs to pick the erase, blank-check and verify steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlgoFoundation;
using AlgoPhy;
using AlgoSwd;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;
using Xunit;

namespace AlgoStmSTM32C0.Tests
{
    /// <summary>
    /// Each job of the drivers, run as the host runs it: queues from ConstructOperationQueue,
    /// executed by the host stand-in against the programmer stand-in.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// These are the register addresses where the loaded option words appear, in the same order
        /// as Chip.OptionOffsets and Chip.BlankOptions. Index 3 is the word that tests write as
        /// WRP1AR.
        /// </summary>
        private static readonly uint[] OptionRegisters = { 0x40022020, 0x40022024, 0x40022028, 0x4002202C, 0x40022030, 0x40022034, 0x40022038, 0x40022080 };

        /// <summary>
        /// An image is stored only when one is given. Read jobs pass none and collect their bytes
        /// from the returned dictionary by region index.
        /// </summary>
        private static IDictionary<int, byte[]> Run(AlgoSTM32C0 driver, Queue<DriverOperation> queue, int region = 0, byte[] image = null)
        {
            var images = new Dictionary<int, byte[]>();
            if (image != null)
                images[region] = image;
            return new ProgrammerHost(driver).Run(queue, images);
        }

        /// <summary>
        /// The host's read of one region: the ID check, then ReadData.
        /// </summary>
        private static byte[] Read(AlgoSTM32C0 driver, int region)
        {
            // This is the smallest read queue: the ID-check operation, then ReadData for the one
            // region.
            var queue = new Queue<DriverOperation>();
            queue.Enqueue(new DriverOperation(DriverOperationType.RunOperation, driver.PreRegionOperations[0], null));
            queue.Enqueue(new DriverOperation(DriverOperationType.ReadData, null, new[] { region }));
            return Run(driver, queue)[region];
        }

        private static byte[] Padded(byte[] image, int size)
        {
            // The fill byte is 0xFF, the erased value. Enumerable.Repeat throws if size is smaller
            // than the image.
            return image.Concat(Enumerable.Repeat((byte)0xFF, size - image.Length)).ToArray();
        }

        private static byte[] OptionImage(uint wrp1ar = 0x7F)
        {
            // Bytes outside the eight option words stay 0xFF. BitConverter writes each word in the
            // machine's byte order.
            var image = Enumerable.Repeat((byte)0xFF, 128).ToArray();
            for (int i = 0; i < Chip.OptionOffsets.Length; i++)
                BitConverter.GetBytes(i == 3 ? wrp1ar : Chip.BlankOptions[i]).CopyTo(image, Chip.OptionOffsets[i]);
            return image;
        }

        /// <summary>
        /// Runs a flash operation as a host that slices finer would: after the ID check, one range
        /// over the data, one page a slice.
        /// </summary>
        private static void PageByPage(AlgoSTM32C0 driver, string name, byte[] data)
        {
            var region = driver.MemoryRegions[0];
            // Single throws unless exactly one operation has this name, whether it is a region
            // operation or the blank check.
            var operation = region.Operations.Concat(region.BlankCheckOperation).OfType<IConsumeDataV3>().Single(o => o.Name == name);
            // The calls run in a fixed order: power-up, ID check, BeginRange, then DMA plus
            // BeginWrite and EndWrite for each page, then EndRange and power-down.
            driver.PowerUp.Run();
            driver.PreRegionOperations[0].Run();
            operation.BeginRange(region, 0);
            for (long page = 0; page * region.SliceSizeBytes < data.Length; page++)
            {
                // SliceOffset is the page index, not a byte offset. For 0x808 bytes the loop makes
                // page 0 with 2048 bytes and page 1 with 8.
                var slice = new Page(data.Skip((int)(page * region.SliceSizeBytes)).Take((int)region.SliceSizeBytes).ToArray(), page);
                ((VhdlMB3_V03Api)driver.FpgaApi).StartWriteDmaTransfer(slice.Data, slice.Data.Length);
                operation.BeginWrite(slice);
                operation.EndWrite(slice);
            }
            operation.EndRange(new int[0]);
            driver.PowerDown.Run();
        }

        private class Page : IMultiSlice
        {
            public Page(byte[] data, long offset)
            {
                Data = data;
                SliceOffset = offset;
            }

            public byte[] Data { get; }
            public long Length => Data.Length;
            public long NumberOfSlices => 1;
            public long SliceOffset { get; }
        }

        private static ErrorCodes Fails(Action job)
        {
            return Assert.Throws<ViperException>(job).ErrorCode;
        }

        [Fact]
        public void ProgramWritesTheFlashImageAndTheDefaultOptionBytes()
        {
            var api = Chip.InSocket();
            // After programming, every option word must still read back blank.
            api.WriteTargetWord(0x40022028, 0x80000010); // PCROP1AER not at its default
            var driver = Chip.Loaded<AlgoSTM32C0x1>(api);
            var image = Enumerable.Range(0, 3000).Select(i => (byte)(i * 7)).ToArray();

            // Regions 0 and 1 are both queued but only region 0 gets an image, so the option bytes
            // take the driver's defaults.
            Run(driver, driver.ConstructOperationQueue(ExecutionFlowType.ExecutionOnly, new[] { 0, 1 }), 0, image);

            Assert.Equal(Padded(image, 65536), Read(driver, 0));
            for (int i = 0; i < Chip.OptionOffsets.Length; i++)
                Assert.Equal(Chip.BlankOptions[i], api.ReadTargetWord(0x1FFF7800 + Chip.OptionOffsets[i]));
            // The three unique-ID words, set low byte first at 0x44332211, 0x88776655 and
            // 0xCCBBAA99, come out as bytes 11 through CC in order.
            Assert.Equal("{\"Key\":1,\"Value\":{\"Value\":\"11 22 33 44 55 66 77 88 99 AA BB CC\"}}", driver.CollectDeviceInfo());

            var paged = Chip.Loaded<AlgoSTM32C0x1>(Chip.InSocket());
            // 4096 bytes fill exactly two pages, with one value for each 16-byte run.
            var pages = Enumerable.Range(0, 4096).Select(i => (byte)(i / 16)).ToArray();
            PageByPage(paged, "Program", pages);
            Assert.Equal(Padded(pages, 65536), Read(paged, 0));
        }

        [Fact]
        public void VerifyWithAnotherImageNamesTheFirstDifference()
        {
            var api = Chip.InSocket();
            api.WriteTargetWord(0x08000400, 0x04030201);
            var driver = Chip.Loaded<AlgoSTM32C0x1>(api);
            driver.JobBceProcessEnum = 0; // neither erase nor blank check
            driver.JobProcessEnum = JobProcessEraseBlankCheck.WriteData;
            // 0x400 bytes of 0xFF, then 01 02 03 05, so the image differs from flash only in the
            // top byte of the word at 0x400.
            var image = Padded(new byte[0], 0x400).Concat(new byte[] { 1, 2, 3, 5 }).ToArray();

            // Neither erase nor blank check runs, so the flash still holds 0x04030201 when it is
            // compared with the image.
            var e = Assert.Throws<ViperException>(() => Run(driver, driver.ConstructOperationQueue(ExecutionFlowType.ExecutionOnly, new[] { 0 }), 0, image));
            Assert.Equal(ErrorCodes.SWDECUVERIFYFAIL, e.ErrorCode);
            Assert.Equal("DMA Operation Fail - Expected:0x05030201, Actual:0x04030201, Address:0x08000400, Mask:0xFFFFFFFF", e.Message);

            // Page 0 now matches at 0x400. The first difference is 0x804, in page 1, and the
            // message shows the absolute address, so the page offset must be counted.
            api.WriteTargetWord(0x08000804, 0x04030201);
            var paged = Padded(new byte[0], 0x808);
            BitConverter.GetBytes(0x04030201).CopyTo(paged, 0x400);
            BitConverter.GetBytes(0x05030201).CopyTo(paged, 0x804);
            e = Assert.Throws<ViperException>(() => PageByPage(driver, "Verify", paged));
            Assert.Equal("DMA Operation Fail - Expected:0x05030201, Actual:0x04030201, Address:0x08000804, Mask:0xFFFFFFFF", e.Message);
        }

        [Fact]
        public void EraseBlanksTheFlashAndOptionBytesAndTheBlankCheckFindsProgrammedFlash()
        {
            var api = Chip.InSocket();
            api.WriteTargetWord(0x08000000, 0);
            // Page 0 is write-protected and PCROP1ASR is cleared, yet the erase must still blank
            // both flash and options.
            api.WriteTargetWord(0x4002202C, 0); // WRP1AR protects page 0
            api.WriteTargetWord(0x40022024, 0); // PCROP1ASR
            var driver = Chip.Loaded<AlgoSTM32C0x1>(api);
            var queue = driver.ConstructOperationQueue(ExecutionFlowType.BlankCheckEraseOnly, new[] { 0 });

            Run(driver, queue);

            Assert.Equal(0xFFFFFFFFu, api.ReadTargetWord(0x08000000));
            // The erase leaves PCROP_RDP (bit 31) set in FLASH_PCROP1AER; its end offset is blank.
            Assert.Equal(new uint[] { 0x3FEFFEAA, 0x1FF, 0x80000000, 0x7F, 0x7F, 0x1FF, 0, 0 }, OptionRegisters.Select(api.ReadTargetWord));

            // 0x0800F000 lies in page 30. With blank check only, the same queue now fails, and so
            // does a full 64 KB page-by-page blank check.
            api.WriteTargetWord(0x0800F000, 0);
            driver.JobBceProcessEnum = JobBceProcessEraseBlankCheck.onlyCheckBlankess;
            Assert.Equal(ErrorCodes.ErrorExecutingBlankCheck, Fails(() => Run(driver, queue)));
            Assert.Equal(ErrorCodes.ErrorExecutingBlankCheck, Fails(() => PageByPage(driver, "BlankCheck", Padded(new byte[0], 65536))));
        }

        [Fact]
        public void IdCheckAcceptsOnlyTheExpectedChip()
        {
            // Returns null when the queue runs cleanly, otherwise the error code. REV_ID is
            // checked only when revId is given.
            ErrorCodes? Check(VhdlMB3_V03Api api, ushort? revId = null)
            {
                var driver = Chip.Loaded<AlgoSTM32C0x1>(api);
                driver.JobBceProcessEnum = 0;
                var check = (AlgoSTM32C0IdCheck)driver.PreRegionOperations[0];
                check.CheckRevId = revId.HasValue;
                check.McuRefId = revId ?? 0;
                try
                {
                    // No regions are queued, so only the ID check and the steps around it run.
                    Run(driver, driver.ConstructOperationQueue(ExecutionFlowType.ExecutionOnly, new int[0]));
                    return null;
                }
                catch (ViperException e)
                {
                    return e.ErrorCode;
                }
            }

            // 0x1000 matches the upper half of the default ID 0x1000044C.
            Assert.Null(Check(Chip.InSocket(), 0x1000));
            Assert.Equal(ErrorCodes.WrongDevice, Check(Chip.InSocket(0x10000453)));
            Assert.Equal(ErrorCodes.WrongDevice, Check(Chip.InSocket(), 0x2000));
            Assert.Equal(ErrorCodes.WrongDevice, Check(Chip.InSocket(flashKb: 32)));
            // An empty socket fails at SWD, before any ID comparison.
            Assert.Equal(ErrorCodes.SWD_error, Check(new VhdlMB3_V03Api()));
        }

        [Fact]
        public void OptionBytesAreProgrammedReadAndVerified()
        {
            var api = Chip.InSocket();
            var driver = Chip.Loaded<AlgoSTM32C0x1>(api);
            driver.JobBceProcessEnum = 0;
            // WRP1AR is set to 0x00010000 instead of 0x7F, so the read-back must keep this word.
            var options = OptionImage(wrp1ar: 0x00010000);

            Run(driver, driver.ConstructOperationQueue(ExecutionFlowType.ExecutionOnly, new[] { 1 }), 1, options);
            Assert.Equal(options, Read(driver, 1));

            // The register now reads 0x7F instead of the imaged 0x00010000, so the verify step
            // finds a difference.
            api.WriteTargetWord(0x4002202C, 0x7F);
            driver.JobProcessEnum = JobProcessEraseBlankCheck.WriteData;
            Assert.Equal(ErrorCodes.VERIFY_FAILED, Fails(() => Run(driver, driver.ConstructOperationQueue(ExecutionFlowType.ExecutionOnly, new[] { 1 }), 1, options)));
        }

        [Fact]
        public void C0xxDriverProgramsInTheStandardFlowAndReadsInTheSingularFlow()
        {
            var api = Chip.InSocket();
            // The last page holds a programmed word, so the standard flow must erase it for the
            // read-back to show 0xFF there.
            api.WriteTargetWord(0x0800F800, 0);
            var driver = Chip.Loaded<AlgoSTM32C0>(api);
            var image = Enumerable.Range(0, 5000).Select(i => (byte)(i * 3)).ToArray();

            Run(driver, driver.ConstructOperationQueue(ExecutionFlowType.Standard, new[] { 0, 1 }), 0, image);
            // No images are given. The singular flow reads both regions and returns them by index.
            var read = Run(driver, driver.ConstructOperationQueue(ExecutionFlowType.Singular, new[] { 0, 1 }));

            Assert.Equal(Padded(image, 65536), read[0]);
            // Region 1 got no image in the program run, so it reads back as the blank defaults.
            Assert.Equal(OptionImage(), read[1]);
        }

        [Fact]
        public void PowerUpSwitchesTheSuppliesAndSwdOnAndPowerDownOff()
        {
            var api = new VhdlMB3_V03Api();
            var driver = Chip.Loaded<AlgoSTM32C0x1>(api);

            driver.PowerUp.Run();
            // The supplies must read 1.8 V, SWD must be enabled and pin EX5 must read low.
            Assert.Equal((1.8f, 1.8f, true, (byte)0), (api.Vcc, api.Vio, api.SwdEnabled, api.ReadPin("EX5")[0]));
            driver.PowerDown.Run();
            Assert.Equal((0f, 0f, false), (api.Vcc, api.Vio, api.SwdEnabled));
        }

        [Fact]
        public void EmptySocketTests()
        {
            // True means the socket was found empty. With a chip inserted the test returns false.
            Assert.True(Chip.Loaded<AlgoSTM32C0x1>(new VhdlMB3_V03Api()).DoEmptySocketTest());
            Assert.False(Chip.Loaded<AlgoSTM32C0x1>(Chip.InSocket()).DoEmptySocketTest());

            var c0xx = Chip.Loaded<AlgoSTM32C0>(new VhdlMB3_V03Api());
            // The C0xx driver returns false for both tests, even when nothing is inserted.
            Assert.False(c0xx.DoContinuityTest());
            Assert.False(c0xx.DoEmptySocketTest());
        }
    }
}
