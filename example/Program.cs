// Programs an STM32C051 in the stand-in programmer's socket with a flash image and the default
// option bytes, as the host software does, and reads the flash back into a file.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using AlgoPhy;
using AlgoStmSTM32C0;
using AlgoSwd;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

if (args.Length != 2)
{
    Console.WriteLine("usage: dotnet run --project example -- <flash image> <read-back file>");
    return 2;
}

var image = File.ReadAllBytes(args[0]);
var programmer = new VhdlMB3_V03Api();
programmer.InsertChip(0x0BC11477);                 // SWD DP ID of a Cortex-M0+
programmer.WriteTargetWord(0x40015800, 0x1000044C); // DBGMCU_IDCODE: REV_ID 0x1000, DEV_ID 0x44C
programmer.WriteTargetWord(0x1FFF75A0, 64);         // flash size in KB
programmer.WriteTargetWord(0x1FFF7550, 0x00390021);  // unique ID
programmer.WriteTargetWord(0x1FFF7554, 0x31305116);
programmer.WriteTargetWord(0x1FFF7558, 0x20363544);

var driver = new AlgoSTM32C0x1 { FpgaApi = programmer };
driver.Init();
var errors = new Collection<DriverValidationError>();
Console.WriteLine($"Loaded {driver.Name} for {driver.DeviceMenuName}; Validate: {driver.Validate(ref errors)}");

var host = new ProgrammerHost(driver);
try
{
    Console.WriteLine("Step 1: erase, blank check, program and verify the flash and the option bytes");
    host.Run(driver.ConstructOperationQueue(ExecutionFlowType.ExecutionOnly, new[] { 0, 1 }),
        new Dictionary<int, byte[]> { [0] = image });
    Console.WriteLine($"Device info: {driver.CollectDeviceInfo()}");

    Console.WriteLine("Step 2: read the flash back");
    var readQueue = new Queue<DriverOperation>();
    readQueue.Enqueue(new DriverOperation(DriverOperationType.RunOperation, driver.PreRegionOperations[0], null));
    readQueue.Enqueue(new DriverOperation(DriverOperationType.ReadData, null, new[] { 0 }));
    File.WriteAllBytes(args[1], host.Run(readQueue, new Dictionary<int, byte[]>())[0]);

    Console.WriteLine($"Result: {image.Length} bytes programmed and verified; flash read back into {args[1]}");
    return 0;
}
catch (ViperException e)
{
    Console.WriteLine($"Failed: {e.ErrorCode}: {e.Message}");
    return 1;
}
