/*
 * Opens a serial port described by the config and performs request/response transactions on it. On
 * open, the port name is first resolved from a USB serial number or a VID/PID match through
 * UsbSerialPortHelper, with the stored name as the final fallback. SendAndReceiveAsync holds a
 * lock so that only one transaction runs at a time. Each transaction keeps at least 5 ms after the
 * previous one ended, discards stale bytes, writes the request, then polls until the expected byte
 * count arrives or the deadline passes. The target shrinks to 5 bytes when the second byte has its
 * top bit set.
 */
using Microsoft.Extensions.Logging;
using System.IO.Ports;

namespace SpsController.Core.Communication;

/// <summary>
/// 串口通道实现 - 用于连接 SPS 主机
/// </summary>
public class SerialChannel : IChannel, IDisposable
{
    private readonly SerialChannelConfig _config;
    private readonly ILogger? _logger;
    private SerialPort? _serialPort;

    public string Name => _config.Name;
    /// <summary>
    /// Reads false when the port was never opened or has been closed, because CloseAsync sets the
    /// field to null.
    /// </summary>
    public bool IsOpen => _serialPort?.IsOpen ?? false;

    /// <summary>
    /// 构造函数
    /// </summary>
    public SerialChannel(SerialChannelConfig config, ILogger? logger = null)
    {
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _logger = logger;
    }

    /// <summary>
    /// 打开串口
    /// </summary>
    public async Task OpenAsync(CancellationToken cancellationToken = default)
    {
        // Calling this again while the port is open does nothing.
        if (_serialPort?.IsOpen == true)
        {
            return; // 已打开
        }

        // SerialPort.Open is a blocking call, so it runs on the thread pool; the token only
        // prevents the work from starting, not an open already in progress.
        await Task.Run(() =>
        {
            // 解析端口名：优先通过 USB 序列号自动查找
            string portName = ResolvePortName();

            _serialPort = new SerialPort
            {
                PortName = portName,
                BaudRate = _config.BaudRate,
                DataBits = _config.DataBits,
                StopBits = _config.StopBits,
                Parity = _config.Parity,
                ReadTimeout = _config.TimeoutMs,
                WriteTimeout = _config.TimeoutMs
            };

            // If the port is missing or in use, Open throws and the exception reaches the caller
            // of OpenAsync.
            _serialPort.Open();
            _logger?.LogInformation("串口 {PortName} 已打开 (波特率: {BaudRate})", portName, _config.BaudRate);
        }, cancellationToken);
    }

    /// <summary>
    /// 关闭串口
    /// </summary>
    public Task CloseAsync()
    {
        // Close runs only if the port is open, but dispose and null always follow, so any later
        // send is rejected until the port is reopened.
        if (_serialPort?.IsOpen == true)
        {
            _serialPort.Close();
            _logger?.LogInformation("串口 {PortName} 已关闭", _serialPort.PortName);
        }

        _serialPort?.Dispose();
        _serialPort = null;

        return Task.CompletedTask;
    }

    // 两次事务之间的最小帧间间隔 (ms)
    private const int InterFrameDelayMs = 5;
    /// <summary>
    /// Serializes transactions on this channel even for callers that bypass the command queue.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);
    /// <summary>
    /// MinValue makes the first transaction skip the inter-frame wait.
    /// </summary>
    private DateTime _lastTransactionEnd = DateTime.MinValue;

