/*
 * Drives DeviceManager against the TCP simulator through Stand.ManagerAsync, which polls every 20
 * ms. The tests cover the events for data, status, alarms and channel loss, the Offline rule, an
 * out-of-turn refresh, and stopping and restarting the poll loop. Each test waits on a condition
 * with Stand.WaitFor before asserting, so a missed condition fails as a TimeoutException from that
 * helper.
 */
using System.Collections.Concurrent;
using SpsController.Core.Devices;
using SpsController.Stubs;

namespace SpsController.Core.Tests;

public class DeviceManagerTests
{
    [Fact]
    public void AddDevice_for_a_missing_channel_throws()
    {
        using var manager = new DeviceManager();
        // AddDevice needs the named channel to have been added first, and no channel called "none"
        // exists here.
        Assert.Throws<InvalidOperationException>(() => manager.AddDevice(new DeviceInfo { Id = "a", ChannelName = "none" }));
    }

    [Fact]
    public async Task Polling_two_devices_on_one_channel_raises_data_and_online_for_both()
    {
        using var sim = new SpsSimulator([1, 2]);
        sim[2, SpsRegisters.VoltageSet] = 1200;
        sim[2, SpsRegisters.OutputSwitch] = 1;
        // Voltage registers are in hundredths, so 1200 is read back as 12.0 V for sps2. The
        // voltage for sps1 is never set.
        using var manager = await Stand.ManagerAsync(Stand.Tcp(sim.StartTcp(0)), 1, 2);
        var data = new ConcurrentDictionary<string, SpsDeviceData>();
        var online = new ConcurrentBag<string>();
        manager.DeviceDataUpdated += (_, e) => data[e.DeviceId] = e.Data;
        manager.DeviceStatusChanged += (_, e) => { if (e.NewStatus == DeviceStatus.Online) online.Add(e.DeviceId); };

        manager.StartPolling();
        await Stand.WaitFor(() => data.Count == 2 && online.Count == 2);
        await manager.StopPollingAsync();

        Assert.Equal(12.0, data["sps2"].VoltageOutput);
        Assert.Equal(0.0, data["sps1"].VoltageOutput);
    }

    [Fact]
    public async Task A_held_protection_gives_Error_and_one_alarm()
    {
        using var sim = new SpsSimulator([1]);
        using var manager = await Stand.ManagerAsync(Stand.Tcp(sim.StartTcp(0)), 1);
        int alarms = 0, updates = 0;
        manager.DeviceAlarm += (_, e) => { if (e.OvpTriggered) alarms++; };
        manager.DeviceDataUpdated += (_, _) => updates++;
        var device = manager.GetDevice("sps1")!;

        manager.StartPolling();
        await Stand.WaitFor(() => device.Status == DeviceStatus.Online);
        sim[1, SpsRegisters.OvpStatus] = 1;
        // OVP is held at 1 across many polls. Waiting for more than three further updates after
        // Error shows the alarm fires on the change and not on every poll.
        await Stand.WaitFor(() => device.Status == DeviceStatus.Error);
        int seen = updates;
        await Stand.WaitFor(() => updates > seen + 3);
        Assert.Equal(1, alarms);

        sim[1, SpsRegisters.OvpStatus] = 0;
        // Clearing the flag lets the device return to Online, so the next rise counts as a new
        // event and gives the second alarm.
        await Stand.WaitFor(() => device.Status == DeviceStatus.Online);
        sim[1, SpsRegisters.OvpStatus] = 1;
        await Stand.WaitFor(() => alarms == 2);
        await manager.StopPollingAsync();
    }

    [Fact]
    public async Task RefreshDeviceNowAsync_reads_the_present_values()
    {
        using var sim = new SpsSimulator([1], loadOhms: 2);
        sim[1, SpsRegisters.VoltageSet] = 1000;
        sim[1, SpsRegisters.CurrentSet] = 300;
        sim[1, SpsRegisters.OutputSwitch] = 1;
        // Address 7 never answers, so each poll of it holds the line for the channel's 300 ms.
        using var manager = await Stand.ManagerAsync(Stand.Tcp(sim.StartTcp(0), timeoutMs: 300), 1, 7);
        var device = manager.GetDevice("sps1")!;
        var polled = new TaskCompletionSource();
        manager.StartPolling();
        await Stand.WaitFor(() => device.Status == DeviceStatus.Online);
        // The handler is attached only once sps1 is Online, so polled completes on a later poll
        // rather than the first one.
        manager.DeviceDataUpdated += (_, e) => { if (e.DeviceId == "sps1") polled.TrySetResult(); };
        await polled.Task;
        await Task.Delay(50); // the poll of address 7 is now on the line

        // The refresh is asked for while the address-7 poll holds the line. The asserts show it
        // still returns fresh values and leaves the error count at 0.
        await manager.RefreshDeviceNowAsync("sps1");
        await manager.StopPollingAsync();

        Assert.Equal((DeviceStatus.Online, 0), (device.Status, device.ConsecutiveErrors));
        // The 3 A limit is below the 5 A that 10 V would drive through 2 Ω, so the expected mode
        // is ConstantCurrent and power is 10 × 3 = 30.
        Assert.Equal((10.0, 3.0, 30.0), (device.LatestData!.VoltageOutput, device.LatestData.CurrentOutput, device.LatestData.PowerOutput));
        Assert.Equal(RegulationMode.ConstantCurrent, device.LatestData.RegulationMode);
    }

