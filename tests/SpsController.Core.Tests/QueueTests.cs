/*
 * Exercises ChannelCommandQueue with FixedReplyChannel, whose replies are never used, since each
 * command is a delegate given the channel and a token. The tests cover one-at-a-time execution,
 * priority order, cancellation before a command runs, per-command timeout, exception passing and
 * Dispose.
 */
using SpsController.Core.Communication;

namespace SpsController.Core.Tests;

public class QueueTests
{
    [Fact]
    public async Task Runs_one_command_at_a_time_with_higher_priority_first()
    {
        using var queue = new ChannelCommandQueue(new FixedReplyChannel());
        var gate = new TaskCompletionSource();
        int running = 0, maxRunning = 0;
        var order = new List<string>();
        Func<IChannel, CancellationToken, Task<int>> Command(string name, Task? hold = null) => async (_, _) =>
        {
            maxRunning = Math.Max(maxRunning, Interlocked.Increment(ref running));
            if (hold != null) await hold;
            await Task.Delay(5);
            lock (order) order.Add(name);
            Interlocked.Decrement(ref running);
            return 0;
        };

        // The first command blocks on gate, so low and high are both queued when it is released.
        // Higher priority numbers run first.
        var first = queue.ExecuteAsync(Command("first", gate.Task));
        await Stand.WaitFor(() => running == 1);
        var low = queue.ExecuteAsync(Command("low"), priority: 1);
        var high = queue.ExecuteAsync(Command("high"), priority: 9);
        gate.SetResult();
        await Task.WhenAll(first, low, high);

        Assert.Equal(["first", "high", "low"], order);
        // maxRunning stays 1 only if no command starts before the previous one has finished.
        Assert.Equal(1, maxRunning);
    }

    [Fact]
    public async Task The_caller_continues_off_the_queue_so_later_commands_still_run()
    {
        using var queue = new ChannelCommandQueue(new FixedReplyChannel());
        var release = new ManualResetEventSlim();
        // After its command completes, the caller blocks its thread on release. If that
        // continuation ran on the queue's worker, the second command below would never run and the
        // 2 s bound would fail the test.
        var caller = Task.Run(async () => { await queue.ExecuteAsync((_, _) => Task.FromResult(1)); release.Wait(); });
        await Task.Delay(50);

        Assert.Equal(2, await queue.ExecuteAsync((_, _) => Task.FromResult(2)).WaitAsync(TimeSpan.FromSeconds(2)));
        release.Set();
        await caller;
    }

    [Fact]
    public async Task A_command_cancelled_while_queued_never_runs()
    {
        using var queue = new ChannelCommandQueue(new FixedReplyChannel());
        var gate = new TaskCompletionSource<int>();
        var blocker = queue.ExecuteAsync((_, _) => gate.Task);
        using var cts = new CancellationTokenSource();
        bool ran = false;
        // This command is queued behind blocker, so cancelling the token now removes it before it
        // can start.
        var cancelled = queue.ExecuteAsync((_, _) => { ran = true; return Task.FromResult(0); }, cancellationToken: cts.Token);

        cts.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => cancelled);
        gate.SetResult(1);
        await blocker;
        // This later command completes only after the queue has passed the cancelled entry, so ran
        // is final by then.
        await queue.ExecuteAsync((_, _) => Task.FromResult(0));
        Assert.False(ran);
    }

    [Fact]
    public async Task The_caller_gets_the_command_exception_and_a_timeout_ends_a_slow_command()
    {
        using var queue = new ChannelCommandQueue(new FixedReplyChannel());
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            queue.ExecuteAsync<int>((_, _) => throw new InvalidDataException()));

        // The 100 ms timeout cancels the token handed to the command, ending its 5 s delay.
        var slow = queue.ExecuteAsync(async (_, ct) => { await Task.Delay(5000, ct); return 1; }, timeoutMs: 100, ct: default);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => slow.WaitAsync(TimeSpan.FromSeconds(2)));
        // The queue keeps serving commands after a timed-out one.
        Assert.Equal(2, await queue.ExecuteAsync((_, _) => Task.FromResult(2)));
    }

    [Fact]
    public async Task Dispose_ends_the_commands_still_waiting_in_the_queue()
    {
        var queue = new ChannelCommandQueue(new FixedReplyChannel());
        bool started = false;
        var running = queue.ExecuteAsync(async (_, _) => { started = true; await Task.Delay(200); return 1; });
        await Stand.WaitFor(() => started);
        // Queued while the first command is still inside its 200 ms delay, so Dispose finds it
        // waiting.
        var waiting = queue.ExecuteAsync((_, _) => Task.FromResult(2));

        queue.Dispose();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => waiting.WaitAsync(TimeSpan.FromSeconds(2)));
    }
}
