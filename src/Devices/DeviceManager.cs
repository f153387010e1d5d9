/*
 * Keeps a registry of named communication channels and the power-supply devices attached to them,
 * and turns their register reads into device state and events. AddChannelAsync must run before
 * AddDevice for the same channel name, because each device's driver is built on that channel's
 * Modbus client and routed through its command queue. StartPolling launches one background task
 * per channel group, and StopPollingAsync or StopPolling cancels them. RefreshDeviceNowAsync reads
 * one device on demand. Successful reads go through ApplyDeviceData and failed ones through
 * RecordDeviceFailure, which together keep Status, ConsecutiveErrors and LastAlarmKey consistent
 * and raise the events. TryReconnectChannelAsync marks a channel's devices offline and retries
 * opening the channel with growing delays.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using SpsController.Core.Communication;
using SpsController.Core.Protocol;

namespace SpsController.Core.Devices;

/// <summary>
/// 管理多个设备和通道
/// </summary>
public partial class DeviceManager : IDisposable
{
    /// <summary>
    /// Keyed by DeviceInfo.Id. For a duplicate Id, AddDevice keeps the first device and drops later
    /// ones.
    /// </summary>
    private readonly ConcurrentDictionary<string, ManagedDevice> _devices = new();
    /// <summary>
    /// Keyed by channel name. AddChannelAsync overwrites an existing entry with the same name, and
    /// the replaced context is not disposed here.
    /// </summary>
    private readonly ConcurrentDictionary<string, ChannelContext> _channels = new();
    private readonly ILogger? _logger;
    /// <summary>
    /// Token source of the current polling run; it is null before the first run and after a
    /// completed stop.
    /// </summary>
    private CancellationTokenSource? _pollingCts;
    /// <summary>
    /// Set by StartPolling and cleared by both stop methods. While it is true, a further
    /// StartPolling call does nothing.
    /// </summary>
    private bool _isPolling;
    /// <summary>
    /// Tasks of the current polling run, one per channel that has devices.
    /// </summary>
    private readonly List<Task> _pollingTasks = new();

    /// <summary>
    /// 设备数据更新事件
    /// </summary>
    public event EventHandler<DeviceDataUpdatedEventArgs>? DeviceDataUpdated;

    /// <summary>
    /// 设备状态变化事件
    /// </summary>
    public event EventHandler<DeviceStatusChangedEventArgs>? DeviceStatusChanged;

    /// <summary>
    /// 设备告警事件
    /// </summary>
    public event EventHandler<DeviceAlarmEventArgs>? DeviceAlarm;

    /// <summary>
    /// 通道中断事件（所有设备同时通信失败）
    /// </summary>
    public event EventHandler<ChannelEventArgs>? ChannelDisconnected;

    /// <summary>
    /// 通道重连成功事件
    /// </summary>
    public event EventHandler<ChannelEventArgs>? ChannelReconnected;

    /// <summary>
    /// 轮询间隔（毫秒）
    /// </summary>
    public int PollingIntervalMs { get; set; } = 200;

    /// <summary>
    /// 所有设备
    /// </summary>
    public IReadOnlyCollection<ManagedDevice> Devices => _devices.Values.ToList().AsReadOnly();

    /// <summary>
    /// 是否启用通道自动重连
    /// </summary>
    public bool AutoReconnect { get; set; } = true;

    /// <summary>
    /// The logger is optional, and every log call is null-conditional, so passing null simply
    /// disables logging.
    /// </summary>
    public DeviceManager(ILogger? logger = null)
    {
        _logger = logger;
    }

    /// <summary>
    /// 添加通信通道
    /// </summary>
    public async Task AddChannelAsync(string name, IChannel channel, CancellationToken ct = default)
    {
        // Opens the channel only if it is closed, so a channel the caller already opened is used
        // as it is.
        if (!channel.IsOpen)
        {
            await channel.OpenAsync(ct);
        }

        // The queue and the Modbus client share the same channel instance. Devices later reach
        // that channel through this queue.
        var commandQueue = new ChannelCommandQueue(channel, _logger);
        var modbus = new ModbusRtuClient(channel, _logger);
        _channels[name] = new ChannelContext(channel, modbus, commandQueue);
        _logger?.LogInformation("通道 {Name} 已注册（命令队列已启动）", name);
    }

    /// <summary>
    /// 添加设备
    /// </summary>
    public void AddDevice(DeviceInfo deviceInfo)
    {
        // The device's channel must already be registered; otherwise this throws and nothing is
        // added.
        if (!_channels.TryGetValue(deviceInfo.ChannelName, out var channelCtx))
        {
            throw new InvalidOperationException($"通道 {deviceInfo.ChannelName} 不存在");
        }

        // Wraps the channel's shared Modbus client so that this device's requests go through the
        // channel's command queue.
        var queuedModbus = new QueuedModbusRtuClient(channelCtx.Modbus, channelCtx.CommandQueue, _logger);
        // The driver starts with the manager's current recovery time, and the DeviceRecoveryMs
        // setter keeps it in step afterwards.
        var driver = new SpsDeviceDriver(queuedModbus, deviceInfo.SlaveAddress, _logger)
        {
            DeviceRecoveryMs = _deviceRecoveryMs
        };
        var device = new ManagedDevice(deviceInfo, driver);
        // When the Id already exists, the new device and driver are discarded without a log entry.
        if (_devices.TryAdd(deviceInfo.Id, device))
        {
            _logger?.LogInformation("设备已添加: {Name} (地址={Addr}, 通道={Channel}, 使用命令队列)",
                deviceInfo.DisplayName, deviceInfo.SlaveAddress, deviceInfo.ChannelName);
        }
    }

    /// <summary>
    /// 移除设备
    /// </summary>
    public void RemoveDevice(string deviceId)
    {
        // Running polling tasks received a list copy at start, so a removed device can still be
        // polled until polling restarts.
        if (_devices.TryRemove(deviceId, out var device))
        {
            _logger?.LogInformation("设备已移除: {Name}", device.Info.DisplayName);
        }
    }

    /// <summary>
    /// 获取设备
    /// </summary>
    public ManagedDevice? GetDevice(string deviceId)
    {
        _devices.TryGetValue(deviceId, out var device);
        return device;
    }

    /// <summary>
    /// 启动数据轮询
    /// </summary>
    public void StartPolling()
    {
        // A repeated call is ignored. To pick up devices added since the last start, stop polling
        // and then start it again.
        if (_isPolling) return;

        _pollingCts = new CancellationTokenSource();
        _isPolling = true;

        _pollingTasks.Clear();

        // Gives each device a clean start for the new run. The probe is reset, the error count is
        // zeroed, and Error is lowered to Offline with an event, so the first good read reports a
        // fresh transition.
        foreach (var device in _devices.Values)
        {
            device.Driver.ResetProtectionRegProbe();
            device.ConsecutiveErrors = 0;

            if (device.Status == DeviceStatus.Error)
            {
                var old = device.Status;
                device.Status = DeviceStatus.Offline;
                DeviceStatusChanged?.Invoke(this, new DeviceStatusChangedEventArgs(
                    device.Info.Id, old, DeviceStatus.Offline));
            }
        }

        // Discards stale bytes left from earlier traffic. Failures are ignored so that one bad
        // channel does not block startup.
        foreach (var ctx in _channels.Values)
        {
            try { ctx.Channel.ClearBuffers(); }
            catch { }
        }

        // One task per channel: devices on the same channel are polled in turn, while separate
        // channels run in parallel. The token is taken now, so a task that starts late still
        // belongs to this run.
        var pollingToken = _pollingCts.Token;
        // For example, devices A and B on "COM1" and C on "COM2" give two tasks, one polling [A,
        // B] and one polling [C]. A channel without devices gets no task.
        foreach (var channelGroup in _devices.Values.GroupBy(d => d.Info.ChannelName))
        {
            var channelName = channelGroup.Key;
            var task = Task.Run(
                () => PollChannelDevicesAsync(channelName, channelGroup.ToList(), pollingToken));
            _pollingTasks.Add(task);
        }

        _logger?.LogInformation("数据轮询已启动 (间隔: {Interval}ms)", PollingIntervalMs);
    }

    /// <summary>
    /// 异步停止轮询（推荐）
    /// </summary>
    public async Task StopPollingAsync()
    {
        if (!_isPolling) return;

        // This run's token source and tasks are kept here, so a StartPolling during the wait
        // keeps its own.
        var pollingCts = _pollingCts;
        var pollingTasks = _pollingTasks.ToArray();
        _logger?.LogDebug("开始停止轮询，等待 {Count} 个任务完成...", pollingTasks.Length);

        // Cancelling before the wait lets the tasks see the token and end on their own.
        pollingCts?.Cancel();
        // Cleared before awaiting so that a StartPolling call during the wait is not ignored.
        _isPolling = false;

        try
        {
            // If the tasks have not finished within 2 seconds, WaitAsync throws TimeoutException.
            // The tasks keep running, with their token already cancelled.
            await Task.WhenAll(pollingTasks).WaitAsync(TimeSpan.FromSeconds(2));
            _logger?.LogInformation("数据轮询已停止");
        }
        catch (TimeoutException)
        {
            _logger?.LogWarning("轮询任务停止超时（2秒），强制退出");
        }
        catch (Exception ex)
        {
            // Cancellation or a fault from a polling task ends up here and is only logged at debug
            // level.
            _logger?.LogDebug("轮询任务取消: {Error}", ex.Message);
        }

        // Shared state is cleared only if no new run replaced it during the await; otherwise the
        // new run's token source and tasks stay in place.
        if (_pollingCts == pollingCts)
        {
            _pollingTasks.Clear();
            _pollingCts = null;
        }
        // This run's token source is disposed in either case.
        pollingCts?.Dispose();
    }

    /// <summary>
    /// 停止轮询（仅供 Dispose 使用，正常使用请用 <see cref="StopPollingAsync"/>）
    /// </summary>
    public void StopPolling()
    {
        // Synchronous variant: it blocks the caller for up to 2 seconds.
        if (!_isPolling) return;

        _pollingCts?.Cancel();
        _isPolling = false;

        // Dispose 时短暂等待，但不阻塞过长
        try
        {
            // Wait throws AggregateException when any task was cancelled or faulted, and the catch
            // below absorbs it.
            Task.WhenAll(_pollingTasks).Wait(TimeSpan.FromSeconds(2));
        }
        catch
        {
            // 忽略取消异常
        }

        // Unlike StopPollingAsync, this clears the task list and the token source unconditionally.
        _pollingTasks.Clear();
        _pollingCts?.Dispose();
        _pollingCts = null;
    }

    /// <summary>
    /// Defaults to 80 ms and is copied into every driver that AddDevice creates.
    /// </summary>
    private int _deviceRecoveryMs = 80;

    /// <summary>
    /// 设备恢复等待时间（毫秒）。修改后立即生效于所有已添加的设备。
    /// </summary>
    public int DeviceRecoveryMs
    {
        get => _deviceRecoveryMs;
        set
        {
            _deviceRecoveryMs = value;
            // Also pushes the new value to drivers that already exist, so the change takes effect
            // without re-adding devices.
            foreach (var device in _devices.Values)
            {
                device.Driver.DeviceRecoveryMs = value;
            }
        }
    }

    /// <summary>
    /// Delays in seconds before each reconnect attempt; from the fourth attempt on, the delay stays
    /// at 30.
    /// </summary>
    private static readonly int[] ReconnectBackoffSeconds = { 2, 5, 10, 30 };

    /// <summary>
    /// Does nothing if the channel name is unknown. Otherwise it marks the devices offline, raises
    /// ChannelDisconnected once, then loops close and open until the channel is open or the token
    /// is cancelled.
    /// </summary>
    private async Task TryReconnectChannelAsync(string channelName, List<ManagedDevice> devices, CancellationToken ct)
    {
        if (!_channels.TryGetValue(channelName, out var ctx)) return;

        foreach (var device in devices)
        {
            // Only devices that are not already Offline raise a status event.
            if (device.Status != DeviceStatus.Offline)
            {
                var old = device.Status;
                device.Status = DeviceStatus.Offline;
                DeviceStatusChanged?.Invoke(this, new DeviceStatusChangedEventArgs(
                    device.Info.Id, old, DeviceStatus.Offline));
            }
        }

        _logger?.LogWarning("通道 {Channel} 所有设备通信失败，开始自动重连", channelName);
        ChannelDisconnected?.Invoke(this, new ChannelEventArgs(
            channelName, $"通道 {channelName} 连接中断，正在尝试重连..."));

        int attempt = 0;
        while (!ct.IsCancellationRequested)
        {
            // Worked example: attempt 0 waits 2 s, 1 waits 5 s, 2 waits 10 s, 3 waits 30 s, and
            // attempt 7 uses Min(7, 3) = 3, which is also 30 s.
            int stepIdx = Math.Min(attempt, ReconnectBackoffSeconds.Length - 1);
            int delaySec = ReconnectBackoffSeconds[stepIdx];
            _logger?.LogInformation("通道 {Channel} 将在 {Delay}s 后第 {Attempt} 次重连", channelName, delaySec, attempt + 1);

            try
            {
                // The delay comes before the open, so even the first attempt waits 2 seconds.
                await Task.Delay(delaySec * 1000, ct);
            }
            catch (TaskCanceledException)
            {
                // On cancellation the loop ends without ChannelReconnected, and the devices stay
                // Offline.
                break;
            }

            try
            {
                // Closes first, ignoring errors, so that the open starts from a closed channel.
                try { await ctx.Channel.CloseAsync(); } catch { }
                await ctx.Channel.OpenAsync(ct);

                // If OpenAsync returns but the channel is still not open, no exception occurs; the
                // attempt counts as failed and the loop goes on.
                if (ctx.Channel.IsOpen)
                {
                    _logger?.LogInformation("通道 {Channel} 重连成功（第 {Attempt} 次尝试）", channelName, attempt + 1);
                    ChannelReconnected?.Invoke(this, new ChannelEventArgs(
                        channelName, $"通道 {channelName} 已恢复连接"));

                    // Resetting the counters gives each device three fresh failures before it goes
                    // Offline again. Status stays Offline until a successful read passes through
                    // ApplyDeviceData.
                    foreach (var device in devices)
                        device.ConsecutiveErrors = 0;

                    try { ctx.Channel.ClearBuffers(); } catch { }
                    break;
                }
            }
            catch (Exception ex)
            {
                _logger?.LogDebug("通道 {Channel} 第 {Attempt} 次重连失败: {Error}", channelName, attempt + 1, ex.Message);
            }

            attempt++;
        }
    }

    /// <summary>
    /// 释放资源
    /// </summary>
    public void Dispose()
    {
        _logger?.LogInformation("开始释放 DeviceManager...");

        // 1. 先停止所有轮询任务
        StopPolling();

        // 2. 并行释放所有通道（先停止命令队列再关闭通道）
        _logger?.LogDebug("开始释放 {Count} 个通道...", _channels.Count);
        // Each channel is disposed on its own thread-pool task, queue before channel. Select is
        // lazy, so the tasks actually start at the ToArray call below.
        var disposeTasks = _channels.Values.Select(ctx => Task.Run(() =>
        {
            try
            {
                ctx.CommandQueue.Dispose();
                ctx.Channel.Dispose();
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "通道 {Channel} 释放失败", ctx.Channel.Name);
            }
        }));

        // Waits at most 1 second for all of them together. Tasks still running after that continue
        // while the collections are cleared.
        if (!Task.WaitAll(disposeTasks.ToArray(), TimeSpan.FromSeconds(1)))
        {
            _logger?.LogWarning("部分通道释放超时");
        }

        _channels.Clear();
        _devices.Clear();
        _pollingCts?.Dispose();

        GC.SuppressFinalize(this);
        _logger?.LogInformation("DeviceManager 已释放");
    }

    /// <summary>
    /// 立即刷新单个设备数据（用于命令后更新UI）
    /// </summary>
    public async Task RefreshDeviceNowAsync(string deviceId, CancellationToken ct = default)
    {
        // A missing device or channel only logs a warning and returns; no failure is counted.
        var device = GetDevice(deviceId);
        if (device == null)
        {
            _logger?.LogWarning("刷新设备失败: 设备 {DeviceId} 不存在", deviceId);
            return;
        }

        if (!_channels.TryGetValue(device.Info.ChannelName, out var ctx))
        {
            _logger?.LogWarning("刷新设备失败: 通道 {Channel} 不存在", device.Info.ChannelName);
            return;
        }

        try
        {
            byte slaveAddr = device.Info.SlaveAddress;

            // Reads three consecutive holding registers starting at VoltageOutput, indexed below
            // as voltage, current and power, with a 100 ms timeout per queued request.
            var outputRegs = await ctx.CommandQueue.ExecuteAsync(
                async (channel, ctInternal) => await ctx.Modbus.ReadHoldingRegistersAsync(slaveAddr, SpsRegisters.VoltageOutput, 3, ctInternal),
                timeoutMs: 100, ct: ct);

            // A second queued request reads the single status register.
            var controlRegs = await ctx.CommandQueue.ExecuteAsync(
                async (channel, ctInternal) => await ctx.Modbus.ReadHoldingRegistersAsync(slaveAddr, SpsRegisters.SystemStatus, 1, ctInternal),
                timeoutMs: 100, ct: ct);

            // Decoding example: control = 0x0019 sets 0x0001 (output on), 0x0008 (constant
            // voltage) and 0x0010 (OCP), while remote lock, OVP and OTP are false.
            ushort control = controlRegs[0];

            // Raw register values are divided by 100; for example, 1250 becomes 12.50 V.
            var data = new SpsDeviceData
            {
                VoltageOutput = outputRegs[0] / 100.0,
                CurrentOutput = outputRegs[1] / 100.0,
                PowerOutput = outputRegs[2] / 100.0,
                IsOutputOn = (control & 0x0001) != 0,
                IsRemoteLocked = (control & 0x0002) != 0,
                RegulationMode = (control & 0x0008) != 0 ? RegulationMode.ConstantVoltage : RegulationMode.ConstantCurrent,
                IsOcpTriggered = (control & 0x0010) != 0,
                IsOvpTriggered = (control & 0x0020) != 0,
                IsOtpTriggered = (control & 0x0040) != 0,
                LastUpdated = DateTime.Now
            };

            _logger?.LogInformation("[用户命令] {Name}(地址{Addr}): V={V:F2}V, I={I:F3}A, 开关={On}, 时间={Time:HH:mm:ss.fff}",
                device.Info.DisplayName,
                device.Info.SlaveAddress,
                data.VoltageOutput,
                data.CurrentOutput,
                data.IsOutputOn,
                DateTime.Now);

            // Records the result as a successful read, so subscribers receive the data, status and
            // alarm events for it.
            ApplyDeviceData(device, data);

            _logger?.LogDebug("立即刷新设备 {DeviceId} 成功，已触发事件", deviceId);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "立即刷新设备 {DeviceId} 失败: {Error}", deviceId, ex.Message);
            // Any exception, including a timeout or cancellation of ct, counts as one read
            // failure.
            RecordDeviceFailure(device);
        }
    }

    /// <summary>
    /// 应用一次成功读取的数据：更新状态、清零错误计数并触发数据、状态与告警事件
    /// </summary>
    private void ApplyDeviceData(ManagedDevice device, SpsDeviceData data)
    {
        // Captured before the update so that a status change can be detected and reported.
        var oldStatus = device.Status;
        device.LatestData = data;
        // A triggered protection gives Error; otherwise Online. A device in Error returns to
        // Online on the first read without protection.
        device.Status = data.HasProtectionTriggered ? DeviceStatus.Error : DeviceStatus.Online;
        device.ConsecutiveErrors = 0;

        DeviceDataUpdated?.Invoke(this, new DeviceDataUpdatedEventArgs(device.Info.Id, data));

        if (oldStatus != device.Status)
        {
            DeviceStatusChanged?.Invoke(this, new DeviceStatusChangedEventArgs(
                device.Info.Id, oldStatus, device.Status));
        }

        if (data.HasProtectionTriggered)
        {
            // Dedup example: the first OVP read gives key "OVP", which differs from null, so an
            // alarm is raised. The next OVP read matches, so nothing is raised. OVP plus OCP gives
            // "OVP,OCP" and raises again.
            var alarmKey = BuildAlarmKey(data);
            if (alarmKey != device.LastAlarmKey)
            {
                device.LastAlarmKey = alarmKey;
                DeviceAlarm?.Invoke(this, new DeviceAlarmEventArgs(device.Info.Id, data));
            }
        }
        else
        {
            // Clearing the key means that a later protection raises a new alarm even if it matches
            // the previous one.
            device.LastAlarmKey = null;
        }
    }

    /// <summary>
    /// 记录一次读取失败：连续失败 3 次后设备离线
    /// </summary>
    private void RecordDeviceFailure(ManagedDevice device)
    {
        // Example: failures one and two leave the status unchanged. The third sets Offline and
        // raises an event. Further failures keep the device Offline without more events, because
        // the status no longer changes.
        device.ConsecutiveErrors++;
        if (device.ConsecutiveErrors >= 3)
        {
            var oldStatus = device.Status;
            device.Status = DeviceStatus.Offline;
            if (oldStatus != device.Status)
                DeviceStatusChanged?.Invoke(this, new DeviceStatusChangedEventArgs(
                    device.Info.Id, oldStatus, device.Status));
        }
    }

    /// <summary>
    /// 清空所有设备和通道
    /// </summary>
    public void Clear()
    {
        // Unlike Dispose, channels are disposed here one after another on the caller's thread, and
        // an exception from one propagates and skips the rest.
        StopPolling();
        _devices.Clear();
        foreach (var ctx in _channels.Values)
        {
            ctx.CommandQueue.Dispose();
            ctx.Channel.Dispose();
        }
        _channels.Clear();
        _logger?.LogInformation("设备管理器已清空");
    }

    /// <summary>
    /// 构建告警标识键（用于去重，同一组告警只推送一次）
    /// </summary>
    private static string BuildAlarmKey(SpsDeviceData data)
    {
        // The fixed order OVP, OCP, OTP means the same set of flags always produces the same key.
        var keys = new List<string>(3);
        if (data.IsOvpTriggered) keys.Add("OVP");
        if (data.IsOcpTriggered) keys.Add("OCP");
        if (data.IsOtpTriggered) keys.Add("OTP");
        return string.Join(",", keys);
    }
}

/// <summary>
/// 管理的设备
/// </summary>
public class ManagedDevice
{
    public DeviceInfo Info { get; }
    public SpsDeviceDriver Driver { get; }
    /// <summary>
    /// Set by DeviceManager to Online, Error or Offline; it starts at the enum's default value.
    /// </summary>
    public DeviceStatus Status { get; set; }
    public SpsDeviceData? LatestData { get; set; }
    /// <summary>
    /// Zeroed on every successful read, at StartPolling and after a reconnect; reaching three sets
    /// the device Offline.
    /// </summary>
    public int ConsecutiveErrors { get; set; }
    /// <summary>
    /// 上一次推送的告警标识（如 "OVP,OCP"），用于去重，避免持续保护时重复通知
    /// </summary>
    public string? LastAlarmKey { get; set; }

    public ManagedDevice(DeviceInfo info, SpsDeviceDriver driver)
    {
        Info = info;
        Driver = driver;
    }
}

/// <summary>
/// 通道上下文
/// </summary>
internal record ChannelContext(IChannel Channel, ModbusRtuClient Modbus, ChannelCommandQueue CommandQueue);

/// <summary>
/// Carries the device Id and the full data of one successful read.
/// </summary>
public class DeviceDataUpdatedEventArgs : EventArgs
{
    public string DeviceId { get; }
    public SpsDeviceData Data { get; }

    public DeviceDataUpdatedEventArgs(string deviceId, SpsDeviceData data)
    {
        DeviceId = deviceId;
        Data = data;
    }
}

/// <summary>
/// Raised only when the old and new status differ.
/// </summary>
public class DeviceStatusChangedEventArgs : EventArgs
{
    public string DeviceId { get; }
    public DeviceStatus OldStatus { get; }
    public DeviceStatus NewStatus { get; }

    public DeviceStatusChangedEventArgs(string deviceId, DeviceStatus oldStatus, DeviceStatus newStatus)
    {
        DeviceId = deviceId;
        OldStatus = oldStatus;
        NewStatus = newStatus;
    }
}

/// <summary>
/// Copies the three protection flags at construction, so it exposes only those flags, not the full
/// data object.
/// </summary>
public class DeviceAlarmEventArgs : EventArgs
{
    public string DeviceId { get; }
    public bool OvpTriggered { get; }
    public bool OcpTriggered { get; }
    public bool OtpTriggered { get; }

    public DeviceAlarmEventArgs(string deviceId, SpsDeviceData data)
    {
        DeviceId = deviceId;
        OvpTriggered = data.IsOvpTriggered;
        OcpTriggered = data.IsOcpTriggered;
        OtpTriggered = data.IsOtpTriggered;
    }
}

/// <summary>
/// Carries the channel name and a readable message for the channel disconnect and reconnect events.
/// </summary>
public class ChannelEventArgs : EventArgs
{
    public string ChannelName { get; }
    public string Message { get; }

    public ChannelEventArgs(string channelName, string message)
    {
        ChannelName = channelName;
        Message = message;
    }
}
