using System.Collections.Concurrent;
using System.Reflection;

namespace CloudDesktop.Client.Tests;

/// <summary>Tests that read or write preferences, or show windows, run one at a time.</summary>
[CollectionDefinition(Name)]
public sealed class Workspace { public const string Name = "Workspace"; }

/// <summary>
/// One STA thread with a Windows Forms message loop for the whole run. Mono's
/// WindowsFormsSynchronizationContext posts every await continuation to one static control, made
/// by the first thread that builds any control; it is pointed at this thread, which lives on.
/// Starting also points preferences (LocalApplicationData follows XDG_DATA_HOME under Mono) at a
/// private temp folder. Each test takes a UiThread and disposes it, closing the forms left open.
/// </summary>
sealed class UiThread : IDisposable
{
    internal static readonly string DataHome = Path.Combine(Path.GetTempPath(), "cd-tests-" + System.Diagnostics.Process.GetCurrentProcess().Id);
    static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);
    static readonly ConcurrentQueue<Exception> Errors = new();
    static Control? marshal;
    static bool started;

    /// <summary>Runs once, called by the constructors of the tests that use it.</summary>
    internal static void Start()
    {
        lock (Errors)
        {
            if (started) return;
            started = true;
            // The test host is killed at the end, so each run removes what ended runs left behind.
            foreach (string old in Directory.GetDirectories(Path.GetTempPath(), "cd-tests-*"))
                if (int.TryParse(Path.GetFileName(old).Substring(9), out int id) && !Running(id)) Directory.Delete(old, true);
            Directory.CreateDirectory(DataHome);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
            // xunit runs a shadow copy of the client; Mono looks for the dllmap's library beside it.
            string stub = Path.Combine(Path.GetDirectoryName(typeof(MainForm).Assembly.Location)!, "libwin32stub.so");
            if (!File.Exists(stub)) File.Copy(Path.Combine(AppContext.BaseDirectory, "libwin32stub.so"), stub);
            if (Environment.GetEnvironmentVariable("DISPLAY") is null) return;
            using var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                try
                {
                    Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
                    Application.ThreadException += (_, e) => Errors.Enqueue(e.Exception);
                    var control = new Control();
                    _ = control.Handle;
                    typeof(WindowsFormsSynchronizationContext).GetField("invoke_control", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, control);
                    marshal = control;
                }
                catch (Exception) { return; }
                finally { ready.Set(); }
                Application.Run();
            }) { IsBackground = true, Name = "UI" };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait();
        }
    }

    static bool Running(int id)
    {
        try { using var process = System.Diagnostics.Process.GetProcessById(id); return !process.HasExited; }
        catch (ArgumentException) { return false; }
    }

    /// <summary>Removes the saved preferences so the next window starts from defaults.</summary>
    internal static void ResetPreferences()
    {
        Start();
        if (Directory.Exists(Preferences.Folder)) Directory.Delete(Preferences.Folder, true);
    }

    internal UiThread()
    {
        Start();
        if (marshal is null) throw new InvalidOperationException("No display: run the tests under xvfb-run.");
        while (Errors.TryDequeue(out _)) { }
    }

    /// <summary>Runs work on the UI thread and awaits what it returns, with a timeout.</summary>
    internal async Task<T> Run<T>(Func<Task<T>> work)
    {
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        marshal!.BeginInvoke(new Action(async () =>
        {
            try { done.SetResult(await work()); }
            catch (Exception error) { done.SetException(error); }
        }));
        if (await Task.WhenAny(done.Task, Task.Delay(Timeout)) != done.Task) throw new TimeoutException("UI work did not finish" + Unhandled());
        return await done.Task;
    }
    internal Task<T> Run<T>(Func<T> work) => Run(() => Task.FromResult(work()));
    internal Task Run(Action work) => Run(() => { work(); return true; });
    internal Task<T> Show<T>(Func<T> create) where T : Form => Run(() => { var form = create(); form.Show(); return form; });

    /// <summary>Polls on the UI thread until the probe gives a value (not null, not false).</summary>
    internal async Task<T> Until<T>(Func<T?> probe, string what)
    {
        for (var watch = System.Diagnostics.Stopwatch.StartNew(); ; await Task.Delay(50))
        {
            var value = await Run(probe);
            if (value is not null && !(value is bool flag && !flag)) return value;
            if (watch.Elapsed > Timeout) throw new TimeoutException("Waited in vain for " + what + Unhandled());
        }
    }

    static string Unhandled() => string.Concat(Errors.Select(error => "\nUnhandled on the UI thread: " + error));

    internal static IEnumerable<Control> All(Control root) =>
        root.Controls.Cast<Control>().SelectMany(child => All(child).Prepend(child));
    internal static T Find<T>(Control root, string text) where T : Control =>
        All(root).OfType<T>().First(control => control.Text == text || control.AccessibleName == text);
    internal static IEnumerable<string> Texts(Control root) => All(root).Select(control => control.Text);
    internal static T? Open<T>() where T : Form => Application.OpenForms.OfType<T>().FirstOrDefault();

    /// <summary>The notice MainForm shows as a tooltip on its toolbar (Mono keeps it on tooltip_window).</summary>
    internal static string Notice(MainForm form)
    {
        var tips = typeof(MainForm).GetField("tips", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form);
        return ((Control)typeof(ToolTip).GetField("tooltip_window", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(tips)!).Text;
    }

    public void Dispose() => Run(() =>
    {
        foreach (var form in Application.OpenForms.Cast<Form>().Where(form => !form.InvokeRequired).ToArray()) form.Dispose();
    }).Wait();
}
