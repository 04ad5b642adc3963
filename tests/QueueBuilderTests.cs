/*
 * Checks that two chip drivers turn each execution flow type and job setting into the expected
 * ordered queue of driver operations. Each queue is flattened to readable step strings and
 * compared with a list rebuilt from the same settings. The first test sweeps the blank-check/erase
 * and job settings; the second checks the error codes raised when a flow gets no regions.
 */
using System.Collections.Generic;
using System.Linq;
using AlgoFoundation;
using DataIO.Viper.DriverBase.Driver;
using ViperExceptions;
using Xunit;

namespace AlgoStmSTM32C0.Tests
{
    public class QueueBuilderTests
    {
        /// <summary>
        /// Renders each operation as "Type Name"; an operation with no named Operation shows its
        /// regions joined by commas, so regions 0 and 1 give "ReadData 0,1".
        /// </summary>
        private static string[] Steps(Queue<DriverOperation> queue)
        {
            return queue.Select(o => $"{o.Type} {o.Operation?.Name ?? string.Join(",", o.Regions)}").ToArray();
        }

        [Fact]
        public void BothDriversBuildEveryFlowForEveryJobSetting()
        {
            var c0xx = Chip.Loaded<AlgoSTM32C0>(Chip.InSocket());
            var x1 = Chip.Loaded<AlgoSTM32C0x1>(Chip.InSocket());
            var regions = new[] { 0, 1 };
            for (int bce = 1; bce <= 4; bce++)
                for (int job = 0; job <= 1; job++)
                {
                    // Both drivers get the same settings so that one expected pattern describes
                    // both queues.
                    c0xx.JobBceProcessEnum = x1.JobBceProcessEnum = (JobBceProcessEraseBlankCheck)bce;
                    c0xx.JobProcessEnum = x1.JobProcessEnum = (JobProcessEraseBlankCheck)job;
                    // Per the expected lists, 1 means erase only, 2 blank check only, and 3 or 4
                    // both; for example, bce = 2 gives erase false and blankCheck true.
                    bool erase = bce != 2, blankCheck = bce != 1;

                    var standard = new List<string> { "PreRegion ID Check" };
                    var executionOnly = new List<string> { "RunOperation ID Check" };
                    if (erase)
                    {
                        standard.Add("Erase Chip Erase");
                        executionOnly.Add("EraseDevice Chip Erase");
                    }
                    if (blankCheck)
                    {
                        standard.Add("BlankCheck 0");
                        executionOnly.Add("BlankCheckRegion 0");
                    }
                    // Only job 0 adds the power cycle with an ID recheck and writes each region;
                    // every region is verified under both job values.
                    if (job == 0)
                        executionOnly.AddRange(new[] { "RunOperation Power Down", "RunOperation Power Up", "RunOperation ID Check" });
                    foreach (var region in regions)
                    {
                        if (job == 0)
                        {
                            standard.Add($"WriteData {region}");
                            executionOnly.Add($"ProgramRegion {region}");
                        }
                        standard.Add($"VerifyData {region}");
                        executionOnly.Add($"VerifyRegion {region}");
                    }

                    Assert.Equal(standard, Steps(c0xx.ConstructOperationQueue(ExecutionFlowType.Standard, regions)));
                    Assert.Equal(executionOnly, Steps(x1.ConstructOperationQueue(ExecutionFlowType.ExecutionOnly, regions)));
                }

            // These flows are checked after the loop, so the drivers still hold the last settings,
            // bce 4 and job 1.
            Assert.Equal(new[] { "PreRegion ID Check", "ReadData 0,1" }, Steps(c0xx.ConstructOperationQueue(ExecutionFlowType.Singular, regions)));
            Assert.Equal(new[] { "RunOperation ID Check", "RunRemainingOperations 0,1" }, Steps(x1.ConstructOperationQueue(ExecutionFlowType.BlankCheckEraseOnly, regions)));
            Assert.Empty(x1.ConstructOperationQueue(ExecutionFlowType.Singular, regions));
        }

        [Fact]
        public void FlowsThatNeedARegionRefuseNone()
        {
            var c0xx = Chip.Loaded<AlgoSTM32C0>(Chip.InSocket());
            var x1 = Chip.Loaded<AlgoSTM32C0x1>(Chip.InSocket());

            // The two drivers reject a missing region list with different error codes, one for an
            // empty array and one for null.
            Assert.Equal(ErrorCodes.ErrorConstructingOperationList,
                Assert.Throws<ViperException>(() => c0xx.ConstructOperationQueue(ExecutionFlowType.Singular, new int[0])).ErrorCode);
            Assert.Equal(ErrorCodes.InvalidOperation,
                Assert.Throws<ViperException>(() => x1.ConstructOperationQueue(ExecutionFlowType.BlankCheckEraseOnly, null)).ErrorCode);
        }
    }
}
