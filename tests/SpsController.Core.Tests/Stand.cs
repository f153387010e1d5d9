/*
 * Shared helpers for the tests: TCP channels and a DeviceManager wired to the simulator, a polling
 * wait, and a channel with a canned reply. The assembly attribute makes test classes run one after
 * another.
 */
using SpsController.Core.Communication;
using SpsController.Core.Devices;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SpsController.Core.Tests;

/// <summary>Joins the library to the stand-in on 127.0.0.1 as a caller does.</summary>
internal static class Stand
{
    public static TcpChannel Tcp(int port, int timeoutMs = 3000) =>
        new(new TcpChannelConfig { Name = "bus", Host = "127.0.0.1", Port = port, TimeoutMs = timeoutMs });

    public static async Task<DeviceManager> ManagerAsync(IChannel channel, params byte[] addresses)
    {
        // 20 ms polling keeps the tests quick, and a zero recovery time lets reads follow writes
        // at once. Addresses map to ids such as 7 to "sps7".
        var manager = new DeviceManager { PollingIntervalMs = 20, DeviceRecoveryMs = 0 };
        await manager.AddChannelAsync("bus", channel);
        foreach (var address in addresses)
            manager.AddDevice(new DeviceInfo { Id = $"sps{address}", DisplayName = $"SPS {address}", ChannelName = "bus", SlaveAddress = address });
        return manager;
    }

    public static async Task WaitFor(Func<bool> condition, int seconds = 5)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            // Checks every 10 ms and throws once the deadline passes, so a condition that is never
            // reached fails the test instead of hanging it.
            if (DateTime.UtcNow > deadline) throw new TimeoutException("condition not reached");
            await Task.Delay(10);
        }
    }
}

/// <summary>A channel that answers every request with the same bytes.</summary>
internal sealed class FixedReplyChannel(params byte[] reply) : IChannel
{
    public string Name => "fixed";
    public bool IsOpen => true;
    public Task OpenAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
    public Task CloseAsync() => Task.CompletedTask;
    /// <summary>
    /// Ignores the request and expected length. With no arguments the reply is an empty array.
    /// </summary>
    public Task<byte[]> SendAndReceiveAsync(byte[] data, int expectedResponseLength, CancellationToken cancellationToken = default) => Task.FromResult(reply);
    public void ClearBuffers() { }
    public void Dispose() { }
}
