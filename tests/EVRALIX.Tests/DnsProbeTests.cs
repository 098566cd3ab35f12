using System.Net;
using System.Net.Sockets;
using EVRALIX.Core;
using Xunit;
namespace EVRALIX.Tests;

public class DnsProbeTests
{
    private static readonly Node Node = NodeConfig.Parse("trojan://pass@t.example.com:443#Tokyo");

    // A reply as a resolver gives it: the query echoed with QR and RA set and one answer counted.
    private static byte[] Reply(byte[] query)
    {
        var reply = query.Concat(new byte[16]).ToArray();
        (reply[2], reply[3], reply[7]) = (0x81, 0x80, 1);
        return reply;
    }

    [Fact]
    public void QueryWritesNameAndRefusesBadLabels()
    {
        Assert.Equal(new byte[] { 0x12, 0x34, 1, 0, 0, 1, 0, 0, 0, 0, 0, 0, 1, (byte)'a', 2, (byte)'b', (byte)'c', 0, 0, 1, 0, 1 }, DnsProbe.Query(0x1234, "a.bc"));
        Assert.Throws<ArgumentException>(() => DnsProbe.Query(1, "a..bc"));
        Assert.Throws<ArgumentException>(() => DnsProbe.Query(1, new string('a', 64) + ".com"));
    }

    [Theory]
    [InlineData(0, 0xFF)] // other id
    [InlineData(2, 0x01)] // not a reply
    [InlineData(2, 0x83)] // truncated
    [InlineData(3, 0x83)] // error code
    [InlineData(7, 0x00)] // no answer
    [InlineData(13, (byte)'x')] // other question
    public void ValidRefusesWrongReplies(int index, byte value)
    {
        var query = DnsProbe.Query(0x1234, "a.bc");
        var reply = Reply(query);
        Assert.True(DnsProbe.Valid(query, reply));
        reply[index] = value;
        Assert.False(DnsProbe.Valid(query, reply));
    }

    [Fact]
    public async Task MeasureSkipsStrayDataAndTakesMedianOfLastThree()
    {
        // The test runner holds pool threads on a two-core machine; spare ones keep the timed
        // replies from waiting for a thread.
        ThreadPool.SetMinThreads(16, 16);
        using var responder = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        int port = ((IPEndPoint)responder.Client.LocalEndPoint!).Port;
        var answering = Task.Run(async () =>
        {
            // The first round is slowest and dropped; the others take about 800, 0 and 400 ms.
            foreach (int delay in new[] { 1200, 800, 0, 400 })
            {
                var query = await responder.ReceiveAsync();
                if (delay == 1200) await responder.SendAsync(new byte[] { 1, 2, 3 }, query.RemoteEndPoint);
                await Task.Delay(delay);
                await responder.SendAsync(Reply(query.Buffer), query.RemoteEndPoint);
            }
        });
        double median = await DnsProbe.Measure(port, Node);
        await answering;
        Assert.InRange(median, 390, 790);
    }

    [Fact]
    public async Task MeasureWithoutReplyTimesOut()
    {
        using var silent = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        await Assert.ThrowsAsync<TimeoutException>(() => DnsProbe.Measure(((IPEndPoint)silent.Client.LocalEndPoint!).Port, Node));
    }
}
