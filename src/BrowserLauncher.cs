/*
 * Starts the bundled Chromium browser after confirming that the runtime and its companion
 * extension are the expected ones, then points the browser at this client as a native messaging
 * host. A browser-runtime.json file next to the app can replace the executable path and turn on
 * logging in a separate profile. The manifest is written to disk and then registered before the
 * browser starts, so the extension can reach the host on its first run. Every failed check throws
 * InvalidOperationException with a message for the user, and nothing is launched.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace CloudDesktop.Client;

/// <summary>Launches the bundled Chromium browser with its fixed extension identity.</summary>
static class BrowserLauncher
{
    internal const string ExtensionId = "ancbinjmiegfollielnbkaldbmohboam";
    internal const string DefaultNativeHost = "com.valmedex.desktop";
    /// <summary>
    /// Adds the install version to the host name so that side-by-side installs each register their
    /// own host. For example, InstallVersion "1.2.3" gives DefaultNativeHost + ".v1_2_3", and a
    /// null version leaves the plain name.
    /// </summary>
    internal static string NativeHost =>
        Program.InstallVersion is { } version
            ? $"{DefaultNativeHost}.v{version.Replace('.', '_')}"
            : DefaultNativeHost;
    internal const string Home = "https://www.google.com/?hl=zh-CN&gl=cn";

    internal static void Launch()
    {
        string runtime = Path.Combine(AppContext.BaseDirectory, "browser", "chrome-win", "chrome.exe");
        bool diagnostics = false;
        string profile = "BrowserProfile";
        string metadata = Path.Combine(AppContext.BaseDirectory, "browser-runtime.json");
        if (File.Exists(metadata))
        {
            using JsonDocument document = JsonDocument.Parse(File.ReadAllText(metadata));
            // The configured executable may be relative, and it is resolved against the app folder
            // rather than the current directory.
            runtime = Path.GetFullPath(document.RootElement.GetProperty("executable").GetString()!, AppContext.BaseDirectory);
            diagnostics = document.RootElement.TryGetProperty("diagnostics", out JsonElement value) && value.GetBoolean();
            if (document.RootElement.TryGetProperty("diagnosticProfile", out JsonElement suffix))
            {
                string profileSuffix = suffix.GetString() ?? "";
                // The suffix must be 1 to 40 letters, digits, '_' or '-', so it always stays a
                // single folder name with no separators or dots.
                if (!Regex.IsMatch(profileSuffix, "^[A-Za-z0-9_-]{1,40}\\z")) throw new InvalidOperationException("诊断目录配置无效。");
                profile = "BrowserProfile-" + profileSuffix;
            }
        }
        if (!File.Exists(runtime))
            throw new InvalidOperationException("浏览器组件尚未准备好，请使用完整客户端目录。");
        var version = FileVersionInfo.GetVersionInfo(runtime);
        // An empty or missing ProductName fails this check, so any executable that does not report
        // itself as Chromium is refused.
        if (!(version.ProductName ?? "").Equals("Chromium", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("客户端需要配套的 Chromium 浏览器组件，不能使用 Chrome 测试版。");
        string extension = Path.Combine(AppContext.BaseDirectory, "browser-extension");
        using (JsonDocument manifest = JsonDocument.Parse(File.ReadAllText(Path.Combine(extension, "manifest.json"))))
        {
            byte[] key = Convert.FromBase64String(manifest.RootElement.GetProperty("key").GetString()!);
            var alphabet = "abcdefghijklmnop";
            // Builds a Chromium extension ID from the manifest's public key: the first 16 bytes of
            // its SHA-256 hash, with each byte written as two letters from 'a' to 'p', high nibble
            // first. For example, byte 0x3A becomes "dk". This gives 32 letters, which must equal
            // ExtensionId.
            string id = string.Concat(SHA256.HashData(key).Take(16).SelectMany(b =>
                new[] { alphabet[b >> 4], alphabet[b & 15] }));
            if (id != ExtensionId) throw new InvalidOperationException("浏览器连接组件校验失败。");
        }

        Directory.CreateDirectory(Preferences.Folder);
        string host = Path.Combine(Preferences.Folder, "native-messaging-host.json");
        // The manifest names this process as the host, talking over stdio, and lets only the
        // pinned extension origin connect.
        File.WriteAllText(host, JsonSerializer.Serialize(new {
            name = NativeHost,
            description = "Chrome native workspace",
            path = Environment.ProcessPath,
            type = "stdio",
            allowed_origins = new[] { $"chrome-extension://{ExtensionId}/" }
        }));
        // Chromium finds a per-user host through the default value of this key, which holds the
        // path of the manifest written above.
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey($@"Software\Chromium\NativeMessagingHosts\{NativeHost}")!)
            key.SetValue("", host, RegistryValueKind.String);

        // Native Messaging is browser-wide policy. Keep the portable browser
        // profile separate while still letting the service worker connect.
        string user = Path.Combine(Preferences.Folder, profile);
        Directory.CreateDirectory(Path.Combine(user, "Default"));
        string preferences = Path.Combine(user, "Default", "Preferences");
        // Seeded only when absent, so later browser settings in the profile are kept across
        // launches.
        if (!File.Exists(preferences))
            File.WriteAllText(preferences, JsonSerializer.Serialize(new {
                browser = new { show_home_button = true, theme = new { color_scheme = 1 } },
                homepage = Home,
                homepage_is_newtabpage = false
            }));

        var startup = new ProcessStartInfo(runtime) { UseShellExecute = false };
        foreach (string argument in new[] {
            $"--user-data-dir={user}", $"--load-extension={extension}",
            "--no-first-run", "--no-default-browser-check", "--force-light-mode",
            "--disable-quic", "--lang=zh-CN", "--new-window", Home
        })
            startup.ArgumentList.Add(argument);
        // Logging is turned on by the config flag or by the environment variable set to exactly
        // "1".
        if (diagnostics || Environment.GetEnvironmentVariable("CD_BROWSER_DIAGNOSTICS") == "1")
        {
            string log = Path.Combine(Preferences.Folder, "diagnostics");
            Directory.CreateDirectory(log);
            startup.ArgumentList.Add("--enable-logging");
            startup.ArgumentList.Add("--log-file=" + Path.Combine(log, "browser.log"));
        }
        // The process handle is released at once: the browser runs on its own and is not tracked.
        Process.Start(startup)?.Dispose();
    }
}
