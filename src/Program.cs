/*
 * Takes the API address from CD_API, overridden by the value after --api, then picks one of three
 * modes. These are the WebView2 window (chosen by metadata or --legacy-preview), a bridge when the
 * first argument is a fixed extension origin, or the launcher. Any exception escaping the chosen
 * mode shows a generic startup error.
 */
using System.Reflection;

namespace CloudDesktop.Client;

internal static class Program
{
    internal static readonly string? InstallVersion = typeof(Program).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>().SingleOrDefault(attribute => attribute.Key == "CloudDesktopInstallVersion")?.Value;
    internal const string Caption = "Chrome";
    /// <summary>
    /// An icon is extracted only for builds carrying an install version.
    /// </summary>
    internal static readonly Icon? InstalledIcon = InstallVersion is not null && Environment.ProcessPath is { } path ? Icon.ExtractAssociatedIcon(path) : null;
    private static string? ReadMetadata(string key)=>typeof(Program).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
        .SingleOrDefault(attribute => attribute.Key == key)?.Value;

    [STAThread]
    private static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        string? url = Environment.GetEnvironmentVariable("CD_API");
        // A trailing --api with no value is ignored.
        int apiIndex = Array.IndexOf(args, "--api");if (apiIndex >= 0 && apiIndex + 1 < args.Length) url = args[apiIndex + 1];
        try
        {
            if (ReadMetadata("CloudDesktopBrowserShell") == "WebView2" || args.Contains("--legacy-preview")) { using var platform = new PlatformClient(url ?? "https://203.0.113.10/api"); Application.Run(new BrowserForm(platform)); }
            else if (args.Length > 0 && args[0] == $"chrome-extension://{BrowserLauncher.ExtensionId}/") { using var bridge = new NativeBrowserBridge(url ?? "https://203.0.113.10/api"); bridge.Run(); }
            else BrowserLauncher.Launch();
        }
        catch (Exception)
        {
            MessageBox.Show("启动失败，请联系管理员。", Caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