    [Fact]
    public async Task Polling_started_again_while_a_stop_still_waits_runs_and_stops_again()
    {
        using var sim = new SpsSimulator([1]);
        // Address 7 never answers, so the poller is waiting on the line when the stop comes.
        using var manager = await Stand.ManagerAsync(Stand.Tcp(sim.StartTcp(0), timeoutMs: 300), 1, 7);
        int updates = 0;
        manager.DeviceDataUpdated += (_, _) => Interlocked.Increment(ref updates);
        manager.StartPolling();
        await Stand.WaitFor(() => updates > 0);
        await Task.Delay(50);

        // The stop is not awaited before polling starts again, so the restart comes while the old
        // loop is still waiting on address 7.
        var stopping = manager.StopPollingAsync();
        manager.StartPolling();
        await stopping;
        int restarted = updates;
        // Updates after the awaited stop show the restarted loop survived it. The second stop must
        // then end it, which the 800 ms with no new update checks.
        await Stand.WaitFor(() => updates > restarted);
        await manager.StopPollingAsync();
        int stopped = updates;
        await Task.Delay(800);

        Assert.Equal(stopped, updates);
    }

    [Fact]
    public async Task A_device_that_never_answers_goes_Offline_after_three_failures()
    {
        using var sim = new SpsSimulator([1]);
        using var manager = await Stand.ManagerAsync(Stand.Tcp(sim.StartTcp(0), timeoutMs: 100), 1, 7);
        var silent = manager.GetDevice("sps7")!;
        // Forcing Online first means the drop to Offline raises a status change, and the handler
        // records the error count at that moment.
        silent.Status = DeviceStatus.Online;
        var offlineAt = -1;
        manager.DeviceStatusChanged += (_, e) => { if (e.DeviceId == "sps7") offlineAt = silent.ConsecutiveErrors; };

        manager.StartPolling();
        await Stand.WaitFor(() => offlineAt >= 0);
        await manager.StopPollingAsync();

        Assert.Equal((3, DeviceStatus.Offline), (offlineAt, silent.Status));
        Assert.Equal(DeviceStatus.Online, manager.GetDevice("sps1")!.Status);
    }

    [Fact]
    public async Task A_stand_in_that_stops_and_starts_again_gives_disconnected_then_reconnected()
    {
        // Not in a using, because the test disposes it to cut the connection and then starts a new
        // simulator on the same port.
        var sim = new SpsSimulator([1]);
        int port = sim.StartTcp(0);
        using var manager = await Stand.ManagerAsync(Stand.Tcp(port), 1);
        var events = new ConcurrentQueue<string>();
        manager.ChannelDisconnected += (_, e) => events.Enqueue("disconnected " + e.ChannelName);
        manager.ChannelReconnected += (_, e) => events.Enqueue("reconnected " + e.ChannelName);
        var device = manager.GetDevice("sps1")!;

        manager.StartPolling();
        await Stand.WaitFor(() => device.Status == DeviceStatus.Online);
        sim.Dispose();
        await Stand.WaitFor(() => events.Count == 1);
        using var again = new SpsSimulator([1]);
        again.StartTcp(port);
        // A new simulator on the same port brings the channel back. This wait allows 10 s, twice
        // the default, for both events and for Online.
        await Stand.WaitFor(() => events.Count == 2 && device.Status == DeviceStatus.Online, seconds: 10);
        await manager.StopPollingAsync();

        // Both events carry the channel name "bus", which Stand gives every channel, and must
        // arrive in this order.
        Assert.Equal(["disconnected bus", "reconnected bus"], events);
    }
}
