namespace SpsController.Core.Communication;

/// <summary>
/// 队列中的命令包装
/// </summary>
internal class QueuedCommand
{
    /// <summary>
    /// 执行函数 (接收通道和取消令牌)
    /// </summary>
    public required Func<IChannel, CancellationToken, Task> ExecuteFunc { get; init; }

    /// <summary>
    /// 关联的取消令牌
    /// </summary>
    public CancellationToken CancellationToken { get; init; }
}
