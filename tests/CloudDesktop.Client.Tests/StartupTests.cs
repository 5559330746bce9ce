/*
 * Runs the built client under Mono as a child process and checks how it starts: which mode its
 * arguments choose, how the browser launcher refuses runtime metadata it rejects, and how the
 * bridge answers framed JSON on standard input and output. The nested Client class starts the
 * process with a chosen CD_API variable and its own XDG_DATA_HOME. It writes each frame as a
 * 4-byte length followed by the body and reads replies in the same form. The launcher tests write
 * browser-runtime.json into the test binaries' folder, which Launch then finds, and they delete it
 * in finally blocks so later tests start without it.
 */
using System.Diagnostics;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CloudDesktop.Client.Tests;

/// <summary>The program's start: mode choice and the bridge run the built exe under Mono.</summary>
[Collection(Workspace.Name)]
public class StartupTests
{
    /// <summary>
    /// The folder holding both the client executable and the test binaries; the launcher tests put
    /// their metadata and extension folder here.
    /// </summary>
    static readonly string Folder = AppContext.BaseDirectory;
    /// <summary>
    /// The term the bridge test expects to open a workspace; other terms get ok:false instead.
    /// </summary>
    const string Passphrase = "示例科技";

    /// <summary>
    /// Start runs its body once per test process, creating UiThread.DataHome before any Client
    /// derives its XDG_DATA_HOME from it.
    /// </summary>
    public StartupTests() => UiThread.Start();

    [Fact]
    public async Task ExtensionOriginStartsTheBridgeAndApiWinsOverCdApi()
    {
        using var platform = new PlatformStandIn();
        using var bridge = new Client(cdApi: "http://127.0.0.1:9/api", $"chrome-extension://{BrowserLauncher.ExtensionId}/", "--api", platform.Api);
        string id = bridge.Resolve("天气预报");
        // In $$ raw strings, {{id}} interpolates and single braces stay literal JSON; Reply
        // returns compact JSON, so a plain string compare works.
        Assert.Equal($$"""{"id":"{{id}}","ok":false}""", await bridge.Reply());
    }

