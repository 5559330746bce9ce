/*
 * A single-window browser for builds whose browser shell is WebView2. It does what the bundled
 * browser, its extension and NativeBrowserBridge do together: a web view opened at the home page,
 * and an address box whose text is checked with the platform as a company passphrase. A hit opens
 * one MainForm and hides this window until the workspace returns to the browser; any other text is
 * searched in the view. When the WebView2 runtime cannot start, a note takes the view's place and
 * the address box still leads to the workspace.
 */
using System.IO;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace CloudDesktop.Client;

internal sealed class BrowserForm : Form
{
    private readonly PlatformClient platform;
    private readonly WebView2 view = new() { Dock = DockStyle.Fill };
    private readonly TextBox address = Ui.Input();
    private readonly Button go = Ui.Button("前往");
    private readonly Label status = Ui.Label("", 9, Color.Salmon);
    /// <summary>The open workspace. Only one exists at a time, like the bridge's.</summary>
    private MainForm? workspace;
    /// <summary>Set while a passphrase check runs, so a second one cannot start.</summary>
    private bool resolving;

    internal BrowserForm(PlatformClient platform)
    {
        this.platform = platform;
        Text = Program.Caption;
        if (Program.InstalledIcon is { } icon) Icon = icon;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(1100, 720);
        MinimumSize = new Size(640, 400);
        BackColor = Ui.Background;
        var bar = new Panel { Dock = DockStyle.Top, Height = 46, BackColor = Ui.Card };
        address.AccessibleName = "地址栏";
        address.MaxLength = 2048;
        status.AutoSize = false;
        status.AutoEllipsis = true;
        status.TextAlign = ContentAlignment.MiddleLeft;
        // The status line takes the right 300 pixels, the go button sits left of it and the
        // address box fills the rest.
        bar.Resize += (_, _) =>
        {
            int right = bar.ClientSize.Width;
            status.SetBounds(right - 310, 8, 300, 30);
            go.SetBounds(right - 390, 8, 72, 30);
            address.SetBounds(12, 10, Math.Max(100, right - 410), 26);
        };
        bar.Controls.AddRange([address, go, status]);
        // The fill view is added before the bar so the bar takes the top edge first.
        Controls.Add(view);
        Controls.Add(bar);
        // Enter is handled on the box rather than through AcceptButton, so Enter typed inside a
        // web page never reaches the address check.
        address.KeyDown += async (_, e) =>
        {
            if (e.KeyCode != Keys.Enter) return;
            e.SuppressKeyPress = true;
            await Resolve();
        };
        go.Click += async (_, _) => await Resolve();
        Ui.ApplyTheme(this, Preferences.Load().Theme);
        Shown += async (_, _) => await StartView();
    }

    /// <summary>
    /// Starts WebView2 with its profile under the preferences folder, since the program folder
    /// may not be writable, and opens the home page. Any startup failure, such as the
    /// DllNotFoundException where the runtime is missing, swaps the view for a note.
    /// </summary>
    private async Task StartView()
    {
        try
        {
            var environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Preferences.Folder, "Browser"));
            if (IsDisposed) return;
            await view.EnsureCoreWebView2Async(environment);
            if (IsDisposed) return;
            view.CoreWebView2.Navigate(BrowserLauncher.Home);
        }
        catch (Exception)
        {
            if (IsDisposed) return;
            var note = Ui.Label("浏览器组件不可用，可在地址栏输入公司口令进入工作桌面。", 11, Ui.Muted);
            note.AutoSize = false;
            note.Dock = DockStyle.Fill;
            note.TextAlign = ContentAlignment.MiddleCenter;
            Controls.Remove(view);
            view.Dispose();
            Controls.Add(note);
            // Front of the z-order docks last, so the note fills what the bar leaves.
            note.BringToFront();
        }
        address.Focus();
    }

    /// <summary>
    /// Text of 1 to 128 characters is checked as a passphrase: a hit opens the workspace and
    /// anything else becomes a search. Longer text cannot be a passphrase and is searched at once.
    /// Platform errors show their own message, any other failure a fixed network message.
    /// </summary>
    private async Task Resolve()
    {
        string term = address.Text.Trim();
        if (resolving || workspace is not null || term.Length == 0) return;
        resolving = true;
        address.ReadOnly = true;
        go.Enabled = false;
        status.Text = "";
        try
        {
            if (term.Length <= 128 && await platform.CheckNavigation(term)) OpenWorkspace();
            else Search(term);
        }
        catch (Exception error)
        {
            status.Text = error is PlatformException ? error.Message : "连接失败，请检查网络。";
        }
        finally
        {
            resolving = false;
            address.ReadOnly = false;
            go.Enabled = true;
        }
    }

    /// <summary>
    /// Opens the workspace and hides this window. The window comes back when the workspace
    /// returns to the browser, or closes without doing so. The passphrase is cleared from the box.
    /// </summary>
    private void OpenWorkspace()
    {
        address.Clear();
        var opened = new MainForm(platform);
        void back()
        {
            if (!ReferenceEquals(workspace, opened)) return;
            workspace = null;
            // The workspace may have switched the theme while this window was hidden.
            Ui.ApplyTheme(this, Preferences.Load().Theme);
            Show();
            Activate();
        }
        opened.ReturnToBrowser += back;
        opened.FormClosed += (_, _) => back();
        try { opened.Show(); }
        catch { opened.Dispose(); throw; }
        workspace = opened;
        Hide();
    }

    /// <summary>Searches the text on the home page's host, in the view when it is running.</summary>
    private void Search(string text)
    {
        var home = new Uri(BrowserLauncher.Home);
        string url = $"{home.Scheme}://{home.Host}/search?q={Uri.EscapeDataString(text)}&hl=zh-CN";
        if (!view.IsDisposed && view.CoreWebView2 is { } core) core.Navigate(url);
        else status.Text = "浏览器组件不可用，无法搜索。";
    }
}
