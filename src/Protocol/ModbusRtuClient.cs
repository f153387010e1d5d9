/*
 * Builds Modbus RTU request frames, sends each over an IChannel in one send-and-receive, and
 * validates the reply. Each public method encodes its fields big-endian, states the exact reply
 * length it expects, and calls TransactAsync. TransactAsync appends the CRC and checks the reply
 * in this order: minimum length, CRC, slave address, exception flag, then function code and exact
 * length. An exception response becomes a ModbusException carrying the slave's code. Any other
 * mismatch becomes an InvalidDataException.
 */
using Microsoft.Extensions.Logging;
using SpsController.Core.Communication;

namespace SpsController.Core.Protocol;

/// <summary>
/// Modbus RTU 主站 - 通过 IChannel 收发帧（地址 + 功能码 + 数据 + CRC-16）
/// </summary>
public class ModbusRtuClient : IModbusClient
{
    private const byte ReadHoldingRegisters = 0x03;
    private const byte WriteSingleRegister = 0x06;
    private const byte WriteMultipleRegisters = 0x10;

    private readonly IChannel _channel;
    private readonly ILogger? _logger;

    public ModbusRtuClient(IChannel channel, ILogger? logger = null)
    {
        _channel = channel ?? throw new ArgumentNullException(nameof(channel));
        _logger = logger;
    }

    /// <summary>
    /// 读保持寄存器 (0x03)，响应长度 5 + 2n
    /// </summary>
    public async Task<ushort[]> ReadHoldingRegistersAsync(byte slaveAddress, ushort startRegister, ushort registerCount, CancellationToken cancellationToken = default)
    {
        // The reply is address, function, byte count, 2n data bytes and 2 CRC bytes. For example,
        // reading 3 registers expects 11 bytes.
        var response = await TransactAsync(slaveAddress, ReadHoldingRegisters,
            [.. ToBytes(startRegister), .. ToBytes(registerCount)], 5 + 2 * registerCount, cancellationToken);

        // The byte count must be twice the register count, for example 6 for 3 registers.
        if (response[2] != 2 * registerCount)
        {
            throw new InvalidDataException($"从站 {slaveAddress} 响应字节数 {response[2]} 与请求的 {registerCount} 个寄存器不符");
        }

        var values = new ushort[registerCount];
        for (int i = 0; i < registerCount; i++)
        {
            // Each register is big-endian: the bytes 0x04, 0xD2 give 1234.
            values[i] = (ushort)((response[3 + 2 * i] << 8) | response[4 + 2 * i]);
        }
        return values;
    }

    /// <summary>
    /// 写单个寄存器 (0x06)，响应为 8 字节回显
    /// </summary>
    public async Task WriteSingleRegisterAsync(byte slaveAddress, ushort registerAddress, ushort value, CancellationToken cancellationToken = default)
    {
        // Only length, CRC, address and function code are checked. The echoed register and value
        // are not compared with the request.
        await TransactAsync(slaveAddress, WriteSingleRegister,
            [.. ToBytes(registerAddress), .. ToBytes(value)], 8, cancellationToken);
    }

    /// <summary>
    /// 写多个寄存器 (0x10)，响应 8 字节
    /// </summary>
    public async Task WriteMultipleRegistersAsync(byte slaveAddress, ushort startRegister, ushort[] values, CancellationToken cancellationToken = default)
    {
        // The payload is start (2 bytes), quantity (2), byte count (1), then the values. Two
        // values make 9 data bytes and a 13-byte frame. The 8-byte reply carries address,
        // function, start, quantity and CRC.
        var data = new List<byte>(ToBytes(startRegister));
        data.AddRange(ToBytes((ushort)values.Length));
        data.Add((byte)(values.Length * 2));
        foreach (var value in values)
        {
            data.AddRange(ToBytes(value));
        }

        await TransactAsync(slaveAddress, WriteMultipleRegisters, data.ToArray(), 8, cancellationToken);
    }

    /// <summary>
    /// 组帧、发送并校验响应（CRC、地址、功能码；异常响应抛出 ModbusException）
    /// </summary>
    private async Task<byte[]> TransactAsync(byte slaveAddress, byte function, byte[] data, int expectedLength, CancellationToken cancellationToken)
    {
        // The frame is address, function, data and 2 CRC bytes, hence data.Length + 4.
        var frame = new byte[data.Length + 4];
        frame[0] = slaveAddress;
        frame[1] = function;
        data.CopyTo(frame, 2);
        ushort crc = ComputeCrc(frame.AsSpan(0, frame.Length - 2));
        // The CRC goes on the wire low byte first.
        frame[^2] = (byte)(crc & 0xFF);
        frame[^1] = (byte)(crc >> 8);

        var response = await _channel.SendAndReceiveAsync(frame, expectedLength, cancellationToken);

        // Five bytes is the shortest valid reply, an exception response: address, function | 0x80,
        // code and CRC. Checking this first makes response[2] safe to index.
        if (response.Length < 5)
        {
            throw new InvalidDataException($"从站 {slaveAddress} 响应过短: {response.Length} 字节");
        }

        ushort responseCrc = (ushort)(response[^2] | (response[^1] << 8));
        if (responseCrc != ComputeCrc(response.AsSpan(0, response.Length - 2)))
        {
            throw new InvalidDataException($"从站 {slaveAddress} 响应 CRC 校验失败: {BitConverter.ToString(response)}");
        }

        if (response[0] != slaveAddress)
        {
            throw new InvalidDataException($"响应地址 {response[0]} 与请求的从站 {slaveAddress} 不符");
        }

        // An exception response is only 5 bytes, so this test must come before the exact-length
        // check below, or the slave's exception code would be lost.
        if (response[1] == (function | 0x80))
        {
            _logger?.LogDebug("从站 {Slave} 功能码 0x{Function:X2} 异常响应: 0x{Code:X2}", slaveAddress, function, response[2]);
            throw new ModbusException(slaveAddress, function, response[2]);
        }

        if (response[1] != function || response.Length != expectedLength)
        {
            throw new InvalidDataException($"从站 {slaveAddress} 响应功能码或长度不符: {BitConverter.ToString(response)}");
        }

        return response;
    }

    /// <summary>
    /// The high byte comes first: 0x1234 gives [0x12, 0x34].
    /// </summary>
    private static byte[] ToBytes(ushort value) => [(byte)(value >> 8), (byte)(value & 0xFF)];

    /// <summary>
    /// Modbus CRC-16 (初值 0xFFFF，多项式 0xA001，低字节在前发送)
    /// </summary>
    private static ushort ComputeCrc(ReadOnlySpan<byte> data)
    {
        // For each byte, it is XORed into the low byte, then 8 right shifts are applied, XORing in
        // 0xA001 whenever the dropped bit was 1.
        ushort crc = 0xFFFF;
        foreach (var b in data)
        {
            crc ^= b;
            for (int i = 0; i < 8; i++)
            {
                crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
            }
        }
        return crc;
    }
}

/// <summary>
/// 从站返回的 Modbus 异常响应（功能码 | 0x80）
/// </summary>
public class ModbusException : Exception
{
    /// <summary>
    /// 异常码（如 0x01 非法功能、0x02 非法数据地址）
    /// </summary>
    public byte ExceptionCode { get; }

    public ModbusException(byte slaveAddress, byte function, byte exceptionCode)
        : base($"从站 {slaveAddress} 功能码 0x{function:X2} 返回异常码 0x{exceptionCode:X2}")
    {
        ExceptionCode = exceptionCode;
    }
}
