/*
 * A Wi-Fi interface that native sockets are dialled from when the user prefers the hotspot route.
 * FindWifi picks an up wireless interface with an IPv4 address. Connect binds the local end of a
 * ClientWebSocket's connection to that address through the service point of the target, and
 * Dispose removes every binding it made so later connections use the system's default route.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;

namespace CloudDesktop.Client;

sealed class NativeNetworkPath : IDisposable
{
    readonly IPAddress address;
    /// <summary>
    /// Service points that carry this path's binding; guarded by its own lock.
    /// </summary>
    readonly List<ServicePoint> bound = [];

    NativeNetworkPath(IPAddress address, int interfaceIndex)
    {
        this.address = address;
        InterfaceIndex = interfaceIndex;
    }

    /// <summary>
    /// The IPv4 index of the chosen interface, shown in NativeRelay.NetworkRoute.
    /// </summary>
    internal int InterfaceIndex { get; }

    /// <summary>
    /// The first operational Wi-Fi interface that has an IPv4 address, or null when there is none.
    /// </summary>
    internal static NativeNetworkPath? FindWifi()
    {
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.NetworkInterfaceType != NetworkInterfaceType.Wireless80211 || nic.OperationalStatus != OperationalStatus.Up) continue;
            var properties = nic.GetIPProperties();
            var ipv4 = properties.UnicastAddresses.FirstOrDefault(unicast => unicast.Address.AddressFamily == AddressFamily.InterNetwork);
            if (ipv4 is not null) return new NativeNetworkPath(ipv4.Address, properties.GetIPv4Properties().Index);
        }
        return null;
    }

    /// <summary>
    /// Connects socket to uri from this interface, without a proxy, within timeout when one is
    /// given. The binding applies to the service point of uri's host and port.
    /// </summary>
    internal async Task Connect(ClientWebSocket socket, Uri uri, TimeSpan? timeout, CancellationToken cancellation)
    {
        // The framework's socket handshake is an HTTP request, so its service point is keyed by
        // the http or https form of the address.
        var target = new UriBuilder(uri) { Scheme = uri.Scheme == "wss" ? "https" : "http" }.Uri;
        var point = ServicePointManager.FindServicePoint(target);
        point.BindIPEndPointDelegate = (_, _, _) => new IPEndPoint(address, 0);
        lock (bound) bound.Add(point);
        socket.Options.Proxy = null;
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        if (timeout is { } limit) deadline.CancelAfter(limit);
        // As in NativePathSelection.Open, the wait ends with the token even if the handshake
        // does not.
        await socket.ConnectAsync(uri, deadline.Token).WaitAsync(deadline.Token);
    }

    public void Dispose()
    {
        lock (bound)
        {
            foreach (var point in bound) point.BindIPEndPointDelegate = null;
            bound.Clear();
        }
    }
}
