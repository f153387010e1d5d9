/*
 * Reads and writes one SPS power supply at one slave address through an IModbusClient.
 * ReadDataAsync takes voltage, current and power from three consecutive registers, each scaled by
 * 1/100, and then reads the status word. If that status read gets a Modbus exception response, the
 * driver remembers it and from then on reads the four registers starting at RemoteLock instead,
 * until ResetProtectionRegProbe clears the flag. Every write sets a recovery deadline, and every
 * read or write first waits until that deadline has passed.
 */
using Microsoft.Extensions.Logging;
using SpsController.Core.Protocol;

namespace SpsController.Core.Devices;

/// <summary>
/// SPS 电源驱动 - 按 SpsRegisters 读写单台设备（一个从站地址）
/// </summary>
public class SpsDeviceDriver
{
    private readonly IModbusClient _modbus;
    private readonly byte _slaveAddress;
    private readonly ILogger? _logger;
    /// <summary>
    /// 保护寄存器块 (82~89) 是否已被探测为不支持
    /// </summary>
    private bool _protectionRegsUnsupported;
    /// <summary>
    /// This is the UTC time before which the next read or write must wait. MinValue means no wait.
    /// </summary>
    private DateTime _recoveryUntil = DateTime.MinValue;

    /// <summary>
    /// 设备恢复等待时间（毫秒）：写入后在此时间内不再访问该设备
    /// </summary>
    public int DeviceRecoveryMs { get; set; } = 80;

    public SpsDeviceDriver(IModbusClient modbus, byte slaveAddress, ILogger? logger = null)
    {
        _modbus = modbus ?? throw new ArgumentNullException(nameof(modbus));
        _slaveAddress = slaveAddress;
        _logger = logger;
    }

    /// <summary>
    /// 重置保护寄存器探测，下次读取时重新探测
    /// </summary>
    public void ResetProtectionRegProbe()
    {
        _protectionRegsUnsupported = false;
    }

    /// <summary>
    /// 读取当前输出与状态
    /// </summary>
    public async Task<SpsDeviceData> ReadDataAsync(CancellationToken ct = default)
    {
        await WaitRecoveryAsync(ct);
        // The three values are in hundredths. For example, a raw 1234 in the first register gives
        // 12.34 V.
        var outputRegs = await _modbus.ReadHoldingRegistersAsync(_slaveAddress, SpsRegisters.VoltageOutput, 3, ct);
        var data = new SpsDeviceData
        {
            VoltageOutput = outputRegs[0] / 100.0,
            CurrentOutput = outputRegs[1] / 100.0,
            PowerOutput = outputRegs[2] / 100.0,
            LastUpdated = DateTime.Now
        };

        if (!_protectionRegsUnsupported)
        {
            try
            {
                ushort status = (await _modbus.ReadHoldingRegistersAsync(_slaveAddress, SpsRegisters.SystemStatus, 1, ct))[0];
                data.IsOutputOn = (status & 0x0001) != 0;
                data.IsRemoteLocked = (status & 0x0002) != 0;
                // Bit 0x0008 set means constant voltage and clear means constant current. For
                // example, status 0x0009 means output on, CV, and no protection tripped.
                data.RegulationMode = (status & 0x0008) != 0 ? RegulationMode.ConstantVoltage : RegulationMode.ConstantCurrent;
                data.IsOcpTriggered = (status & 0x0010) != 0;
                data.IsOvpTriggered = (status & 0x0020) != 0;
                data.IsOtpTriggered = (status & 0x0040) != 0;
                return data;
            }
            catch (ModbusException ex)
            {
                _logger?.LogWarning("从站 {Slave} 不支持保护寄存器 (异常码 0x{Code:X2})，改读寄存器 6~9", _slaveAddress, ex.ExceptionCode);
                _protectionRegsUnsupported = true;
            }
        }

        // 寄存器 6 远程锁定, 7 模拟状态, 8 CV/CC (0 = CV), 9 输出开关
        var regs = await _modbus.ReadHoldingRegistersAsync(_slaveAddress, SpsRegisters.RemoteLock, 4, ct);
        // On this path the three protection flags stay false, and regs[1] (register 7) is read but
        // not used.
        data.IsRemoteLocked = regs[0] != 0;
        data.RegulationMode = regs[2] == 0 ? RegulationMode.ConstantVoltage : RegulationMode.ConstantCurrent;
        data.IsOutputOn = regs[3] != 0;
        return data;
    }

    /// <summary>
    /// 设置电压 (V)
    /// </summary>
    public Task SetVoltageAsync(double volts, CancellationToken ct = default) =>
        WriteAsync(SpsRegisters.VoltageSet, (ushort)Math.Round(volts * 100), ct);

    /// <summary>
    /// 设置电流 (A)
    /// </summary>
    public Task SetCurrentAsync(double amps, CancellationToken ct = default) =>
        WriteAsync(SpsRegisters.CurrentSet, (ushort)Math.Round(amps * 100), ct);

    /// <summary>
    /// 输出开/关
    /// </summary>
    public Task SetOutputAsync(bool on, CancellationToken ct = default) =>
        WriteAsync(SpsRegisters.OutputSwitch, (ushort)(on ? 1 : 0), ct);

    /// <summary>
    /// Callers pass values already scaled to hundredths. For example, SetVoltageAsync(5) writes
    /// 500, and SetOutputAsync writes 1 or 0.
    /// </summary>
    private async Task WriteAsync(ushort register, ushort value, CancellationToken ct)
    {
        await WaitRecoveryAsync(ct);
        try
        {
            await _modbus.WriteSingleRegisterAsync(_slaveAddress, register, value, ct);
        }
        finally
        {
            // This is in finally so that a failed or cancelled write still starts the recovery
            // window.
            _recoveryUntil = DateTime.UtcNow.AddMilliseconds(DeviceRecoveryMs);
        }
        _logger?.LogDebug("从站 {Slave} 寄存器 {Register} 已写入 {Value}", _slaveAddress, register, value);
    }

    private async Task WaitRecoveryAsync(CancellationToken ct)
    {
        var remaining = _recoveryUntil - DateTime.UtcNow;
        if (remaining > TimeSpan.Zero)
        {
            await Task.Delay(remaining, ct);
        }
    }
}
