/*
 * Runs the polling loop for one channel. Each pass reads the channel's devices in turn through
 * their drivers, passes each result to ApplyDeviceData and each failure to RecordDeviceFailure,
 * then sleeps PollingIntervalMs. After a pass, if AutoReconnect is set and every device on the
 * channel has at least 3 consecutive errors, a reconnect is tried before the sleep. Cancelling the
 * token ends the loop between reads or during the sleep.
 */
using Microsoft.Extensions.Logging;

namespace SpsController.Core.Devices;

/// <summary>
/// 管理多个设备和通道 - 轮询部分
/// </summary>
public partial class DeviceManager
{
    /// <summary>
    /// 轮询一个通道上的所有设备（依次读取），直到取消；全部设备连续失败 3 次时自动重连
    /// </summary>
    private async Task PollChannelDevicesAsync(string channelName, List<ManagedDevice> devices, CancellationToken ct)
    {
        _logger?.LogDebug("通道 {Channel} 轮询任务已启动 ({Count} 个设备)", channelName, devices.Count);

        while (!ct.IsCancellationRequested)
        {
            foreach (var device in devices)
            {
                if (ct.IsCancellationRequested) break;

                try
                {
                    var data = await device.Driver.ReadDataAsync(ct);
                    ApplyDeviceData(device, data);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // This leaves only the foreach. The while condition then sees the cancelled
                    // token and ends the loop. A cancellation not caused by ct is handled as an
                    // ordinary device failure.
                    break;
                }
                catch (Exception ex)
                {
                    _logger?.LogDebug("轮询设备 {Name} 失败 (连续 {Count} 次): {Error}",
                        device.Info.DisplayName, device.ConsecutiveErrors + 1, ex.Message);
                    RecordDeviceFailure(device);
                }
            }

            // All returns true for an empty device list, so a channel with no devices tries to
            // reconnect on every pass.
            if (AutoReconnect && !ct.IsCancellationRequested && devices.All(d => d.ConsecutiveErrors >= 3))
            {
                await TryReconnectChannelAsync(channelName, devices, ct);
            }

            // Task.Delay throws when ct is cancelled. Catching it lets a stop during the sleep end
            // the loop quietly.
            try
            {
                await Task.Delay(PollingIntervalMs, ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }

        _logger?.LogDebug("通道 {Channel} 轮询任务已停止", channelName);
    }
}