    /// <summary>
    /// 发送命令并接收响应
    /// 实现帧间延迟、错误检测和快速响应优化
    /// </summary>
    public async Task<byte[]> SendAndReceiveAsync(byte[] data, int expectedResponseLength, CancellationToken cancellationToken = default)
    {
        if (_serialPort == null || !_serialPort.IsOpen)
        {
            throw new InvalidOperationException("串口未打开");
        }

        await _lock.WaitAsync(cancellationToken);
        try
        {
            // 帧间延迟(确保距离上一次发送至少 5ms)
            var elapsed = (DateTime.UtcNow - _lastTransactionEnd).TotalMilliseconds;
            // If the previous transaction ended 2 ms ago, this waits the remaining 3 ms.
            if (elapsed < InterFrameDelayMs)
            {
                await Task.Delay(InterFrameDelayMs - (int)elapsed, cancellationToken);
            }

            // 清空读取缓冲区 (丢弃可能残留的Notification/错误等)
            _serialPort.DiscardInBuffer();
            // Discarding leftover input ensures that the bytes read below belong to this request's
            // reply.
            _serialPort.DiscardOutBuffer();

            // 发送命令
            var txStart = DateTime.UtcNow;
            // Write blocks for up to WriteTimeout; a timeout exception reaches the caller.
            _serialPort.Write(data, 0, data.Length);
            var txDuration = (DateTime.UtcNow - txStart).TotalMilliseconds;
            _logger?.LogDebug("TX [{Port}]: {Data} (耗时: {Duration}ms)",
                _serialPort.PortName, BitConverter.ToString(data), txDuration);

            // 读取响应（支持动态长度）
            var rxStart = DateTime.UtcNow;
            int targetLength = expectedResponseLength;
            var response = new byte[expectedResponseLength];
            int offset = 0;
            // The deadline starts after the write; ReadTimeout plays no part here because Read is
            // only called when bytes are waiting.
            var deadline = DateTime.UtcNow.AddMilliseconds(_config.TimeoutMs);

            // 关键优化: 统计真正的等待时间而非轮询次数
            var waitStartTime = DateTime.UtcNow;
            int fastLoopCount = 0;
            int slowLoopCount = 0;

            while (offset < targetLength)
            {
                if (DateTime.UtcNow > deadline)
                {
                    throw new TimeoutException($"读取串口 {_serialPort.PortName} 超时，已收到 {offset}/{targetLength} 字节");
                }

                cancellationToken.ThrowIfCancellationRequested();

                if (_serialPort.BytesToRead > 0)
                {
                    // Reads no more than what is waiting and what is still missing, so surplus
                    // bytes stay in the driver buffer until the next transaction discards them.
                    int read = _serialPort.Read(response, offset, Math.Min(targetLength - offset, _serialPort.BytesToRead));
                    offset += read;
                    // 重置等待时间计数器
                    waitStartTime = DateTime.UtcNow;

                    // 判定是否为异常响应: 第2字节最高位为 1 说明 SPS 返回了错误 → 提前截断为 5 字节
                    if (offset >= 2 && (response[1] & 0x80) != 0 && targetLength > 5)
                    {
                        // With 8 bytes expected, once the second byte arrives with value 0x83 the
                        // target becomes 5, and a 5-byte array is returned. When 5 or fewer bytes
                        // are expected, the target never changes.
                        targetLength = 5; // error code 是第5字节 (index 4)
                    }
                }
                else
                {
                    // 前1.5ms 快速轮询
                    // 超过1.5ms 后执行 1ms 延迟，防止狂占资源
                    var waitMs = (DateTime.UtcNow - waitStartTime).TotalMilliseconds;
                    // For the first 1.5 ms after the start or the last data, the loop spins
                    // without awaiting; after that, each pass yields for 1 ms.
                    if (waitMs < 1.5)
                    {
                        fastLoopCount++;
                    }
                    else
                    {
                        slowLoopCount++;
                        await Task.Delay(1, cancellationToken);
                    }
                }
            }

            // Updated only when a reply completes; a timeout or cancellation leaves the previous
            // end time in place.
            _lastTransactionEnd = DateTime.UtcNow;

            var rxDuration = (DateTime.UtcNow - rxStart).TotalMilliseconds;
            _logger?.LogDebug("RX [{Port}]: {Data} (耗时: {Duration}ms, 快速轮询: {Fast}次, 延迟等待: {Slow}次)",
                _serialPort.PortName, BitConverter.ToString(response, 0, offset), rxDuration,
                fastLoopCount, slowLoopCount);

            // 返回实际读取的数据 (错误响应时截短)
            return offset < expectedResponseLength
                ? response[..offset]
                : response;
        }
        finally
        {
            // Released on every path, including timeouts and cancellation.
            _lock.Release();
        }
    }

