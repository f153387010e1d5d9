/*
 * Connects a TcpClient to the configured host and port and exchanges request/response frames over
 * its stream. SendAndReceiveAsync holds a lock while it drains pending bytes, writes the request,
 * then reads until the expected length arrives. Reads are bounded by a deadline and by a linked
 * cancellation token, so a silent peer produces a TimeoutException. Like the serial channel, it
 * stops at 5 bytes when the second byte has its top bit set.
 */
using Microsoft.Extensions.Logging;
using System.Net.Sockets;

namespace SpsController.Core.Communication;

/// <summary>
/// TCP通道实现 - 用于连接网络设备
/// </summary>
public class TcpChannel : IChannel, IDisposable
{
    private readonly TcpChannelConfig _config;
    private readonly ILogger? _logger;
    private TcpClient? _tcpClient;
    private NetworkStream? _stream;

    public string Name => _config.Name;
    /// <summary>
    /// Connected reflects the socket state as of the last I/O, so a dropped peer can still read as
    /// open until an operation fails.
    /// </summary>
    public bool IsOpen => _tcpClient?.Connected ?? false;

    /// <summary>
    /// 构造函数
    /// </summary>
    public TcpChannel(TcpChannelConfig config, ILogger? logger = null)
    {
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _logger = logger;
    }

    /// <summary>
    /// 打开TCP连接
    /// </summary>
    public async Task OpenAsync(CancellationToken cancellationToken = default)
    {
        if (_tcpClient?.Connected == true)
        {
            return; // 已连接
        }

        // A client left from a failed connect or a dropped peer is released before it is replaced.
        _tcpClient?.Dispose();
        // These timeouts govern synchronous socket calls; the asynchronous reads below rely on the
        // cancellation token instead.
        _tcpClient = new TcpClient
        {
            ReceiveTimeout = _config.TimeoutMs,
            SendTimeout = _config.TimeoutMs
        };

        // If the connect fails, the exception reaches the caller and the unconnected client stays
        // in the field until the next OpenAsync disposes it.
        await _tcpClient.ConnectAsync(_config.Host, _config.Port, cancellationToken);
        _stream = _tcpClient.GetStream();

        _logger?.LogInformation("TCP连接已建立: {Host}:{Port}", _config.Host, _config.Port);
    }

    /// <summary>
    /// 关闭TCP连接
    /// </summary>
    public Task CloseAsync()
    {
        // Disposes the stream, then the client; the close message is logged even if nothing was
        // open.
        _stream?.Dispose();
        _stream = null;

        _tcpClient?.Dispose();
        _tcpClient = null;

        _logger?.LogInformation("TCP连接已关闭: {Host}:{Port}", _config.Host, _config.Port);
        return Task.CompletedTask;
    }

    private readonly SemaphoreSlim _lock = new(1, 1);

    /// <summary>
    /// 发送命令并接收响应 (支持动态长度读取以处理Notification和错误响应)
    /// </summary>
    public async Task<byte[]> SendAndReceiveAsync(byte[] data, int expectedResponseLength, CancellationToken cancellationToken = default)
    {
        // A stream and a connected client are both required.
        if (_stream == null || _tcpClient?.Connected != true)
        {
            throw new InvalidOperationException("TCP连接未建立");
        }

        await _lock.WaitAsync(cancellationToken);
        try
        {
            // 在发送前清空可能存在的异步通知残余
            if (_stream.DataAvailable)
            {
                // Sized to the bytes pending right now; one ReadAsync may return fewer than that.
                var garbage = new byte[_tcpClient.Available];
                await _stream.ReadAsync(garbage, cancellationToken);
            }

            // 发送命令
            await _stream.WriteAsync(data, cancellationToken);
            _logger?.LogDebug("TX [{Host}:{Port}]: {Data}", _config.Host, _config.Port, BitConverter.ToString(data));

            // 读取响应（支持动态长度）
            int targetLength = expectedResponseLength;
            // Stays at the expected size; an error reply only lowers the target.
            var response = new byte[expectedResponseLength];
            int offset = 0;
            var deadline = DateTime.UtcNow.AddMilliseconds(_config.TimeoutMs);
            // A read with no data never returns by itself, so the deadline also cancels it.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutCts.CancelAfter(_config.TimeoutMs);

            while (offset < targetLength)
            {
                if (DateTime.UtcNow > deadline)
                {
                    throw new TimeoutException($"读取 {_config.Host}:{_config.Port} 超时，已收到 {offset}/{targetLength} 字节");
                }

                // The caller's own cancellation is checked apart from the timeout, so it surfaces
                // as OperationCanceledException rather than TimeoutException.
                cancellationToken.ThrowIfCancellationRequested();

                int read;
                try
                {
                    read = await _stream.ReadAsync(response.AsMemory(offset, targetLength - offset), timeoutCts.Token);
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    throw new TimeoutException($"读取 {_config.Host}:{_config.Port} 超时，已收到 {offset}/{targetLength} 字节");
                }
                // A zero-byte read means the peer closed the connection.
                if (read == 0)
                {
                    throw new IOException("TCP连接已断开");
                }
                offset += read;

                // 预判是否为错误响应: 第2字节最高位为 1 说明 SPS 返回了错误 → 提前截断为 5 字节
                if (offset >= 2 && (response[1] & 0x80) != 0 && targetLength > 5)
                {
                    targetLength = 5; // error code 是第5字节 (index 4)
                }
            }

            _logger?.LogDebug("RX [{Host}:{Port}]: {Data}", _config.Host, _config.Port, BitConverter.ToString(response, 0, offset));

            // A shortened reply is returned as a trimmed copy of the buffer.
            return offset < expectedResponseLength
                ? response[..offset]
                : response;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// 清空通道缓冲区
    /// 从 TCP 流中读取并丢弃所有待读取的数据
    /// </summary>
    public void ClearBuffers()
    {
        // Drains only the bytes pending at this moment, using a single read.
        if (_stream?.DataAvailable == true && _tcpClient?.Connected == true)
        {
            try
            {
                var buffer = new byte[_tcpClient.Available];
                _stream.Read(buffer, 0, buffer.Length);
                _logger?.LogDebug("TCP连接 {Host}:{Port} 缓冲区已清空", _config.Host, _config.Port);
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "清空TCP连接 {Host}:{Port} 缓冲区失败", _config.Host, _config.Port);
            }
        }
    }

    /// <summary>
    /// 释放资源
    /// </summary>
    public void Dispose()
    {
        // CloseAsync completes synchronously, so blocking on it here does not deadlock.
        CloseAsync().GetAwaiter().GetResult();
        _lock.Dispose();
        GC.SuppressFinalize(this);
    }
}
