/*
 * Declares cancellable asynchronous register reads plus single and multiple register writes, each
 * sent to one slave by its byte address.
 */
using SpsController.Core.Communication;
using SpsController.Core.Diagnostics;

namespace SpsController.Core.Protocol;

/// <summary>
/// Modbus RTU client abstraction — enables mock injection for contract testing.
/// </summary>
public interface IModbusClient
{
    Task<ushort[]> ReadHoldingRegistersAsync(byte slaveAddress, ushort startRegister, ushort registerCount, CancellationToken cancellationToken = default);
    Task WriteSingleRegisterAsync(byte slaveAddress, ushort registerAddress, ushort value, CancellationToken cancellationToken = default);
    /// <summary>
    /// The number of registers written comes from the length of values; there is no separate count
    /// parameter.
    /// </summary>
    Task WriteMultipleRegistersAsync(byte slaveAddress, ushort startRegister, ushort[] values, CancellationToken cancellationToken = default);
}
