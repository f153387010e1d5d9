/*
 * Runs commands against one channel strictly one at a time, in priority order. ExecuteAsync wraps
 * each caller's delegate so that its outcome lands in a completion source, then enqueues it under
 * a lock. A single background loop, started in the constructor, waits on a counting semaphore,
 * dequeues one command and runs it. The priority queue is shared between callers and that loop,
 * and the queue lock guards it. Dispose cancels the shutdown token, which ends the loop and
 * cancels callers still waiting, and frees the synchronization objects only once the loop has
 * stopped.
 */
using Microsoft.Extensions.Logging;
using System.Diagnostics;

namespace SpsController.Core.Communication;

/// <summary>
/// 每通道命令队列 - 确保同一通道的串行操作
/// </summary>
public class ChannelCommandQueue : IDisposable
{
    private readonly IChannel _channel;
    private readonly ILogger? _logger;
    /// <summary>
    /// PriorityQueue dequeues the lowest key first, which is why keys are stored as negated
    /// priorities.
    /// </summary>
    private readonly PriorityQueue<QueuedCommand, int> _priorityQueue = new();
    private readonly SemaphoreSlim _queueLock = new(1, 1);
    /// <summary>
    /// Holds one permit per enqueued command; Dispose adds one more permit that has no command
    /// behind it, to wake the loop.
    /// </summary>
    private readonly SemaphoreSlim _itemAvailable = new(0);
    private readonly CancellationTokenSource _shutdownCts = new();
    private readonly Task _processorTask;
    /// <summary>
    /// Set only by Dispose; ExecuteAsync checks it before enqueuing anything.
    /// </summary>
    private bool _isDisposed;

    public ChannelCommandQueue(IChannel channel, ILogger? logger = null)
    {
        _channel = channel ?? throw new ArgumentNullException(nameof(channel));
        _logger = logger;
        // The processor loop starts at once and runs until the shutdown token is cancelled.
        _processorTask = Task.Run(ProcessCommandsAsync);
    }

    /// <summary>
    /// 执行命令 (带统一取消支持 + 优先级)
    /// </summary>
    public async Task<T> ExecuteAsync<T>(
        Func<IChannel, CancellationToken, Task<T>> commandFunc,
        int priority = 0,
        CancellationToken cancellationToken = default)
    {
        if (_isDisposed) throw new ObjectDisposedException(nameof(ChannelCommandQueue));

        // The caller awaits this source rather than the command itself, so a cancel can complete
        // it while the command is still queued or running. Its continuations run off the processor,
        // so the caller's own code never holds up the queue.
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);

        var queuedCommand = new QueuedCommand
        {
            ExecuteFunc = async (channel, ct) =>
            {
                // Every outcome of the command becomes the state of tcs, so the wrapper itself
                // returns normally to the processor loop.
                try
                {
                    var result = await commandFunc(channel, ct);
                    tcs.TrySetResult(result);
                }
                catch (OperationCanceledException)
                {
                    // Any OperationCanceledException is reported with the caller's token,
                    // including one raised by the timeout token of the overload below.
                    tcs.TrySetCanceled(cancellationToken);
                }
                catch (Exception ex)
                {
                    tcs.TrySetException(ex);
                }
            },
            CancellationToken = cancellationToken
        };

        // 加入队列
        await _queueLock.WaitAsync(cancellationToken);
        // If the caller's token is already cancelled, the WaitAsync above throws and nothing is
        // enqueued.
        try
        {
            // Priority 10 gets key -10 and runs before priority 0 (key 0); PriorityQueue gives no
            // fixed order among equal priorities.
            _priorityQueue.Enqueue(queuedCommand, -priority);
            // Released inside the lock after Enqueue, so each permit the loop takes is matched by
            // an item already in the queue.
            _itemAvailable.Release();
        }
        finally
        {
            _queueLock.Release();
        }

        // 监听取消请求
        using var registration = cancellationToken.Register(() => tcs.TrySetCanceled(cancellationToken));
        // Dispose stops the processor, so a command still waiting would never run: its caller is
        // cancelled then.
        using var shutdownRegistration = _shutdownCts.Token.Register(() => tcs.TrySetCanceled());

