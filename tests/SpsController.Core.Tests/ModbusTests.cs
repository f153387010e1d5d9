/*
 * Tests ModbusRtuClient framing against the simulator and against canned replies. It then tests
 * the device driver's scaling, its recovery delay after writes, and its fallback when the
 * protection registers are missing. ModbusTests use a raw channel, while DriverTests reach the
 * driver through a DeviceManager built by Stand.
 */
using SpsController.Core.Devices;
using SpsController.Core.Protocol;
using SpsController.Stubs;

namespace SpsController.Core.Tests;

public class ModbusTests
{
    [Fact]
    public async Task Reads_writes_one_and_writes_many_registers()
    {
        using var sim = new SpsSimulator([1]);
        using var channel = Stand.Tcp(sim.StartTcp(0));
        await channel.OpenAsync();
        var modbus = new ModbusRtuClient(channel);

        await modbus.WriteSingleRegisterAsync(1, 10, 7);
        // Writes 300 and 65535 into registers 11 and 12, so 65535 checks that the full unsigned
        // 16-bit range survives the round trip.
        await modbus.WriteMultipleRegistersAsync(1, 11, [300, 65535]);

        Assert.Equal(new ushort[] { 7, 300, 65535 }, await modbus.ReadHoldingRegistersAsync(1, 10, 3));
        Assert.Equal(300, sim[1, 11]);
    }

    [Fact]
    public async Task An_exception_reply_carries_its_code_and_a_bad_crc_is_rejected()
    {
        using var sim = new SpsSimulator([1]);
        using var channel = Stand.Tcp(sim.StartTcp(0));
        await channel.OpenAsync();

        // Reading five registers from 88 runs past 89, as ReadBad in ChannelTests does. The client
        // turns the exception reply into a ModbusException with code 0x02.
        var ex = await Assert.ThrowsAsync<ModbusException>(() => new ModbusRtuClient(channel).ReadHoldingRegistersAsync(1, 88, 5));
        Assert.Equal(0x02, ex.ExceptionCode);

        // Echoes the write request with a zeroed CRC, which the client must reject.
        var corrupt = new ModbusRtuClient(new FixedReplyChannel(0x01, 0x06, 0x00, 0x0A, 0x00, 0x07, 0x00, 0x00));
        await Assert.ThrowsAsync<InvalidDataException>(() => corrupt.WriteSingleRegisterAsync(1, 10, 7));
        // A reply whose first byte names slave 2, when slave 1 was addressed, is rejected as well.
        var otherSlave = new ModbusRtuClient(new FixedReplyChannel(0x02, 0x06, 0x00, 0x0A, 0x00, 0x07, 0xE8, 0x39));
        await Assert.ThrowsAsync<InvalidDataException>(() => otherSlave.WriteSingleRegisterAsync(1, 10, 7));
    }
}

public class DriverTests
{
    [Fact]
    public async Task Reads_the_present_data()
    {
        using var sim = new SpsSimulator([1], loadOhms: 10);
        // 500 and 100 in hundredths set 5 V and a 1 A limit. 5 V over 10 Ω draws 0.5 A, under the
        // limit, so the mode is ConstantVoltage and power is 2.5 W.
        sim[1, SpsRegisters.VoltageSet] = 500;
        sim[1, SpsRegisters.CurrentSet] = 100;
        sim[1, SpsRegisters.OutputSwitch] = 1;
        using var manager = await Stand.ManagerAsync(Stand.Tcp(sim.StartTcp(0)), 1);

        var data = await manager.GetDevice("sps1")!.Driver.ReadDataAsync();

        Assert.Equal((5.0, 0.5, 2.5), (data.VoltageOutput, data.CurrentOutput, data.PowerOutput));
        Assert.True(data.IsOutputOn);
        Assert.Equal(RegulationMode.ConstantVoltage, data.RegulationMode);
        Assert.False(data.HasProtectionTriggered);
    }

    [Fact]
    public async Task Set_voltage_current_and_output_reach_the_registers()
    {
        using var sim = new SpsSimulator([1]);
        using var manager = await Stand.ManagerAsync(Stand.Tcp(sim.StartTcp(0)), 1);
        var driver = manager.GetDevice("sps1")!.Driver;

        await driver.SetVoltageAsync(12.34);
        await driver.SetCurrentAsync(1.5);
        await driver.SetOutputAsync(true);

        // 12.34 V and 1.5 A are stored ×100 as 1234 and 150 in registers 0 and 1. Register 9 is
        // the output switch.
        Assert.Equal((1234, 150, 1), (sim[1, 0], sim[1, 1], sim[1, 9]));
    }

    [Fact]
    public async Task After_a_write_the_device_is_left_alone_for_its_recovery_time()
    {
        using var sim = new SpsSimulator([1]);
        using var manager = await Stand.ManagerAsync(Stand.Tcp(sim.StartTcp(0)), 1);
        manager.DeviceRecoveryMs = 300;
        var driver = manager.GetDevice("sps1")!.Driver;

        await driver.SetOutputAsync(true);
        var watch = System.Diagnostics.Stopwatch.StartNew();
        await driver.ReadDataAsync();

        // The read must wait out the 300 ms recovery after the write. The low bound leaves 20 ms
        // for timer slack.
        Assert.InRange(watch.ElapsedMilliseconds, 280, 3000);
    }

    [Fact]
    public async Task Without_protection_registers_reads_fall_back_until_the_probe_is_reset()
    {
        using var sim = new SpsSimulator([1], noProtectionRegs: true);
        sim[1, SpsRegisters.OutputSwitch] = 1;
        sim[1, SpsRegisters.RemoteLock] = 1;
        sim[1, SpsRegisters.OcpStatus] = 1;
        using var manager = await Stand.ManagerAsync(Stand.Tcp(sim.StartTcp(0)), 1);
        var driver = manager.GetDevice("sps1")!.Driver;

        var data = await driver.ReadDataAsync();
        Assert.True(data.IsOutputOn && data.IsRemoteLocked);
        // With the protection registers missing, the read still reports output and lock. It treats
        // protection as not triggered even though OcpStatus is 1.
        Assert.False(data.HasProtectionTriggered);

        sim.NoProtectionRegs = false;
        // The registers are back, yet the earlier probe result is kept. OCP is not seen until
        // ResetProtectionRegProbe makes the next read probe again.
        Assert.False((await driver.ReadDataAsync()).IsOcpTriggered);
        driver.ResetProtectionRegProbe();
        Assert.True((await driver.ReadDataAsync()).IsOcpTriggered);
    }
}
