using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace CloudDesktop.Client.Tests;

/// <summary>
/// Starts the platform stand-in (stubs/platform) on a free loopback port with a fresh copy of its
/// data, so every instance begins from the same state. Edit the data through <see cref="Data"/>
/// before <see cref="Start"/> reads it.
/// </summary>
public sealed class PlatformStandIn : IDisposable
{
    static readonly string Root = FindRoot();
    readonly Process process;
    readonly string data = Path.Combine(Path.GetTempPath(), "cd-platform-" + Guid.NewGuid().ToString("N") + ".json");
    public string Api { get; }

    public PlatformStandIn(Func<string, string>? editData = null)
    {
        string text = File.ReadAllText(Path.Combine(Root, "stubs", "platform", "data.json"));
        File.WriteAllText(data, editData?.Invoke(text) ?? text);
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Api = $"http://127.0.0.1:{port}/api";
        var start = new ProcessStartInfo("dotnet", $"\"{Path.Combine(Root, "stubs", "platform", "bin", "Debug", "net10.0", "Platform.dll")}\" --urls http://127.0.0.1:{port}")
        { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        start.EnvironmentVariables["CD_PLATFORM_DATA"] = data;
        process = Process.Start(start)!;
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        using var http = new HttpClient();
        for (var watch = Stopwatch.StartNew(); ; Thread.Sleep(100))
        {
            try { if (http.GetAsync(Api + "/health").Result.IsSuccessStatusCode) return; }
            catch (AggregateException) when (watch.Elapsed < TimeSpan.FromSeconds(30) && !process.HasExited) { }
        }
    }

    static string FindRoot()
    {
        for (var folder = new DirectoryInfo(AppContext.BaseDirectory); folder is not null; folder = folder.Parent)
            if (Directory.Exists(Path.Combine(folder.FullName, "stubs", "platform"))) return folder.FullName;
        throw new DirectoryNotFoundException("stubs/platform");
    }

    public void Dispose()
    {
        try { process.Kill(); process.WaitForExit(5000); } catch (InvalidOperationException) { }
        process.Dispose();
        File.Delete(data);
    }
}
