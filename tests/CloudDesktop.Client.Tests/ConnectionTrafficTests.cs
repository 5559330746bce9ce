/*
 * Checks that ConnectionTraffic turns byte counters into rates against the previous sample, and
 * that bad input drops that baseline.
 */
namespace CloudDesktop.Client.Tests;

public class ConnectionTrafficTests
{
    [Fact]
    public void RatesFollowThePreviousSampleAndBadInputResets()
    {
        var traffic = new ConnectionTraffic();
        Assert.Equal("连接 · ↓ —  ↑ — Mbps", traffic.Sample(0, 0, 100, 1000));
        // 1,250,000 bytes down and 100,000 up over the step from 100 to 1100 give 10.00 and 0.80
        // Mbps at eight bits per byte.
        Assert.Equal("连接 · ↓ 10.00  ↑ 0.80 Mbps", traffic.Sample(1_250_000, 100_000, 1100, 1000));
        // A counter going backwards or a clock standing still gives the placeholder.
        Assert.Equal("连接 · ↓ —  ↑ — Mbps", traffic.Sample(10, 0, 1200, 1000));
        Assert.Equal("连接 · ↓ —  ↑ — Mbps", traffic.Sample(20, 0, 1200, 1000));
        Assert.Equal("连接 · ↓ —  ↑ — Mbps", traffic.Sample(-1, 0, 1300, 1000));
        // This sample has no baseline after the negative count, so only the next one gives rates.
        Assert.Equal("连接 · ↓ —  ↑ — Mbps", traffic.Sample(0, 0, 1400, 1000));
        Assert.Equal("连接 · ↓ 0.00  ↑ 0.00 Mbps", traffic.Sample(0, 0, 2400, 1000));
    }
}
