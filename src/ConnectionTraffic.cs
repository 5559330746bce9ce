/*
 * Turns running byte totals and timestamps into a status line that shows download and upload rates
 * in megabits per second. Each call is compared with the previous one. The first sample, any bad
 * input, a clock that does not move forward, or counters that go backward all give the placeholder
 * line instead of a rate.
 */
namespace CloudDesktop.Client;

/// <summary>Produces sequential Mbps readings from already counted byte transfers.</summary>
sealed class ConnectionTraffic
{
    private long? previousTimestamp;
    private long previousReceived;
    private long previousSent;

    internal void Reset()
    {
        previousTimestamp = null;
        previousReceived = previousSent = 0;
    }

    internal string Sample(long received, long sent, long timestamp, long frequency)
    {
        // Stores this sample as the baseline for the next call. It is used for placeholder results
        // too, so after a counter reset the next good sample measures from the new values.
        void Remember()
        {
            previousTimestamp = timestamp;
            previousReceived = received;
            previousSent = sent;
        }

        if (received < 0 || sent < 0 || frequency <= 0)
        {
            // Bad input clears the baseline entirely, so the next valid sample only sets a new
            // starting point.
            Reset();
            return "连接 · ↓ —  ↑ — Mbps";
        }
        if (previousTimestamp is not { } then)
        {
            Remember();
            return "连接 · ↓ —  ↑ — Mbps";
        }

        long elapsedTicks = timestamp - then;
        if (elapsedTicks <= 0 || received < previousReceived || sent < previousSent)
        {
            Remember();
            return "连接 · ↓ —  ↑ — Mbps";
        }

        double seconds = (double)elapsedTicks / frequency;
        // Bytes per second times 8, divided by one million. For example, 1,250,000 bytes over
        // ticks equal to one second gives 10.00 Mbps.
        double downloaded = (received - previousReceived) / seconds * 8 / 1_000_000;
        double uploaded = (sent - previousSent) / seconds * 8 / 1_000_000;
        Remember();
        return $"连接 · ↓ {downloaded.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)}  ↑ {uploaded.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)} Mbps";
    }
}
