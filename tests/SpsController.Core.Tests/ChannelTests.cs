/*
 * Checks the channel layer directly. It covers which channel type the factory builds for each
 * config, and how the TCP channel returns replies, times out and reports a closed peer, with the
 * simulator as the far end.
 */
using SpsController.Core.Communication;
using SpsController.Stubs;

namespace SpsController.Core.Tests;

public class ChannelTests
{
    // Read of two registers at 0 from slave 1, and the same with a register past 89.
    static readonly byte[] ReadOk = [0x01, 0x03, 0x00, 0x00, 0x00, 0x02, 0xC4, 0x0B];
    static readonly byte[] ReadBad = [0x01, 0x03, 0x00, 0x64, 0x00, 0x02, 0x85, 0xD4];

    [Fact]
    public void Factory_makes_the_configured_channel()
    {
        Assert.IsType<SerialChannel>(ChannelFactory.Create(new SerialChannelConfig { PortName = "/dev/null" }));
        Assert.IsType<TcpChannel>(ChannelFactory.Create(new TcpChannelConfig()));
        Assert.Throws<NotSupportedException>(() => ChannelFactory.Create(new ScpiLanChannelConfig()));
    }

    [Fact]
    public async Task Tcp_reads_a_full_reply_and_cuts_an_error_reply_to_five_bytes()
    {
        using var sim = new SpsSimulator([1]);
        sim[1, 0] = 1234;
        using var channel = Stand.Tcp(sim.StartTcp(0));
        await channel.OpenAsync();

        var reply = await channel.SendAndReceiveAsync(ReadOk, 9);
        // Register 0 holds 1234, which is 0x04D2. The reply is therefore slave 1, function 3 and a
        // byte count of 4, then 04 D2 and 00 00 for the second register.
        Assert.Equal(new byte[] { 0x01, 0x03, 0x04, 0x04, 0xD2, 0x00, 0x00 }, reply[..7]);

        var error = await channel.SendAndReceiveAsync(ReadBad, 9);
        Assert.Equal(new byte[] { 0x01, 0x83, 0x02 }, error[..3]);
        // An exception reply is shorter than the 9 bytes asked for: slave, function with its top
        // bit set, exception code and two CRC bytes.
        Assert.Equal(5, error.Length);
    }

    [Fact]
    public async Task Tcp_times_out_when_nothing_answers_and_throws_IOException_when_the_peer_closes()
    {
        // The simulator only answers slave 2, so requests to slave 1 go unanswered. It is not in a
        // using because it is disposed by hand below to close the connection.
        var sim = new SpsSimulator([2]);
        using var channel = Stand.Tcp(sim.StartTcp(0), timeoutMs: 200);
        await channel.OpenAsync();
        await Assert.ThrowsAsync<TimeoutException>(() => channel.SendAndReceiveAsync(ReadOk, 9));

        sim.Dispose();
        await Assert.ThrowsAsync<IOException>(() => channel.SendAndReceiveAsync(ReadOk, 9));
    }
}
