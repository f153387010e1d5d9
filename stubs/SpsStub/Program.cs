// 替身：SPS 电源模拟器的命令行入口（不是真实设备）。
using SpsController.Stubs;

int port = 5020;
double load = 10;
string? serial = null;
bool noProtection = false;
var addresses = new List<byte> { 1 };

for (int i = 0; i < args.Length; i++)
{
    switch (args[i])
    {
        case "--port": port = int.Parse(args[++i]); break;
        case "--addresses": addresses = args[++i].Split(',').Select(byte.Parse).ToList(); break;
        case "--load": load = double.Parse(args[++i], System.Globalization.CultureInfo.InvariantCulture); break;
        case "--serial": serial = args[++i]; break;
        case "--no-protection-regs": noProtection = true; break;
        default:
            Console.Error.WriteLine("用法: SpsStub [--port 5020] [--addresses 1,2] [--load 10] [--serial /tmp/ttySPS] [--no-protection-regs]");
            return 2;
    }
}

using var simulator = new SpsSimulator(addresses, load, noProtection);
if (serial != null)
{
    simulator.StartSerial(serial);
    Console.WriteLine($"SPS 电源替身在串口 {serial} 上应答, 从站地址 {string.Join(",", addresses)}");
}
else
{
    port = simulator.StartTcp(port);
    Console.WriteLine($"SPS 电源替身监听 127.0.0.1:{port}, 从站地址 {string.Join(",", addresses)}, 负载 {load} Ω");
}

var done = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; done.TrySetResult(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => done.TrySetResult();
await done.Task;
return 0;