    /// <summary>
    /// 解析实际端口名
    /// 优先通过 UsbDeviceSerialNumber 查找当前端口名，
    /// 找不到时回退到 VidPid 匹配或存储的 PortName。
    /// </summary>
    private string ResolvePortName()
    {
        // Lookup by serial number is attempted only when one is configured; otherwise the stored
        // PortName is used directly.
        if (!string.IsNullOrEmpty(_config.UsbDeviceSerialNumber))
        {
            if (UsbSerialPortHelper.IsCacheReady)
            {
                // WMI 缓存已就绪 → 按序列号查找
                string? resolved = UsbSerialPortHelper.FindPortBySerialNumber(_config.UsbDeviceSerialNumber);
                if (resolved != null)
                {
                    // A remapped name is only logged; the config keeps the old PortName, so the
                    // lookup is repeated on every open.
                    if (resolved != _config.PortName)
                    {
                        _logger?.LogInformation("USB序列号 {Serial} 端口映射: {OldPort} → {NewPort}",
                            _config.UsbDeviceSerialNumber, _config.PortName, resolved);
                    }
                    return resolved;
                }

                // WMI 缓存就绪但未匹配 → VidPid 回退 → 最终回退 PortName
                string? vidPidResolved = TryResolveByVidPid();
                if (vidPidResolved != null)
                    return vidPidResolved;

                _logger?.LogWarning("WMI 未找到序列号 {Serial}，回退使用 {Port}",
                    _config.UsbDeviceSerialNumber, _config.PortName);
            }
            else
            {
                // WMI 缓存未就绪 → 乐观使用配置中存储的 PortName
                if (!string.IsNullOrEmpty(_config.PortName))
                {
                    _logger?.LogDebug("WMI缓存未就绪，乐观使用存储端口名 {Port}", _config.PortName);
                    return _config.PortName;
                }

                // PortName 也为空 → 直接按序列号查找
                var fallbackResolved = UsbSerialPortHelper.FindPortBySerialNumber(_config.UsbDeviceSerialNumber);
                if (fallbackResolved != null)
                    return fallbackResolved;

                string? vidPidResolved = TryResolveByVidPid();
                if (vidPidResolved != null)
                    return vidPidResolved;
            }
        }

        // 最终回退: 使用存储的 PortName
        if (string.IsNullOrEmpty(_config.PortName))
        {
            // Thrown only when every lookup gave nothing and no port name is stored.
            throw new InvalidOperationException("未配置串口名称且无法通过USB序列号自动解析");
        }

        return _config.PortName;
    }

    /// <summary>
    /// 尝试通过 VidPid 回退匹配（精确匹配失败时调用）
    /// </summary>
    private string? TryResolveByVidPid()
    {
        // Without a configured VID/PID there is no fallback, and null is returned.
        if (string.IsNullOrEmpty(_config.UsbVidPid)) return null;

        // 配置格式 "1A86:55D3" 转为设备 ID 中的 "VID_1A86&PID_55D3" 形式再比较
        var ports = UsbSerialPortHelper.FindPortsByVidPid("VID_" + _config.UsbVidPid.Replace(":", "&PID_"));
        // A single match is required; zero matches, or several (for example two identical
        // adapters), yield null so the caller falls back.
        if (ports.Count == 1)
        {
            _logger?.LogInformation("USB序列号未找到，VidPid {VidPid} 唯一匹配 → {Port}",
                _config.UsbVidPid, ports[0].PortName);
            return ports[0].PortName;
        }
        return null;
    }

    /// <summary>
    /// 清空通道缓冲区
    /// </summary>
    public void ClearBuffers()
    {
        // Does nothing when the port is closed; a failure is logged and not thrown.
        if (_serialPort?.IsOpen == true)
        {
            try
            {
                _serialPort.DiscardInBuffer();
                _serialPort.DiscardOutBuffer();
                _logger?.LogDebug("串口 {PortName} 缓冲区已清空", _serialPort.PortName);
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "清空串口 {PortName} 缓冲区失败", _serialPort.PortName);
            }
        }
    }

    /// <summary>
    /// 释放资源
    /// </summary>
    public void Dispose()
    {
        // CloseAsync completes synchronously, so blocking on it here cannot wait on other work.
        CloseAsync().GetAwaiter().GetResult();
        _lock.Dispose();
        GC.SuppressFinalize(this);
    }
}
