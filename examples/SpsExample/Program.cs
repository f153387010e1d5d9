// 示例：调用方如何使用 SpsController.Core —— 建立通道、添加设备、轮询、刷新，并可执行序列文件。
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using SpsController.Core.Communication;
using SpsController.Core.Devices;
using SpsController.Core.Sequence;

string host = "127.0.0.1";
int port = 5020;
string? serial = null;
byte[] addresses = [1];
double seconds = 3;
string? sequenceFile = null;

// Each option takes its value with args[++i]. An option given last without a value throws
// IndexOutOfRangeException, and a number that cannot be parsed throws FormatException. Any unknown
// argument prints the usage line and exits with code 2.
for (int i = 0; i < args.Length; i++)
{
    switch (args[i])
    {
        case "--host": host = args[++i]; break;
        case "--port": port = int.Parse(args[++i]); break;
        case "--serial": serial = args[++i]; break;
        // "--addresses 1,2" gives [1, 2], which later become devices sps1 and sps2. An empty item
        // makes byte.Parse throw, so the array always holds at least one address.
        case "--addresses": addresses = args[++i].Split(',').Select(byte.Parse).ToArray(); break;
        // InvariantCulture makes "2.5" mean two and a half seconds whatever the machine's locale
        // is.
        case "--seconds": seconds = double.Parse(args[++i], CultureInfo.InvariantCulture); break;
        case "--sequence": sequenceFile = args[++i]; break;
        default:
            Console.Error.WriteLine("用法: SpsExample [--host 127.0.0.1 --port 5020 | --serial /tmp/ttySPS] [--addresses 1,2] [--seconds 3] [--sequence 文件.json]");
            return 2;
    }
}

using var loggerFactory = LoggerFactory.Create(builder => builder.AddSimpleConsole(o => o.SingleLine = true));
var logger = loggerFactory.CreateLogger("SpsController");

// When --serial is given it wins, and --host and --port are ignored.
ChannelConfig config = serial != null
    ? new SerialChannelConfig { Name = "bus", PortName = serial }
    : new TcpChannelConfig { Name = "bus", Host = host, Port = port };

using var manager = new DeviceManager(logger);
manager.DeviceDataUpdated += (_, e) => Console.WriteLine(
    $"数据 {e.DeviceId}: V={e.Data.VoltageOutput:F2}V I={e.Data.CurrentOutput:F2}A P={e.Data.PowerOutput:F2}W 输出={(e.Data.IsOutputOn ? "开" : "关")} {e.Data.RegulationMode}");
manager.DeviceStatusChanged += (_, e) => Console.WriteLine($"状态 {e.DeviceId}: {e.OldStatus} → {e.NewStatus}");
manager.DeviceAlarm += (_, e) => Console.WriteLine($"告警 {e.DeviceId}: OVP={e.OvpTriggered} OCP={e.OcpTriggered} OTP={e.OtpTriggered}");
manager.ChannelDisconnected += (_, e) => Console.WriteLine($"通道中断 {e.ChannelName}: {e.Message}");
manager.ChannelReconnected += (_, e) => Console.WriteLine($"通道恢复 {e.ChannelName}: {e.Message}");

await manager.AddChannelAsync("bus", ChannelFactory.Create(config, logger));
foreach (var address in addresses)
{
    manager.AddDevice(new DeviceInfo { Id = $"sps{address}", DisplayName = $"SPS {address}", ChannelName = "bus", SlaveAddress = address });
}

manager.StartPolling();
await Task.Delay(TimeSpan.FromSeconds(seconds));
// After the polling period, one extra read of the first address's device is forced before polling
// stops.
await manager.RefreshDeviceNowAsync($"sps{addresses[0]}");
await manager.StopPollingAsync();

if (sequenceFile == null) return 0;

// JsonStringEnumConverter lets the file give enum values such as the step action by name. The !
// assumes the file is not the JSON literal null.
var options = new JsonSerializerOptions { Converters = { new JsonStringEnumConverter() } };
var sequence = JsonSerializer.Deserialize<TestSequence>(File.ReadAllText(sequenceFile), options)!;
Console.WriteLine($"序列 {sequence.Name} (循环 {sequence.LoopCount} 次):");
foreach (var step in sequence.Steps)
{
    Console.WriteLine($"  {step.StepNumber}. {step.GetDescription()}");
}

// Validating here prints every error and exits with 1 before the executor touches the device.
// RunAsync validates again, but it would throw instead of listing the errors.
var errors = sequence.Validate();
if (errors.Count > 0)
{
    errors.ForEach(error => Console.WriteLine($"序列无效: {error}"));
    return 1;
}

// The sequence drives only the device at the first address given.
var executor = new SequenceExecutor(manager.GetDevice($"sps{addresses[0]}")!.Driver, logger);
try
{
    // RunAsync rethrows step failures. They are printed below, and State then decides the exit
    // code.
    await executor.RunAsync(sequence);
}
catch (Exception ex)
{
    Console.WriteLine($"序列执行失败: {ex.Message}");
}

Console.WriteLine($"最终状态: {executor.State}");
foreach (var record in executor.Records)
{
    Console.WriteLine($"记录 步骤 {record.StepNumber} {record.Note}: V={record.Data.VoltageOutput:F2}V I={record.Data.CurrentOutput:F2}A P={record.Data.PowerOutput:F2}W");
}
// A completed run gives exit code 0; a faulted or stopped run gives 1.
return executor.State == ExecutionState.Completed ? 0 : 1;
