// Stand-in for the programmer's host software, which cannot be had here: runs a loaded driver's
// operation queue as the host does, feeding its regions their images and returning what it read.
using System;
using System.Collections.Generic;
using System.Linq;
using AlgoPhy;
using DataIO.Logger;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.DriverInterface.Driver.SpecialFeature;

namespace AlgoSwd
{
    public class ProgrammerHost
    {
        private static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        private readonly AlgoSwd _driver;
        private readonly VhdlMB3_V03Api _programmer;

        /// <summary>
        /// Takes a driver whose FpgaApi is the programmer and whose Init has run.
        /// </summary>
        public ProgrammerHost(AlgoSwd driver)
        {
            _driver = driver;
            _programmer = (VhdlMB3_V03Api)driver.FpgaApi;
        }

        /// <summary>
        /// Powers up, runs each step in order and powers down, also when a step throws. Images and
        /// what was read are by region index.
        /// </summary>
        public IDictionary<int, byte[]> Run(Queue<DriverOperation> queue, IDictionary<int, byte[]> images)
        {
            var read = new Dictionary<int, byte[]>();
            _driver.PowerUp.Run();
            try
            {
                foreach (var step in queue)
                {
                    Logger.Info("Host: {0} {1}", step.Type, step.Operation?.Name ?? string.Join(",", step.Regions));
                    switch (step.Type)
                    {
                        case DriverOperationType.BlankCheck:
                        case DriverOperationType.BlankCheckRegion:
                            BlankCheck(step.Regions);
                            break;
                        case DriverOperationType.WriteData:
                        case DriverOperationType.ProgramRegion:
                            foreach (var index in step.Regions)
                                Consume(index, "Program", images);
                            break;
                        case DriverOperationType.VerifyData:
                        case DriverOperationType.VerifyRegion:
                            foreach (var index in step.Regions)
                                Consume(index, "Verify", images);
                            break;
                        case DriverOperationType.ReadData:
                            foreach (var index in step.Regions)
                                read[index] = Read(_driver.MemoryRegions[index]);
                            break;
                        case DriverOperationType.RunRemainingOperations:
                            var process = (int)_driver.JobBceProcessEnum;
                            if (process == 1 || process == 3 || process == 4)
                                _driver.EraseOperation.Run();
                            if (process == 2 || process == 3 || process == 4)
                                BlankCheck(step.Regions);
                            break;
                        default: // PreRegion, RunOperation, Erase, EraseDevice
                            step.Operation.Run();
                            break;
                    }
                }
            }
            finally
            {
                _driver.PowerDown.Run();
            }
            return read;
        }

        private void BlankCheck(int[] regions)
        {
            foreach (var region in regions.Select(index => _driver.MemoryRegions[index]))
                foreach (var check in region.BlankCheckOperation)
                {
                    var data = new byte[region.Size];
                    for (long i = 0; i < data.Length; i++)
                        data[i] = check.RepeatData[i % check.RepeatData.Length];
                    Consume(region, check, data);
                }
        }

        private void Consume(int index, string name, IDictionary<int, byte[]> images)
        {
            var region = _driver.MemoryRegions[index];
            var operation = (IConsumeDataV3)region.Operations.Single(o => o.Name == name);
            Consume(region, operation, Image(region, images.TryGetValue(index, out var image) ? image : null));
        }

        private void Consume(MemoryRegionV4 region, IConsumeDataV3 operation, byte[] data)
        {
            var slice = new Slice(data);
            operation.BeginRange(region, 0);
            _programmer.StartWriteDmaTransfer(data, data.Length);
            operation.BeginWrite(slice);
            operation.EndWrite(slice);
            operation.EndRange(new int[0]);
        }

        private static byte[] Read(MemoryRegionV4 region)
        {
            var operation = (IProduceDataV3)region.Operations.Single(o => o.Name == "Read");
            var slice = new Slice(new byte[region.Size]);
            operation.BeginRange(region, 0);
            operation.Read(slice);
            operation.EndRange(new int[0]);
            return slice.Data;
        }

        /// <summary>
        /// The given image padded with the blank value; with none, one built from the region's
        /// ImageSpecialFeature values, each at its address less the region's offset.
        /// </summary>
        private static byte[] Image(MemoryRegionV4 region, byte[] image)
        {
            var data = Enumerable.Repeat(region.BlankValue, (int)region.Size).ToArray();
            if (image != null)
            {
                Array.Copy(image, data, image.Length);
                return data;
            }
            foreach (var property in region.GetType().GetProperties())
                if (property.GetValue(region) is ImageSpecialFeature feature)
                {
                    var buffer = feature.ImageData;
                    Array.Copy(buffer.Data, 0, data, buffer.Offset - region.MemoryMapOffset, buffer.Data.Length);
                }
            return data;
        }

        private class Slice : IMultiSlice
        {
            public Slice(byte[] data)
            {
                Data = data;
            }

            public byte[] Data { get; }
            public long Length => Data.Length;
            public long NumberOfSlices => 1;
            public long SliceOffset => 0;
        }
    }
}
