namespace SpsController.Core.Communication;

/// <summary>
/// 通道行为契约 - 所有通道类型的统一接口
/// </summary>
public interface IChannel : IDisposable
{
    /// <summary>
    /// 通道名称（唯一标识）
    /// </summary>
    string Name { get; }

    /// <summary>
    /// 是否已打开
    /// </summary>
    bool IsOpen { get; }

    /// <summary>
    /// 打开通道
    /// </summary>
    Task OpenAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// 关闭通道
    /// </summary>
    Task CloseAsync();

    /// <summary>
    /// 发送命令并接收响应
    /// </summary>
    /// <param name="data">发送的字节数据</param>
    /// <param name="expectedResponseLength">期望接收的响应长度</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>接收到的响应数据</returns>
    Task<byte[]> SendAndReceiveAsync(byte[] data, int expectedResponseLength, CancellationToken cancellationToken = default);

    /// <summary>
    /// 清空通道缓冲区（用于丢弃过时的通知或错误数据）
    /// </summary>
    void ClearBuffers();
}
