/*
 * Implements IModbusClient by wrapping each call to the inner ModbusRtuClient in a delegate and
 * passing it to ChannelCommandQueue.ExecuteAsync. It returns the task that call gives back. The
 * delegate ignores the channel argument the queue supplies, since the inner client already holds
 * its own channel. It uses the queue's token ct, while the caller's token goes to ExecuteAsync.
 */
using Microsoft.Extensions.Logging;
using SpsController.Core.Communication;

namespace SpsController.Core.Protocol;

/// <summary>
/// 经通道命令队列执行的 Modbus 客户端 - 轮询、用户命令与序列在共享总线上不会交错
/// </summary>
public class QueuedModbusRtuClient : IModbusClient
{
    private readonly ModbusRtuClient _inner;
    private readonly ChannelCommandQueue _queue;
    private readonly ILogger? _logger;

    public QueuedModbusRtuClient(ModbusRtuClient inner, ChannelCommandQueue queue, ILogger? logger = null)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        _queue = queue ?? throw new ArgumentNullException(nameof(queue));
        _logger = logger;
    }

    public Task<ushort[]> ReadHoldingRegistersAsync(byte slaveAddress, ushort startRegister, ushort registerCount, CancellationToken cancellationToken = default)
    {
        return _queue.ExecuteAsync(
            (channel, ct) => _inner.ReadHoldingRegistersAsync(slaveAddress, startRegister, registerCount, ct),
            cancellationToken: cancellationToken);
    }

    public Task WriteSingleRegisterAsync(byte slaveAddress, ushort registerAddress, ushort value, CancellationToken cancellationToken = default)
    {
        // This logs when the write is queued, which may be before it reaches the bus.
        _logger?.LogDebug("排队写寄存器: 从站 {Slave} 寄存器 {Register} = {Value}", slaveAddress, registerAddress, value);
        return _queue.ExecuteAsync(async (channel, ct) =>
        {
            await _inner.WriteSingleRegisterAsync(slaveAddress, registerAddress, value, ct);
            // The value true exists only because ExecuteAsync yields a result. The Task<bool> is
            // returned as a plain Task.
            return true;
        }, cancellationToken: cancellationToken);
    }

    public Task WriteMultipleRegistersAsync(byte slaveAddress, ushort startRegister, ushort[] values, CancellationToken cancellationToken = default)
    {
        _logger?.LogDebug("排队写多个寄存器: 从站 {Slave} 起始 {Register} 数量 {Count}", slaveAddress, startRegister, values.Length);
        return _queue.ExecuteAsync(async (channel, ct) =>
        {
            await _inner.WriteMultipleRegistersAsync(slaveAddress, startRegister, values, ct);
            return true;
        }, cancellationToken: cancellationToken);
    }
}
