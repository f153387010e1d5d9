namespace SpsController.Core.Communication;

/// <summary>
/// 通信通道抽象（串口 / TCP 等）。
/// </summary>
public interface IChannel : IDisposable
{
    /// <summary>
    /// Implementations share one request/response contract regardless of transport.
    /// </summary>
    string Name { get; }
    bool IsOpen { get; }
    Task OpenAsync(CancellationToken cancellationToken = default);
    Task CloseAsync();
    Task<byte[]> SendAndReceiveAsync(byte[] data, int expectedResponseLength, CancellationToken cancellationToken = default);
    void ClearBuffers();
}
