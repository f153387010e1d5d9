// 替身：SPS 可程控电源的 Modbus RTU 模拟器，仅供测试与示例使用，不是真实设备，也没有自己的保护逻辑。
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;

namespace SpsController.Stubs;

/// <summary>
/// SPS 电源替身：每个从站地址保存保持寄存器 0~89，经 TCP (127.0.0.1) 或串口路径应答 0x03 / 0x06 / 0x10
/// </summary>
public class SpsSimulator : IDisposable
{
    private const int RegisterCount = 90;
    private readonly Dictionary<byte, ushort[]> _registers;
    private readonly double _loadOhms;
    private readonly CancellationTokenSource _cts = new();
    private readonly List<IDisposable> _resources = new();

    /// <param name="addresses">同一总线上的从站地址</param>
    /// <param name="loadOhms">固定负载电阻 (Ω)，决定输出电流</param>
    /// <param name="noProtectionRegs">为 true 时 82~89 回应异常码 0x02（无保护寄存器的机型）</param>
    public SpsSimulator(IEnumerable<byte> addresses, double loadOhms = 10, bool noProtectionRegs = false)
    {
        _registers = addresses.ToDictionary(a => a, _ => new ushort[RegisterCount]);
        _loadOhms = loadOhms;
        NoProtectionRegs = noProtectionRegs;
    }

    /// <summary>
    /// 为 true 时 82~89 回应异常码 0x02，如同没有保护寄存器的机型
    /// </summary>
    public bool NoProtectionRegs { get; set; }

    /// <summary>
    /// 存储的寄存器值（写入的原值，不含计算出的读数）
    /// </summary>
    public ushort this[byte address, ushort register]
    {
        get { lock (_registers) return _registers[address][register]; }
        set { lock (_registers) _registers[address][register] = value; }
    }

    /// <summary>
    /// 在 127.0.0.1 上监听，返回实际端口（0 = 任选空闲端口）
    /// </summary>
    public int StartTcp(int port)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        listener.Start();
        lock (_resources) _resources.Add(listener.Server);
        _ = AcceptLoopAsync(listener);
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    /// <summary>
    /// 在串口路径（如 socat 建立的 pty）上应答
    /// </summary>
    public void StartSerial(string path)
    {
        var port = new SerialPort(path, 9600);
        port.Open();
        lock (_resources) _resources.Add(port);
        _ = ServeAsync(port.BaseStream);
    }

    private async Task AcceptLoopAsync(TcpListener listener)
    {
        try
        {
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync(_cts.Token);
                lock (_resources) _resources.Add(client);
                _ = ServeAsync(client.GetStream());
            }
        }
        catch (Exception) when (_cts.IsCancellationRequested)
        {
        }
    }

    private async Task ServeAsync(Stream stream)
    {
        var buffer = new List<byte>();
        var chunk = new byte[256];
        try
        {
            while (true)
            {
                int read = await stream.ReadAsync(chunk, _cts.Token);
                if (read == 0) return;
                buffer.AddRange(chunk.Take(read));

                int length;
                while (buffer.Count >= 2 && buffer.Count >= (length = FrameLength(buffer)))
                {
                    var frame = buffer.GetRange(0, length).ToArray();
                    buffer.RemoveRange(0, length);
                    var reply = Handle(frame);
                    if (reply != null) await stream.WriteAsync(reply, _cts.Token);
                }
            }
        }
        catch (Exception)
        {
            // 连接关闭或替身停止
        }
    }

    /// <summary>
    /// 缓冲区开头那一帧的长度；未知功能码取已收到的全部字节
    /// </summary>
    private static int FrameLength(List<byte> buffer) => buffer[1] switch
    {
        0x03 or 0x06 => 8,
        0x10 => buffer.Count >= 7 ? 9 + buffer[6] : int.MaxValue,
        _ => buffer.Count
    };

    /// <summary>
    /// 处理一帧请求；CRC 错误或非本机地址时不应答 (null)
    /// </summary>
    private byte[]? Handle(byte[] frame)
    {
        if (frame.Length < 4 || Crc(frame.AsSpan(0, frame.Length - 2)) != (frame[^2] | (frame[^1] << 8)))
            return null;
        if (!_registers.TryGetValue(frame[0], out var regs))
            return null;

        byte function = frame[1];
        if (function is not (0x03 or 0x06 or 0x10))
            return Reply(frame[0], (byte)(function | 0x80), 0x01);

        int start = Word(frame, 2);
        int count = function == 0x06 ? 1 : Word(frame, 4);
        if (count < 1 || start + count > RegisterCount || (NoProtectionRegs && start + count > 82))
            return Reply(frame[0], (byte)(function | 0x80), 0x02);

        lock (_registers)
        {
            switch (function)
            {
                case 0x03:
                    var view = Present(regs);
                    var data = new List<byte> { (byte)(2 * count) };
                    for (int i = 0; i < count; i++) data.AddRange([(byte)(view[start + i] >> 8), (byte)view[start + i]]);
                    return Reply(frame[0], function, [.. data]);
                case 0x06:
                    regs[start] = (ushort)Word(frame, 4);
                    return frame;
                default:
                    for (int i = 0; i < count; i++) regs[start + i] = (ushort)Word(frame, 7 + 2 * i);
                    return Reply(frame[0], function, frame[2..6]);
            }
        }
    }

    /// <summary>
    /// 电源面板上显示的读数：输出、电流（受负载电阻与电流设定限制）、功率、CV/CC 与状态位
    /// </summary>
    private ushort[] Present(ushort[] regs)
    {
        var view = (ushort[])regs.Clone();
        bool on = regs[9] != 0;
        double volts = on ? regs[0] / 100.0 : 0;
        double amps = volts / _loadOhms;
        bool cc = amps > regs[1] / 100.0;
        if (cc) amps = regs[1] / 100.0;

        view[2] = (ushort)Math.Round(volts * 100);
        view[3] = (ushort)Math.Round(amps * 100);
        view[4] = (ushort)Math.Round(volts * amps * 100);
        view[8] = (ushort)(cc ? 1 : 0);
        view[89] = (ushort)((on ? 0x01 : 0) | (regs[6] != 0 ? 0x02 : 0) | (cc ? 0 : 0x08)
            | (regs[87] != 0 ? 0x10 : 0) | (regs[86] != 0 ? 0x20 : 0) | (regs[88] != 0 ? 0x40 : 0));
        return view;
    }

    private static int Word(byte[] frame, int index) => (frame[index] << 8) | frame[index + 1];

    private static byte[] Reply(byte address, byte function, params byte[] data)
    {
        byte[] reply = [address, function, .. data, 0, 0];
        ushort crc = Crc(reply.AsSpan(0, reply.Length - 2));
        reply[^2] = (byte)crc;
        reply[^1] = (byte)(crc >> 8);
        return reply;
    }

    private static ushort Crc(ReadOnlySpan<byte> data)
    {
        ushort crc = 0xFFFF;
        foreach (var b in data)
        {
            crc ^= b;
            for (int bit = 0; bit < 8; bit++)
                crc = (ushort)((crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1);
        }
        return crc;
    }

    /// <summary>
    /// 停止监听并关闭所有连接与串口
    /// </summary>
    public void Dispose()
    {
        _cts.Cancel();
        lock (_resources)
        {
            foreach (var resource in _resources) resource.Dispose();
            _resources.Clear();
        }
        GC.SuppressFinalize(this);
    }
}