    [Fact]
    public async Task LegacyPreviewOpensTheBrowserWindow()
    {
        // The startup error box has the same title; the browser window is the 1100×720 one.
        var before = Windows();
        // A null cdApi removes any inherited CD_API, so the client runs without that variable.
        using var client = new Client(cdApi: null, "--legacy-preview");
        // Each pass lists the windows titled exactly Chrome that were not there before and asks
        // xdotool for their size, then sleeps 200 ms; the body fails after 20 s, or at once if the
        // client has exited.
        for (var watch = Stopwatch.StartNew(); !Windows().Except(before).Any(window => Run("xdotool", "getwindowgeometry " + window).Contains("Geometry: 1100x720")); Thread.Sleep(200))
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(20) && !client.Process.HasExited, "no browser window");
    }

    [Fact]
    public void LauncherRefusesWhatItCannotTrust()
    {
        string metadata = Path.Combine(Folder, "browser-runtime.json"), extension = Path.Combine(Folder, "browser-extension");
        string runtime = Path.Combine(Path.GetTempPath(), "cd-chromium-" + Guid.NewGuid().ToString("N"));
        // BrowserLauncher.Launch is passed as a method group, and only the refusal's message is
        // kept for comparison.
        static string Refusal() => Assert.Throws<InvalidOperationException>(BrowserLauncher.Launch).Message;
        try
        {
            // With no browser-runtime.json present, this is the first refusal.
            Assert.Equal("浏览器组件尚未准备好，请使用完整客户端目录。", Refusal());
            // A relative executable is found in the app folder; the client itself is no Chromium.
            File.WriteAllText(metadata, """{"executable":"CloudDesktop.Client.exe"}""");
            Assert.Equal("客户端需要配套的 Chromium 浏览器组件，不能使用 Chrome 测试版。", Refusal());
            // After this, the executable's version info says Chromium, so later refusals come from
            // the checks that follow.
            string chromium = EmitChromium(runtime);
            // A profile that climbs out of its folder with ".." is refused even though the
            // executable now passes.
            File.WriteAllText(metadata, JsonSerializer.Serialize(new { executable = chromium, diagnosticProfile = "../Profile" }));
            Assert.Equal("诊断目录配置无效。", Refusal());
            // "Trace_1" fits the profile rule, so the next refusal comes from the extension check.
            File.WriteAllText(metadata, JsonSerializer.Serialize(new { executable = chromium, diagnostics = true, diagnosticProfile = "Trace_1" }));
            Directory.CreateDirectory(extension);
            // A manifest whose key is random bytes makes the extension check fail.
            var key = new byte[294];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(key);
            File.WriteAllText(Path.Combine(extension, "manifest.json"), JsonSerializer.Serialize(new { key = Convert.ToBase64String(key) }));
            Assert.Equal("浏览器连接组件校验失败。", Refusal());
            // The refused launch has left no native-messaging-host.json in the preferences folder.
            Assert.False(File.Exists(Path.Combine(Preferences.Folder, "native-messaging-host.json")));
        }
        finally
        {
            // File.Delete does nothing if the file is missing; the metadata must go because the
            // other launcher test reads the same file.
            File.Delete(metadata);
            if (Directory.Exists(extension)) Directory.Delete(extension, true);
            if (Directory.Exists(runtime)) Directory.Delete(runtime, true);
        }
    }

    [Fact]
    public void DiagnosticProfileRefusesATrailingNewline()
    {
        // The rule is 1 to 40 letters, digits, '_' or '-'; "$" in the pattern also matches before a final "\n".
        string metadata = Path.Combine(Folder, "browser-runtime.json");
        try
        {
            // The executable here is the client, yet the profile refusal is the one expected, so
            // the profile check wins over the Chromium check.
            File.WriteAllText(metadata, JsonSerializer.Serialize(new { executable = "CloudDesktop.Client.exe", diagnosticProfile = "Trace\n" }));
            Assert.Equal("诊断目录配置无效。", Assert.Throws<InvalidOperationException>(BrowserLauncher.Launch).Message);
        }
        finally { File.Delete(metadata); }
    }

    [Fact]
    public async Task BridgeOpensOneWorkspaceForThePassphraseAndIgnoresRequestsWithoutGuid()
    {
        using var platform = new PlatformStandIn();
        using var bridge = new Client(platform.Api, $"chrome-extension://{BrowserLauncher.ExtensionId}/");
        // This request's id is no GUID; the next reply read must therefore answer the Resolve that
        // follows.
        bridge.Send(new { id = "request-1", type = "resolve", term = Passphrase, windowId = 1 });
        string id = bridge.Resolve(Passphrase);
        Assert.Equal($$"""{"id":"{{id}}","ok":true}""", await bridge.Reply());
        // The workspace is open, so a second passphrase is refused.
        string again = bridge.Resolve(Passphrase);
        Assert.Equal($$"""{"id":"{{again}}","error":"工作桌面已打开，请先退出后再切换。"}""", await bridge.Reply());
        // The end of input closes the workspace and the program.
        bridge.Process.StandardInput.Close();
        // WaitForExit returns false after 15 s, which fails the assert instead of hanging.
        Assert.True(bridge.Process.WaitForExit(15000));
    }

    [Fact]
    public async Task BridgeTakesFramesUpTo8192BytesAndEndsOnALargerOne()
    {
        using var platform = new PlatformStandIn();
        using var bridge = new Client(platform.Api, $"chrome-extension://{BrowserLauncher.ExtensionId}/");
        // A term over 128 characters is refused with the generic message, padded to exactly 8192 bytes.
        string id = Guid.NewGuid().ToString();
        byte[] body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { id, type = "resolve", term = new string('a', 129), windowId = 1 }));
        // The frame is the length 8192, then the JSON body of N bytes, then 8192 − N spaces.
        bridge.Write(BitConverter.GetBytes(8192), body, Enumerable.Repeat((byte)' ', 8192 - body.Length).ToArray());
        Assert.Equal($$"""{"id":"{{id}}","error":"连接失败，请检查网络。"}""", await bridge.Reply());
        // Only the 4-byte length 8193 is sent; the client is expected to exit without any body
        // arriving.
        bridge.Write(BitConverter.GetBytes(8193));
        Assert.True(bridge.Process.WaitForExit(15000));
    }

    /// <summary>Emits a PE file whose version resource names the product Chromium.</summary>
    static string EmitChromium(string folder)
    {
        Directory.CreateDirectory(folder);
        // AssemblyBuilderAccess.Save writes the assembly to disk; the module holds no code, since
        // only its version resource matters.
        var assembly = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("chrome"), AssemblyBuilderAccess.Save, folder);
        assembly.SetCustomAttribute(new CustomAttributeBuilder(typeof(AssemblyProductAttribute).GetConstructor([typeof(string)])!, ["Chromium"]));
        assembly.DefineDynamicModule("chrome.exe", "chrome.exe");
        // The Win32 version resource is built from the assembly's attributes, so the product field
        // becomes Chromium.
        assembly.DefineVersionInfoResource();
        assembly.Save("chrome.exe");
        string path = Path.Combine(folder, "chrome.exe");
        // Confirms the emitted file reads as Chromium before the launcher is shown it.
        Assert.Equal("Chromium", FileVersionInfo.GetVersionInfo(path).ProductName);
        return path;
    }

    /// <summary>
    /// xdotool prints one window id per line for titles matching ^Chrome$; empty entries from the
    /// trailing newline are dropped.
    /// </summary>
    static string[] Windows() => Run("xdotool", "search --name ^Chrome$").Split(['\n'], StringSplitOptions.RemoveEmptyEntries);

    static string Run(string file, string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true })!;
        // Output is read to the end before waiting, so a full pipe cannot stall the child.
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }

    /// <summary>The built client under Mono, with framed messages on its standard input and output.</summary>
    sealed class Client : IDisposable
    {
        internal readonly Process Process;

        internal Client(string? cdApi, params string[] arguments)
        {
            // The arguments are joined with plain spaces and no quoting; only the executable path
            // is quoted.
            var start = new ProcessStartInfo("mono", $"\"{Path.Combine(Folder, "CloudDesktop.Client.exe")}\" " + string.Join(" ", arguments))
            { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            // The child keeps its preferences in a "processes" folder under this run's temp data
            // home, apart from the test process's own.
            start.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(UiThread.DataHome, "processes");
            if (cdApi is null) start.EnvironmentVariables.Remove("CD_API");
            else start.EnvironmentVariables["CD_API"] = cdApi;
            Process = Process.Start(start)!;
        }

        internal void Write(params byte[][] parts)
        {
            foreach (var part in parts) Process.StandardInput.BaseStream.Write(part, 0, part.Length);
            // The flush pushes the whole frame to the child at once.
            Process.StandardInput.BaseStream.Flush();
        }

        internal void Send(object message)
        {
            var body = JsonSerializer.SerializeToUtf8Bytes(message);
            // A frame is the body's byte length from BitConverter followed by the UTF-8 JSON.
            Write(BitConverter.GetBytes(body.Length), body);
        }

        internal string Resolve(string term)
        {
            // A fresh GUID per request lets the test build the exact reply it expects.
            string id = Guid.NewGuid().ToString();
            Send(new { id, type = "resolve", term, windowId = 1 });
            return id;
        }

        /// <summary>The next framed reply, re-encoded so non-ASCII text compares as written.</summary>
        internal async Task<string> Reply()
        {
            // The blocking read runs on a pool thread so the 20 s timeout below can fail the test;
            // on timeout the read stays blocked until Dispose kills the process.
            var read = Task.Run(() =>
            {
                var reader = new BinaryReader(Process.StandardOutput.BaseStream);
                return reader.ReadBytes(reader.ReadInt32());
            });
            Assert.True(await Task.WhenAny(read, Task.Delay(20000)) == read, "no reply");
            using var document = JsonDocument.Parse(await read);
            return JsonSerializer.Serialize(document.RootElement, new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
        }

        public void Dispose()
        {
            // Kill only if still running, then wait up to 5 s; InvalidOperationException from a
            // process already gone is ignored.
            try { if (!Process.HasExited) Process.Kill(); Process.WaitForExit(5000); }
            catch (InvalidOperationException) { }
            Process.Dispose();
        }
    }
}
