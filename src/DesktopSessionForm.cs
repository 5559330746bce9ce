/*
 * Base window for a remote desktop shown in its own top-level window. It switches between a framed
 * window and a borderless screen-sized one, and it takes over Ctrl+Alt+Enter to toggle fullscreen
 * and Ctrl+Alt+Home to disconnect. The hotkeys are registered only while the window is active, so
 * other apps get those keys back when it loses focus. In fullscreen, a small × button at the top
 * centre is the visible way out. Subclasses can override the file-transfer and status members.
 */
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace CloudDesktop.Client;

/// <summary>Floating recovery controls for a remote desktop displayed in its own window.</summary>
abstract class DesktopSessionForm : Form
{
    private const int ToggleFullScreenId = 301, DisconnectId = 302;
    private const uint CtrlAlt = 0x4003;	// MOD_ALT | MOD_CONTROL | MOD_NOREPEAT
    private readonly Button disconnect;
    private Rectangle windowedBounds;
    private FormWindowState windowedState;

    [DllImport("user32.dll")]
    private static extern bool RegisterHotKey(nint hWnd, int id, uint modifiers, uint key);
    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(nint hWnd, int id);

    /// <summary>
    /// Subclasses can narrow this when the window can be visible without showing the desktop.
    /// </summary>
    public virtual bool IsDisplayingDesktop => Visible;
    internal virtual bool CanPauseFileTransfers => false;
    internal virtual bool FilesPaused => false;
    /// <summary>
    /// The default returns a faulted task, so callers should check CanPauseFileTransfers first.
    /// </summary>
    internal virtual Task SetFilesPaused(bool paused) =>
        Task.FromException(new NotSupportedException());
    public virtual event Action<string, bool>? StatusChanged;
    protected void NotifyStatus(string message, bool error) => StatusChanged?.Invoke(message, error);

    public virtual void ActivateDesktop()
    {
        // Restore a minimized window before bringing it to the front.
        if (WindowState == FormWindowState.Minimized)
            WindowState = FormWindowState.Normal;
        Activate();
    }

    protected bool FullScreen { get; private set; }
    private readonly ToolTip disconnectTip = new();

    protected DesktopSessionForm(string title, bool startFullScreen)
    {
        Text = title;
        if (Program.InstalledIcon is { } icon) Icon = icon;
        ClientSize = new(1280, 800);
        MinimumSize = new(640, 480);
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Color.Black;

        // Closing the form is the disconnect. The button stays hidden until fullscreen is on.
        disconnect = Ui.Button("×", (_, _) => Close(), Color.FromArgb(30, 36, 48));
        disconnect.AccessibleName = "断开远程桌面";
        disconnect.ForeColor = Color.White;
        disconnect.Font = new("Segoe UI", 13);
        disconnect.Size = new(40, 26);
        disconnect.Visible = false;
        Ui.Round(disconnect, 5, true);
        disconnectTip.SetToolTip(disconnect, "断开远程桌面（Ctrl + Alt + Home）");
        Controls.Add(disconnect);
        // Fullscreen waits for Shown so the screen the window actually opened on is used.
        Shown += (_, _) => { if (startFullScreen) SetFullScreen(true); };
        ClientSizeChanged += (_, _) => PositionDisconnect();
        FormClosed += (_, _) => disconnectTip.Dispose();
    }

    protected override void OnActivated(EventArgs e)
    {
        base.OnActivated(e);
        // 0x0D and 0x24 are the virtual-key codes that the trailing comments name.
        RegisterHotKey(Handle, ToggleFullScreenId, CtrlAlt, 0x0D);	// Enter
        RegisterHotKey(Handle, DisconnectId, CtrlAlt, 0x24);	// Home
    }

    protected override void OnDeactivate(EventArgs e)
    {
        // Deactivation can arrive while the window is being torn down, and reading Handle then
        // would create a new window handle.
        if (IsHandleCreated)
        {
            UnregisterHotKey(Handle, ToggleFullScreenId);
            UnregisterHotKey(Handle, DisconnectId);
        }
        base.OnDeactivate(e);
    }

    protected override void WndProc(ref Message message)
    {
        // 0x312 is WM_HOTKEY, whose WParam carries the id passed to RegisterHotKey.
        if (message.Msg == 0x312)
        {
            if (message.WParam.ToInt32() == ToggleFullScreenId) { ToggleFullScreen(); return; }
            if (message.WParam.ToInt32() == DisconnectId) { Close(); return; }
        }
        base.WndProc(ref message);
    }

    private void PositionDisconnect() => disconnect.Location = new((ClientSize.Width - disconnect.Width) / 2, 0);
    protected virtual void ToggleFullScreen() => SetFullScreen(!FullScreen);

    protected void SetFullScreen(bool enabled)
    {
        if (FullScreen == enabled) return;
        SuspendLayout();
        try
        {
            FullScreen = enabled;
            if (enabled)
            {
                Rectangle screen = Screen.FromControl(this).Bounds;
                windowedState = WindowState;
                // When the window is maximized or minimized, Bounds does not show the framed size,
                // so RestoreBounds is saved. Leaving fullscreen then sets that size first and puts
                // the old state back after it.
                windowedBounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
                // The state is set to Normal first so that the explicit screen bounds below take
                // effect.
                WindowState = FormWindowState.Normal;
                FormBorderStyle = FormBorderStyle.None;
                Bounds = screen;
                PositionDisconnect();
                disconnect.Show();
                disconnect.BringToFront();
            }
            else
            {
                disconnect.Hide();
                FormBorderStyle = FormBorderStyle.Sizable;
                Bounds = windowedBounds;
                WindowState = windowedState;
            }
        }
        finally { ResumeLayout(true); }
    }
}