        return await tcs.Task;
    }

    /// <summary>
    /// 执行命令 (带超时：超时从命令在通道上开始执行时计起，排队等待不计入；超时后与取消相同，命令被中止。
    /// 排队期间 ct 仍可取消命令)
    /// </summary>
    public Task<T> ExecuteAsync<T>(
        Func<IChannel, CancellationToken, Task<T>> commandFunc,
        int timeoutMs,
        CancellationToken ct,
        int priority = 0)
    {
        return ExecuteAsync(async (channel, token) =>
        {
            // The linked token fires either when the queue's token is cancelled or when the timer
            // expires; disposing it at the end of the command stops the timer.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(token);
            timeoutCts.CancelAfter(timeoutMs);
            return await commandFunc(channel, timeoutCts.Token);
        }, priority, ct);
    }

    private async Task ProcessCommandsAsync()
    {
        _logger?.LogDebug("通道 {Channel} 命令队列处理器已启动", _channel.Name);

        while (!_shutdownCts.Token.IsCancellationRequested)
        {
            try
            {
                // 等待直到有项目可用 (或被取消)
                await _itemAvailable.WaitAsync(_shutdownCts.Token);

                QueuedCommand? cmd = null;

                // 安全地出队
                await _queueLock.WaitAsync(_shutdownCts.Token);
                try
                {
                    // The Count check is needed because the extra permit from Dispose has no
                    // command behind it.
                    if (_priorityQueue.Count > 0)
                    {
                        cmd = _priorityQueue.Dequeue();
                    }
                }
                finally
                {
                    _queueLock.Release();
                }

                if (cmd != null)
                {
                    // A command cancelled while it was queued is dropped without running; its
                    // caller was already completed by its cancellation registration.
                    if (cmd.CancellationToken.IsCancellationRequested)
                    {
                        _logger?.LogDebug("命令已取消，跳过执行");
                        continue;
                    }

                    // 执行命令
                    int queueLength = _priorityQueue.Count;
                    // Only execution is timed, not the time spent in the queue.
                    var sw = Stopwatch.StartNew();

                    try
                    {
                        await cmd.ExecuteFunc(_channel, cmd.CancellationToken);
                        sw.Stop();

                        // Commands that take longer than 500 ms are logged as slow.
                        if (sw.ElapsedMilliseconds > 500)
                        {
                            _logger?.LogWarning(
                                "通道 {Channel}: 命令执行耗时 {Duration}ms (队列剩余: {Queue})",
                                _channel.Name, sw.ElapsedMilliseconds, queueLength);
                        }
                    }
                    catch (Exception ex)
                    {
                        sw.Stop();
                        _logger?.LogWarning(ex,
                            "通道 {Channel}: 命令执行失败 (耗时: {Duration}ms, 队列剩余: {Queue}): {Message}",
                            _channel.Name, sw.ElapsedMilliseconds, queueLength, ex.Message);
                    }

                    // The 5 ms pause follows only executed commands, because skipped ones
                    // `continue` past it; a shutdown during the pause ends the loop.
                    await Task.Delay(5, _shutdownCts.Token); // 序列命令间延迟
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation of any shutdown-token wait lands here and ends the loop.
                break;
            }
        }

        _logger?.LogDebug("通道 {Channel} 命令队列处理器已停止", _channel.Name);
    }

    public void Dispose()
    {
        if (_isDisposed) return;

        _logger?.LogDebug("开始释放通道 {Channel} 的命令队列...", _channel.Name);

        _isDisposed = true;
        // Cancelling makes pending shutdown registrations cancel their callers and makes the
        // loop's waits throw.
        _shutdownCts.Cancel();

        // 释放信号量以解除 WaitAsync 阻塞
        try { _itemAvailable.Release(); } catch { }

        // A command that ignores its token can keep the loop running past this 500 ms wait.
        try
        {
            // 同步等待处理器线程停止 (短超时)
            if (_processorTask.Wait(TimeSpan.FromMilliseconds(500)))
            {
                _logger?.LogDebug("通道 {Channel} 命令队列已正常停止", _channel.Name);
            }
            else
            {
                _logger?.LogWarning("通道 {Channel} 命令队列停止超时", _channel.Name);
                // The processor still runs its command and then reads the token source, so what it
                // uses is not disposed under it.
                return;
            }
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "通道 {Channel} 命令队列停止异常: {Error}", _channel.Name, ex.Message);
        }

        // Reached only after the loop has stopped, so none of these objects is in use.
        _shutdownCts.Dispose();
        _queueLock.Dispose();
        _itemAvailable.Dispose();

        GC.SuppressFinalize(this);
    }
}
