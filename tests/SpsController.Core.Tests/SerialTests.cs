/*
 * Runs the serial channel over a socat pseudo-terminal pair, with the simulator on one end and the
 * library on the other. It also checks how SerialChannel chooses its port and how
 * UsbSerialPortHelper reads a device id. One pair serves every test in SerialTests through the
 * class fixture.
 */
using System.Diagnostics;
using SpsController.Core.Communication;
using SpsController.Core.Devices;
using SpsController.Stubs;

namespace SpsController.Core.Tests;

/// <summary>A pseudo-terminal pair made by socat: the stand-in answers on one end, the library opens the other.</summary>
public sealed class PtyPair : IDisposable
{
    readonly Process _socat;
    /// <summary>
    /// Both link paths carry a fresh GUID, so each fixture gets its own names under the temp
    /// directory.
    /// </summary>
    public string DeviceEnd { get; } = Path.Combine(Path.GetTempPath(), $"sps-dev-{Guid.NewGuid():N}");
    public string LibraryEnd { get; } = Path.Combine(Path.GetTempPath(), $"sps-lib-{Guid.NewGuid():N}");

    public PtyPair()
    {
        _socat = Process.Start("socat", $"pty,link={DeviceEnd},raw,echo=0 pty,link={LibraryEnd},raw,echo=0");
        // The constructor cannot await, so it blocks until socat has created both links, for up to
        // the 5 s WaitFor default.
        Stand.WaitFor(() => File.Exists(DeviceEnd) && File.Exists(LibraryEnd)).GetAwaiter().GetResult();
    }

    public void Dispose()
    {
        // Ends socat and waits for the process to exit before the fixture returns.
        _socat.Kill();
        _socat.WaitForExit();
    }
}

public class SerialTests : IClassFixture<PtyPair>
{
    readonly PtyPair _pty;
    public SerialTests(PtyPair pty) => _pty = pty;

    [Fact]
    public async Task DeviceManager_polls_a_device_over_a_pty_and_error_replies_are_cut_to_five_bytes()
    {
        using var sim = new SpsSimulator([1]);
        sim.StartSerial(_pty.DeviceEnd);
        sim[1, SpsRegisters.VoltageSet] = 330;
        sim[1, SpsRegisters.OutputSwitch] = 1;
        var channel = ChannelFactory.Create(new SerialChannelConfig { Name = "bus", PortName = _pty.LibraryEnd, TimeoutMs = 3000 });
        using var manager = await Stand.ManagerAsync(channel, 1);
        SpsDeviceData? data = null;
        manager.DeviceDataUpdated += (_, e) => data = e.Data;

        manager.StartPolling();
        await Stand.WaitFor(() => data != null);
        await manager.StopPollingAsync();
        // 330 in hundredths is read back as 3.3 V.
        Assert.Equal(3.3, data!.VoltageOutput);

        // This is the same raw request as ReadBad in ChannelTests. It is sent after polling has
        // stopped, so nothing else uses the line.
        var error = await channel.SendAndReceiveAsync([0x01, 0x03, 0x00, 0x64, 0x00, 0x02, 0x85, 0xD4], 9);
        Assert.Equal(new byte[] { 0x01, 0x83, 0x02 }, error[..3]);
        Assert.Equal(5, error.Length);
    }

    [Fact]
    public async Task Opening_resolves_the_port_name()
    {
        using var unopened = new SerialChannel(new SerialChannelConfig { PortName = _pty.LibraryEnd });
        await Assert.ThrowsAsync<InvalidOperationException>(() => unopened.SendAndReceiveAsync([0x01], 1));

        // With both PortName and a USB serial number set, the open succeeds on the pty path.
        using var bySerial = new SerialChannel(new SerialChannelConfig { PortName = _pty.LibraryEnd, UsbDeviceSerialNumber = "54E0469D" });
        await bySerial.OpenAsync();
        Assert.True(bySerial.IsOpen);

        using var nothing = new SerialChannel(new SerialChannelConfig { UsbDeviceSerialNumber = "54E0469D", UsbVidPid = "1A86:7523" });
        // With only USB identifiers and no path, opening is expected to throw
        // InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => nothing.OpenAsync());
    }

    [Fact]
    public void ExtractVidPid_takes_the_USB_part_of_a_device_id()
    {
        Assert.Equal("VID_1A86&PID_7523", UsbSerialPortHelper.ExtractVidPid(@"USB\VID_1A86&PID_7523\54E0469D"));
        Assert.Null(UsbSerialPortHelper.ExtractVidPid(@"ACPI\PNP0501\1"));
    }
}
