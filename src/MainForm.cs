/*
 * Builds the main borderless window of the desktop client and switches its content between an
 * account page, a cloud-desktop page, a tools page and a settings page, rebuilding the controls
 * each time ShowWorkspace or OpenSettings runs. The current desktop record is a JsonElement held
 * in `desktop`; it is filled at login, refreshed by a five-second poll and by the refresh button,
 * and read through Value, Locked and Restarting to decide what the desktop card shows and enables.
 * The shared `busy` flag keeps a refresh, a restart or a new connection from running at the same
 * time. At most one NativeDesktopForm session is kept in `remote`. Closing the window first logs
 * out and raises ReturnToBrowser. The window then closes for real.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace CloudDesktop.Client;

internal sealed class MainForm : Form
{
    private readonly PlatformClient platform;
    /// <summary>
    /// Shown both when a connection starts and when the user asks to connect while a session is
    /// still opening.
    /// </summary>
    private const string ConnectingNotice = "正在连接";
    private readonly Preferences preferences = Preferences.Load();
    private readonly Panel toolbar = new()
    {
        Dock = DockStyle.Top,
        Height = 44,
        BackColor = Color.FromArgb(232, 235, 241)
    };
    private readonly Panel content = new() { Dock = DockStyle.Fill, BackColor = Ui.Background };
    private readonly Panel side = new()
    {
        Dock = DockStyle.Left,
        Width = 74,
        BackColor = Ui.Side
    };
    private readonly Panel workspace = new() { Dock = DockStyle.Fill, BackColor = Ui.Background };
    private readonly ToolTip tips = new() { ToolTipTitle = string.Empty, IsBalloon = false };
    private readonly System.Windows.Forms.Label workspaceTitle = Ui.Label("C", 10, Color.FromArgb(128, 230, 217));
    private readonly System.Windows.Forms.Button workspaceBack = Ui.Button("主页", null, Ui.Card);
    /// <summary>
    /// Each tick refreshes silently only while the window is visible, signed in and not busy.
    /// </summary>
    private readonly System.Windows.Forms.Timer poll = new() { Interval = 5000 };
    /// <summary>
    /// Names the selected side-bar entry and is compared against the same literal strings in
    /// ShowWorkspace.
    /// </summary>
    private string section = "账户";
    /// <summary>
    /// Holds the last desktop view from the platform. While it is default rather than a JSON
    /// object, Value returns its fallbacks, so every permission check reads as off.
    /// </summary>
    private JsonElement desktop;
    /// <summary>
    /// Shared guard: RefreshDesktop, RestartDesktop and ConnectNative each return early while it is
    /// set. The poll tick also skips while it is set.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Cancelled by ReturnHome and Dispose so that a pending view request stops once the form is
    /// leaving.
    /// </summary>
    private readonly CancellationTokenSource operations = new();
    private DesktopSessionForm? remote;
    private readonly PlatformStatusBar connectionStatus;
    /// <summary>
    /// Set as soon as ReturnHome or Dispose starts. Through CanUpdate it makes every later UI
    /// update and repeated ReturnHome call a no-op.
    /// </summary>
    private bool returning;
    /// <summary>
    /// Lets the FormClosing handler pass the close through. It is set only after ReturnHome has
    /// logged out and raised ReturnToBrowser.
    /// </summary>
    private bool closeAllowed;
    private bool resourcesDisposed;
    /// <summary>
    /// Must be set before workspaceBack.BackColor changes, because the BackColorChanged handler
    /// reads it to colour the settings tab.
    /// </summary>
    private bool showingSettings;
    [DllImport("user32.dll")] private static extern bool ReleaseCapture();
    [DllImport("user32.dll")] private static extern nint SendMessage(nint window, int message, nint wParam, nint lParam);
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint window, int attribute, ref int value, int size);
    /// <summary>
    /// False once the form is leaving or disposing. Code resuming after an await checks it before
    /// touching controls.
    /// </summary>
    private bool CanUpdate => !returning && !IsDisposed && !Disposing;
    public event Action? ReturnToBrowser;

    /// <summary>
    /// The fill panel is added before the docked bars, so the toolbar and status bar take their
    /// edges first and content gets only the space left over. The toolbar is first created 44 high
    /// and later set to 28 to match the 28-pixel tab and caption buttons.
    /// </summary>
    public MainForm(PlatformClient client)
    {
        platform = client;
        if (Program.InstalledIcon is { } installedIcon)
            Icon = installedIcon;
        Text = Program.Caption;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Ui.Background;
        Font = new Font("Microsoft YaHei UI", 10);
        AutoScaleMode = AutoScaleMode.Dpi;
        var settings = Ui.Button("☰", (_, _) => OpenSettings(), Ui.Card);
        settings.AccessibleName = "设置";
        tips.SetToolTip(settings, "设置");
        workspaceBack.Click += (_, _) => ShowWorkspace();
        toolbar.Controls.AddRange(new Control[] { settings, workspaceTitle, workspaceBack });
        Controls.Add(content);
        Controls.Add(toolbar);
        poll.Tick += async (_, _) =>
        {
            if (Visible && platform.SignedIn && !busy) await RefreshDesktop(true);
        };
        poll.Start();
        FormBorderStyle = FormBorderStyle.None;
        MinimumSize = new Size(480, 360);
        ClientSize = new Size(970, 725);
        Padding = new Padding(5);
        workspace.AutoScroll = true;
        connectionStatus = new PlatformStatusBar(platform) { Dock = DockStyle.Bottom };
        Controls.Add(connectionStatus);
        toolbar.Height = 28;
        toolbar.BackColor = Ui.Card;
        workspaceTitle.AutoSize = false;
        workspaceTitle.SetBounds(4, 0, 28, 28);
        workspaceTitle.TextAlign = ContentAlignment.MiddleLeft;
        workspaceTitle.BackColor = Ui.Card;
        workspaceTitle.Show();
        workspaceBack.SetBounds(34, 0, 88, 28);
        AddTabIcon(workspaceBack, "\uE80F");
        workspaceBack.Show();
        var settingsTab = Ui.Button("设置", (_, _) => OpenSettings(), Ui.Card);
        settingsTab.SetBounds(122, 0, 88, 28);
        AddTabIcon(settingsTab, "\uE90F");
        toolbar.Controls.Add(settingsTab);
        settings.Show();
        settings.BackColor = Ui.Card;
        settings.ForeColor = Ui.Text;
        var minimize = Ui.Button("─", (_, _) => WindowState = FormWindowState.Minimized, Ui.Card);
        var maximize = Ui.Button("□", (_, _) => ToggleMaximize(), Ui.Card);
        var close = Ui.Button("×", (_, _) => Close(), Ui.Card);
        minimize.AccessibleName = "最小化"; maximize.AccessibleName = "最大化或还原"; close.AccessibleName = "关闭";
        toolbar.Controls.AddRange(new Control[] { minimize, maximize, close });
        // Right-aligns the caption buttons on every toolbar resize. For example, at a toolbar
        // width of 960, close sits at 932, maximize at 904, minimize at 876 and the settings glyph
        // at 842. It also swaps the maximize glyph, because a change of window state resizes the
        // toolbar.
        void layoutControls(object? _, EventArgs? __)
        {
            int right = toolbar.ClientSize.Width;
            close.SetBounds(right - 28, 0, 28, 28);
            maximize.SetBounds(right - 56, 0, 28, 28);
            minimize.SetBounds(right - 84, 0, 28, 28);
            settings.SetBounds(right - 118, 0, 34, 28);
            maximize.Text = WindowState == FormWindowState.Maximized ? "❐" : "□";
        }
        toolbar.Resize += layoutControls;
        layoutControls(null, null);
        // The toolbar acts as the title bar of the borderless window. A left double-click toggles
        // maximize. A single left press releases mouse capture and passes the press to the window
        // as a message so the system can move the window.
        toolbar.MouseDown += (_, e) =>
        {
            if (e.Button != MouseButtons.Left) return;
            if (e.Clicks == 2) ToggleMaximize();
            else { ReleaseCapture(); SendMessage(Handle, 0xA1, 2, nint.Zero); }
        };
        // Keeps the two tabs opposite: the settings tab takes the page background while settings
        // are shown and the card colour otherwise. It only follows changes to workspaceBack's
        // colour.
        workspaceBack.BackColorChanged += (_, _) =>
            settingsTab.BackColor = showingSettings ? Ui.Background : Ui.Card;
        // Theme, workspace and status bar are first built when the window is shown rather than in
        // the constructor.
        Shown += (_, _) =>
        {
            Ui.ApplyTheme(this, preferences.Theme);
            ShowWorkspace();
            connectionStatus.SessionChanged();
        };
        // The first close is always cancelled and turned into ReturnHome. ReturnHome then sets
        // closeAllowed and calls Close again, and that second call goes through.
        FormClosing += async (_, e) =>
        {
            if (closeAllowed) return;
            e.Cancel = true;
            await ReturnHome();
        };
    }

    /// <summary>
    /// Setting `returning` first makes CanUpdate false before anything is torn down. The token
    /// source is cancelled before it is disposed so that pending requests see the cancellation. The
    /// flag guard keeps a second Dispose from repeating the work.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && !resourcesDisposed)
        {
            resourcesDisposed = true;
            returning = true;
            operations.Cancel();
            poll.Dispose();
            tips.Dispose();
            remote?.Close();
            operations.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// The 20-pixel left padding moves the tab text clear of the glyph drawn at x 6. The glyph is
    /// blue while the tab's back colour equals Ui.Background, which marks the selected tab, and
    /// muted otherwise. The font is owned by the paint handler and freed with the tab.
    /// </summary>
    private static void AddTabIcon(System.Windows.Forms.Button tab, string glyph)
    {
        tab.Padding = new Padding(20, 0, 0, 0);
        var font = new Font("Segoe MDL2 Assets", 10);
        tab.Paint += (_, e) => TextRenderer.DrawText(
            e.Graphics, glyph, font,
            new Rectangle(6, 0, 24, tab.Height),
            tab.BackColor == Ui.Background ? Ui.Blue : Ui.Muted,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        tab.Disposed += (_, _) => font.Dispose();
    }

    /// <summary>
    /// Sets MaximizedBounds to the working-area size of the window's current screen before
    /// toggling, so the borderless window does not grow to the full screen size.
    /// </summary>
    private void ToggleMaximize()
    {
        var screen = Screen.FromControl(this).WorkingArea;
        MaximizedBounds = new Rectangle(Point.Empty, screen.Size);
        WindowState = WindowState == FormWindowState.Maximized
            ? FormWindowState.Normal
            : FormWindowState.Maximized;
    }

    /// <summary>
    /// The DWM attribute call needs a window handle, so it runs here, once the handle exists, and
    /// again whenever the handle is recreated.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        int dark = 1;
        DwmSetWindowAttribute(Handle, 2, ref dark, sizeof(int));
    }

    /// <summary>
    /// Adds one style bit to the native window on top of the borderless style set in the
    /// constructor.
    /// </summary>
    protected override CreateParams CreateParams
    {
        get
        {
            var parameters = base.CreateParams;
            parameters.Style |= 0x00040000;
            return parameters;
        }
    }

    /// <summary>
    /// Two messages are answered with zero and not passed on. One more has its LParam replaced with
    /// -1 before default handling. For the message checked after base handling, an override happens
    /// only when the window is in the normal state and the default result was 1.
    /// </summary>
    protected override void WndProc(ref Message m)
    {
        if (m.Msg == 0x83) { m.Result = nint.Zero; return; }
        if (m.Msg == 0x0085) { m.Result = nint.Zero; return; }
        if (m.Msg == 0x0086) m.LParam = (nint)(-1);
        base.WndProc(ref m);
        if (m.Msg != 0x0084 || WindowState != FormWindowState.Normal || (int)m.Result != 1) return;
        // LParam packs screen coordinates as two 16-bit halves. Casting each half to short keeps
        // negative coordinates, such as those on a monitor left of the primary one.
        var point = PointToClient(new Point((short)m.LParam.ToInt64(), (short)(m.LParam.ToInt64() >> 16)));
        // The width of the border band grows with DPI and is never below 4 pixels. At 96 DPI it is
        // 5; at 144 DPI it is 144*5/96 = 7.
        int border = Math.Max(4, this.ScreenDpi * 5 / 96);
        bool left = point.X < border, right = point.X >= ClientSize.Width - border;
        bool top = point.Y < border, bottom = point.Y >= ClientSize.Height - border;
        // Corners are tested before plain edges, so a point within the band on both the left and
        // the top gets the corner code 13 rather than 10 or 12. A point on no edge keeps 1.
        int hit = left ? top ? 13 : bottom ? 16 : 10
            : right ? top ? 14 : bottom ? 17 : 11
            : top ? 12 : bottom ? 15 : 1;
        m.Result = (nint)hit;
    }

    /// <summary>
    /// Works on a snapshot array, because removing controls changes the collection being walked.
    /// Controls listed in `retain` are only detached, so they can be added again. Every other
    /// control is disposed.
    /// </summary>
    private static void ClearPanel(Panel panel, params Control[] retain)
    {
        foreach (Control control in panel.Controls.Cast<Control>().ToArray())
        {
            panel.Controls.Remove(control);
            if (!retain.Contains(control)) control.Dispose();
        }
    }

    /// <summary>
    /// Detaches the reused side and workspace panels from content first, then empties each of them.
    /// Their old children are disposed, which also runs any Disposed handlers that unhook
    /// workspace.Resize.
    /// </summary>
    private void ClearContent()
    {
        ClearPanel(content, side, workspace);
        ClearPanel(side);
        ClearPanel(workspace);
    }

    /// <summary>
    /// Notices appear as a tooltip under the toolbar rather than in a status label. With a 960-wide
    /// toolbar the tip appears at x 540; it is never left of 160. Errors stay 8 seconds and other
    /// notices 4. An empty text hides the current tip.
    /// </summary>
    private void SetNotice(string text, bool error = false)
    {
        if (!CanUpdate || !IsHandleCreated || toolbar.IsDisposed || toolbar.Disposing) return;
        if (string.IsNullOrEmpty(text)) tips.Hide(toolbar);
        else { tips.ToolTipTitle = string.Empty; tips.Show(text, toolbar, new Point(Math.Max(160, toolbar.Width - 420), toolbar.Height), error ? 8000 : 4000); }
    }

    /// <summary>
    /// Stops polling, cancels pending requests and closes any session before logging out. A failed
    /// logout is ignored, so leaving never depends on the network. If the form was disposed during
    /// the logout await, it neither raises the event nor closes.
    /// </summary>
    private async Task ReturnHome()
    {
        if (!CanUpdate) return;
        returning = true;
        poll.Stop();
        operations.Cancel();
        remote?.Close();
        if (platform.SignedIn)
        {
            try { await platform.Logout(); } catch { }
        }
        if (IsDisposed || Disposing) return;
        ReturnToBrowser?.Invoke();
        closeAllowed = true;
        Close();
    }

    /// <summary>
    /// The callback given to SettingsPage closes an open session when the client service is
    /// switched off and reapplies the theme to the whole form.
    /// </summary>
    private void OpenSettings()
    {
        if (!CanUpdate) return;
        showingSettings = true;
        workspaceBack.BackColor = Ui.Card;
        workspaceBack.Visible = true;
        ClearContent();
        content.Controls.Add(new SettingsPage(preferences, () =>
        {
            if (!preferences.ClientService) remote?.Close();
            Ui.ApplyTheme(this, preferences.Theme);
        }));
    }

    /// <summary>
    /// Rebuilds the side bar and the current section from scratch on every call, so it also serves
    /// as the refresh after login, logout or a changed desktop record. The cloud-desktop entry is
    /// offered only while signed in. The selected button gets the card colour, a 3-pixel blue strip
    /// on its left edge and blue text; its icon is drawn in that same text colour.
    /// </summary>
    private void ShowWorkspace()
    {
        if (!CanUpdate) return;
        connectionStatus.SessionChanged();
        showingSettings = false;
        workspaceBack.BackColor = Ui.Background;
        workspaceBack.Visible = true;
        ClearContent();
        content.BackColor = Ui.Background;
        content.Controls.Add(workspace);
        content.Controls.Add(side);
        int y = 12;
        foreach (var name in platform.SignedIn ? new[] { "账户", "云桌面", "系统工具" } : new[] { "账户", "系统工具" })
        {
            var button = Ui.Button(name, (_, _) => { section = name; ShowWorkspace(); },
                name == section ? Ui.Card : Ui.Side);
            button.SetBounds(5, y, 64, 60);
            Ui.Round(button, 9);
            if (name == section)
                button.Paint += (_, e) =>
                {
                    using var brush = new SolidBrush(Ui.Blue);
                    e.Graphics.FillRectangle(brush, 0, 0, 3, button.Height);
                };
            button.Font = Ui.Font(8.5f);
            button.TextAlign = ContentAlignment.BottomCenter;
            button.Padding = new Padding(0, 0, 0, 5);
            button.ForeColor = name == section ? Ui.Blue : Ui.Muted;
            // Any name other than the first two, including the tools entry, gets the third glyph.
            var symbol = name switch { "账户" => "\uE77B", "云桌面" => "\uE753", _ => "\uE90F" };
            var iconFont = new Font("Segoe MDL2 Assets", 14);
            button.Paint += (_, e) => TextRenderer.DrawText(
                e.Graphics, symbol, iconFont,
                new Rectangle(0, 5, button.Width, 29),
                button.ForeColor,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            button.Disposed += (_, _) => iconFont.Dispose();
            side.Controls.Add(button);
            y += 66;
        }
        // The account page centres itself on resize, so scrolling is turned off for it only.
        workspace.AutoScroll = section != "账户";
        if (section == "账户") ShowAccount();
        else if (section == "云桌面") ShowDesktop();
        else ShowTools();
    }

    /// <summary>
    /// Places a control horizontally centred and about a third of the way down the workspace, never
    /// closer than 24 and 45 pixels to the left and top edges. For example, a 280-wide panel in an
    /// 886-wide workspace gets left = (886 - 280) / 2 = 303. The handler ignores the control once
    /// it has been moved to another parent and is unhooked when the control is disposed.
    /// </summary>
    private void Center(Control control)
    {
        workspace.Controls.Add(control);
        EventHandler resize = (_, _) =>
        {
            if (!ReferenceEquals(control.Parent, workspace)) return;
            if (!CanUpdate || control.IsDisposed || control.Disposing) return;
            control.Left = Math.Max(24, (workspace.Width - control.Width) / 2);
            control.Top = Math.Max(45, (workspace.Height - control.Height) / 3);
        };
        workspace.Resize += resize;
        control.Disposed += (_, _) => workspace.Resize -= resize;
        resize(null, EventArgs.Empty);
    }

    /// <summary>
    /// Without a sign-in it shows only a centred login prompt. Otherwise it shows a profile card,
    /// the password-change row and a logout button, all laid out by a resize handler.
    /// </summary>
    private void ShowAccount()
    {
        if (!platform.SignedIn)
        {
            var panel = new Panel { Size = new Size(280, 230), BackColor = Ui.Background };
            var icon = Ui.Label("\uE77B", 30, Color.White);
            icon.Font = new Font("Segoe MDL2 Assets", 30);
            icon.AutoSize = false;
            icon.TextAlign = ContentAlignment.MiddleCenter;
            icon.BackColor = Ui.Blue;
            icon.SetBounds(100, 0, 80, 80);
            var title = Ui.Label("登录", 15);
            title.AutoSize = false;
            title.TextAlign = ContentAlignment.MiddleCenter;
            title.SetBounds(0, 96, 280, 32);
            var note = Ui.Label("登录以使用工作桌面", 9, Ui.Muted);
            note.AutoSize = false;
            note.TextAlign = ContentAlignment.MiddleCenter;
            note.SetBounds(0, 131, 280, 24);
            var login = Ui.Button("登录", (_, _) => OpenLogin());
            login.SetBounds(0, 181, 280, 44);
            panel.Controls.AddRange(new Control[] { icon, title, note, login });
            Center(panel);
            return;
        }

        var group = new Panel { BackColor = Ui.Background, Height = 290 };
        var profile = new Panel { BackColor = Ui.Card };
        // The avatar shows the first character of the user name in upper case.
        var avatar = Caption(platform.Username[..1].ToUpperInvariant(), 20, Color.White, true);
        avatar.BackColor = Ui.Blue;
        avatar.TextAlign = ContentAlignment.MiddleCenter;
        avatar.SetBounds(24, 24, 72, 72);
        Ui.Round(avatar, 16);
        var name = Caption(platform.Username, 17, Ui.Text, true);
        var handle = Caption("@" + platform.Username, 10, Ui.Muted);
        var signed = Caption("● 已登录", 9, Color.MediumSeaGreen);
        signed.BackColor = Color.FromArgb(34, 58, 51);
        signed.TextAlign = ContentAlignment.MiddleCenter;
        signed.Size = new Size(70, 24);
        Ui.Round(signed, 12);
        profile.Controls.AddRange(new Control[] { avatar, name, handle, signed });

        var change = Ui.Button("更改密码", (_, _) => ChangePassword(), Ui.Card);
        change.TextAlign = ContentAlignment.MiddleLeft;
        change.AccessibleName = "更改密码";
        change.Padding = new Padding(58, 0, 24, 0);
        var lockFont = new Font("Segoe MDL2 Assets", 12);
        change.Paint += (_, e) =>
        {
            TextRenderer.DrawText(e.Graphics, "\uE72E", lockFont,
                new Rectangle(16, 0, 32, change.Height), Ui.Blue,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            TextRenderer.DrawText(e.Graphics, "›", change.Font,
                new Rectangle(change.Width - 35, 0, 24, change.Height),
                Ui.Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        };
        change.Disposed += (_, _) => lockFont.Dispose();
        // The password row is enabled only when the desktop record's selfPasswordChange value
        // reads "true" in any letter case. Before any view has loaded, the fallback "" keeps it
        // disabled, and the row text gets a suffix.
        bool canChangePassword = string.Equals(Value("selfPasswordChange", ""), "true",
            StringComparison.OrdinalIgnoreCase);
        change.Enabled = canChangePassword;
        if (!canChangePassword) change.Text += "   ·   等待服务器更新";
        var logout = Ui.Button("退出登录", async (_, _) => await ReturnHome(), Ui.Card);
        logout.ForeColor = Color.Salmon; logout.FlatAppearance.BorderSize = 1;
        logout.FlatAppearance.BorderColor = Color.IndianRed;
        group.Controls.AddRange(new Control[] { profile, change, logout });
        workspace.Controls.Add(group);
        // The group is clamped to between 300 and 624 wide and placed no lower than 80. For
        // example, with an 886-wide and 600-high workspace: width = min(846, 624) = 624, left =
        // (886 - 624) / 2 = 131, top = min(326 / 2, 600 / 8) = 75.
        EventHandler resize = (_, _) =>
        {
            if (!CanUpdate || group.IsDisposed || group.Disposing) return;
            int width = Math.Clamp(workspace.ClientSize.Width - 40, 300, 624);
            group.SetBounds(Math.Max(12, (workspace.ClientSize.Width - width) / 2),
                Math.Clamp(Math.Min((workspace.ClientSize.Height - 274) / 2,
                    workspace.ClientSize.Height / 8), 0, 80), width, 274);
            profile.SetBounds(0, 0, width, 122);
            name.SetBounds(112, 31, width - 218, 38);
            handle.SetBounds(112, 65, width - 218, 27);
            signed.Location = new Point(width - 94, 48);
            change.SetBounds(0, 142, width, 62);
            logout.SetBounds((width - 98) / 2, 242, 98, 29);
        };
        workspace.Resize += resize;
        group.Disposed += (_, _) => workspace.Resize -= resize;
        resize(null, EventArgs.Empty);
        Ui.Round(profile, 12);
        Ui.Round(change, 12);
        Ui.Round(logout, 5);
    }

    /// <summary>
    /// Labels built here have a fixed size and show an ellipsis, so long names cannot push other
    /// controls aside.
    /// </summary>
    private static Label Caption(string text, int size, Color color, bool bold = false)
    {
        var label = Ui.Label(text, size, color);
        if (bold) label.Font = new Font(label.Font, FontStyle.Bold);
        label.AutoSize = false;
        label.AutoEllipsis = true;
        label.TextAlign = ContentAlignment.MiddleLeft;
        return label;
    }

    /// <summary>
    /// Polling is stopped while the modal dialog is open so that a refresh cannot rebuild the page
    /// underneath it. After a successful change, the session is closed, the desktop record is
    /// cleared and the account page is shown with a notice. The finally block restarts polling even
    /// after a cancel, unless the form is leaving.
    /// </summary>
    private void ChangePassword()
    {
        poll.Stop();
        try
        {
            using var dialog = new PasswordChangeDialog(platform);
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            remote?.Close();
            desktop = default;
            section = "账户";
            ShowWorkspace();
            SetNotice("密码已修改，请重新登录。");
        }
        finally { if (CanUpdate) poll.Start(); }
    }

    /// <summary>
    /// On success, the login result becomes the current desktop record and the cloud-desktop
    /// section is opened directly.
    /// </summary>
    private void OpenLogin()
    {
        using var login = new LoginDialog(platform);
        if (login.ShowOver(this) == DialogResult.OK && login.Result is { } result)
        {
            desktop = result.Value;
            section = "云桌面";
            ShowWorkspace();
        }
    }

    /// <summary>
    /// JsonElement.ToString gives the text of a string property, and "True" or "False" for a JSON
    /// boolean. This is why callers compare booleans either against both spellings or without
    /// regard to case.
    /// </summary>
    private string Value(string name, string fallback = "") =>
        desktop.ValueKind == JsonValueKind.Object && desktop.TryGetProperty(name, out var value) ? value.ToString() : fallback;

    private bool Locked => Value("locked", "") is "True" or "true";
    /// <summary>
    /// True only when the record's control object reports an employee restart whose phase is
    /// REQUESTED or WAITING. Any missing part counts as not restarting.
    /// </summary>
    private bool Restarting => desktop.ValueKind == JsonValueKind.Object &&
        desktop.TryGetProperty("control", out var control) &&
        control.ValueKind == JsonValueKind.Object &&
        control.TryGetProperty("action", out var action) && action.GetString() == "EMPLOYEE_RESTART" &&
        control.TryGetProperty("phase", out var phase) &&
        phase.GetString() is "REQUESTED" or "WAITING";

    /// <summary>
    /// Does nothing while busy, locked or already restarting. It asks for confirmation, with Cancel
    /// as the default button and `busy` already set so that a poll cannot start a refresh under
    /// it, and sends the desktop id and connection epoch. In finally, `busy` is
    /// cleared before RefreshDesktop runs, because RefreshDesktop returns at once while it is set.
    /// </summary>
    private async Task RestartDesktop()
    {
        if (busy || Locked || Restarting) return;
        string desktopId = Value("desktopId", "");
        string name = Value("alias", "工作桌面");
        long epoch = desktop.GetProperty("connectionEpoch").GetInt64();
        busy = true;
        if (MessageBox.Show(this,
                "确认重启「" + name + "」吗？\n\n请先保存文件。重启会断开当前连接，未保存的内容可能丢失。\n只会重启当前分配给你的这台云电脑。",
                "重启云电脑", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning,
                MessageBoxDefaultButton.Button2) != DialogResult.OK) { busy = false; return; }
        try
        {
            var result = await platform.Call("/client/restart", new
            {
                confirmed = true, desktopId, epoch
            });
            remote?.Close();
            // A FAILED phase in the reply still closes the session but asks the user to refresh.
            // Platform errors show their own message; any other exception gets the same refresh
            // hint.
            SetNotice(result.GetProperty("phase").GetString() == "FAILED"
                ? "重启结果待确认，请刷新状态。" : "已申请重启，请稍候。");
        }
        catch (Exception ex)
        {
            SetNotice(ex is PlatformException ? ex.Message : "重启结果待确认，请刷新状态。", true);
        }
        finally
        {
            busy = false;
            await RefreshDesktop(true);
        }
    }

    /// <summary>
    /// Builds the single desktop card. Its status line, connect and restart buttons all come from
    /// the current desktop record and preferences.
    /// </summary>
    private void ShowDesktop()
    {
        if (!platform.SignedIn) return;
        // Quality options sit three to a row, 28 pixels each, and the base layout already has room
        // for two rows. For example, 7 labels give (7 + 2) / 3 = 3 rows, so the card grows by 28.
        // With 6 or fewer labels it does not grow.
        int extraQualityHeight = Math.Max(
            0,
            (NativeQualityProfile.Labels.Length + 2) / 3 - 2) * 28;
        var card = new Panel
        {
            Size = new Size(320, 266 + extraQualityHeight),
            Location = new Point(32, 48),
            BackColor = Ui.Card
        };
        Ui.Round(card, 12);
        var mark = new Panel();
        mark.Paint += (_, e) =>
        {
            int centreX = mark.Width / 2, centreY = mark.Height / 2;
            foreach (int x in new[] { centreX - 8, centreX + 1 })
                foreach (int y in new[] { centreY - 8, centreY + 1 })
                    e.Graphics.FillRectangle(Brushes.White, x, y, 7, 7);
        };
        mark.SetBounds(15, 15, 32, 32);
        mark.BackColor = Ui.Blue;
        Ui.Round(mark, 8);
        var alias = Value("alias", "");
        var title = Caption(string.IsNullOrWhiteSpace(alias) ? "工作桌面" : alias, 11, Ui.Text, true);
        title.SetBounds(57, 12, 175, 24);
        var specification = Value("specification", "");
        var specificationLabel = Caption(string.IsNullOrWhiteSpace(specification) ? "Windows 云桌面" : specification, 9, Ui.Muted);
        specificationLabel.SetBounds(57, 35, 180, 17);
        // The status text checks its cases in order: locked, then restarting, then running, then
        // stopped, with "preparing" for anything else. Only the running case is drawn in green.
        bool running = Value("cloud", "") == "RUNNING" && !Locked && !Restarting;
        var status = Caption(Locked ? "已锁定" : Restarting ? "重启中" : running ? "运行中" : Value("cloud", "") == "STOPPED" ? "已关机" : "准备中", 8, running ? Color.MediumSeaGreen : Ui.Muted);
        status.SetBounds(246, 19, 58, 22);
        status.TextAlign = ContentAlignment.MiddleCenter;
        status.BackColor = running ? Color.FromArgb(34, 58, 51) : Ui.Background;
        Ui.Round(status, 10);

        var device = new Panel { BackColor = Ui.Background };
        device.SetBounds(15, 61, 290, 50);
        Ui.Round(device, 7);
        string id = Value("desktopId", "");
        // Shows only the last 8 characters of a longer id; the tooltip holds the full id.
        var deviceId = Caption("设备编号    " + (id.Length <= 8 ? id : id[^8..]), 9, Ui.Text);
        deviceId.SetBounds(10, 3, 268, 22);
        var user = Caption("使用员工    " + platform.Username, 9, Ui.Muted);
        user.SetBounds(10, 24, 268, 22);
        tips.SetToolTip(deviceId, id);
        device.Controls.AddRange(new Control[] { deviceId, user });

        var qualityLabel = Caption("画质", 9, Ui.Muted);
        qualityLabel.SetBounds(15, 117, 290, 22);
        var qualityOptions = new Panel { BackColor = Ui.Card, AccessibleName = "连接画质" };
        qualityOptions.SetBounds(15, 139, 290, 58 + extraQualityHeight);
        // Set while a failed save puts the previous choice back. Without it, setting Checked on
        // the other buttons would run this handler again and try to save.
        bool savingQuality = false;
        for (int i = 0; i < NativeQualityProfile.Labels.Length; i++)
        {
            string label = NativeQualityProfile.Labels[i];
            var choice = new RadioButton
            {
                Text = label,
                Font = Ui.Font(8.5f),
                ForeColor = Ui.Text,
                AccessibleName = "连接画质 · " + label,
                Checked = NativeQualityProfile.Label(preferences.Quality) == label
            };
            // Grid position from the index: for example, option 4 goes to x 98, y 28, the second
            // column of the second row.
            choice.SetBounds(i % 3 * 98, i / 3 * 28,
                98, 28);
            choice.CheckedChanged += (_, _) =>
            {
                // CheckedChanged also fires on the button being unchecked, so only the newly
                // checked one saves. Only file-access errors are caught: they roll back the
                // preference and the radio buttons and show an error notice.
                if (!choice.Checked || savingQuality) return;
                string previous = preferences.Quality;
                preferences.Quality = NativeQualityProfile.Normalize(label);
                try
                {
                    preferences.Save();
                    SetNotice("画质已保存，下次连接生效。");
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    preferences.Quality = previous;
                    savingQuality = true;
                    try
                    {
                        foreach (var other in qualityOptions.Controls.OfType<RadioButton>())
                            other.Checked = other.Text == NativeQualityProfile.Label(previous);
                    }
                    finally { savingQuality = false; }
                    SetNotice("画质未保存，请重试。", true);
                }
            };
            tips.SetToolTip(choice, "下次连接生效，分辨率保持不变。");
            qualityOptions.Controls.Add(choice);
        }

        // The connect button needs the literal JSON true in nativeRdpAvailable; a string "true"
        // does not count.
        bool nativePath = desktop.ValueKind == JsonValueKind.Object &&
            desktop.TryGetProperty("nativeRdpAvailable", out var native) &&
            native.ValueKind == JsonValueKind.True;
        var networkMenu = CreateConnectionMenu();
        var connect = new DesktopActionButton("连接", true, true);
        connect.Enabled = running && nativePath;
        connect.SetBounds(15, 205 + extraQualityHeight, 80, 34);
        connect.AccessibleName = "连接，选择连接方式";
        connect.Click += (_, _) => networkMenu.Show(connect, new Point(0, connect.Height + 4));
        // The menu is not a child of the card, so it is disposed together with the card instead.
        card.Disposed += (_, _) => networkMenu.Dispose();
        tips.SetToolTip(connect, "当前方式：" + NativePathSelection.Normalize(preferences.ConnectionPath));
        if (!nativePath)
        {
            var note = Caption("连接服务待启用", 9, Ui.Muted);
            note.SetBounds(15, 240, 290, 24);
            card.Controls.Add(note);
        }
        var restart = new DesktopActionButton("重启", false, false);
        restart.Click += async (_, _) => await RestartDesktop();
        restart.SetBounds(103, 205 + extraQualityHeight, 72, 34);
        // Restart needs both a running desktop and a canRestart value of "true" in any letter
        // case.
        bool restartAllowed = string.Equals(Value("canRestart", ""), "true", StringComparison.OrdinalIgnoreCase);
        restart.Enabled = running && restartAllowed;
        if (!restartAllowed) tips.SetToolTip(restart, "当前服务尚未启用员工重启。");
        var refresh = new DesktopActionButton("刷新状态", false, false);
        refresh.Click += async (_, _) => await RefreshDesktop();
        refresh.SetBounds(183, 205 + extraQualityHeight, 90, 34);
        card.Controls.AddRange(new Control[]
        {
            mark, title, specificationLabel, status, device, qualityLabel, qualityOptions, connect, restart, refresh
        });
        workspace.Controls.Add(card);
        if (Locked)
        {
            var lockNote = Ui.Label("管理员解锁后可重新连接。", 9, Ui.Muted);
            lockNote.Location = new Point(32, 324);
            workspace.Controls.Add(lockNote);
        }
    }

    /// <summary>
    /// Builds two fixed cards: a connection check that reports the platform's response time, and a
    /// pause toggle for file and clipboard transfers in the current session.
    /// </summary>
    private void ShowTools()
    {
        var heading = Ui.Label("系统工具", 20); heading.SetBounds(34, 27, 300, 40);
        var checkCard = new Card { Location = new Point(34, 92), Size = new Size(610, 150) };
        var title = Ui.Label("连接检测", 14); title.SetBounds(24, 20, 400, 35);
        var note = Ui.Label("检查当前网络到公司平台的连通情况。", 10, Ui.Muted); note.SetBounds(24, 66, 500, 26);
        var detect = Ui.Button("开始检测", async (_, _) =>
        {
            try
            {
                long elapsed = await platform.Health();
                SetNotice($"连接正常，耗时 {elapsed} ms。");
            }
            catch { SetNotice("连接失败，请检查网络。", true); }
        }, Ui.Blue);
        detect.SetBounds(422, 103, 160, 36);
        checkCard.Controls.AddRange(new Control[] { title, note, detect });
        workspace.Controls.AddRange(new Control[] { heading, checkCard });

        var transferCard = new Card { Location = new Point(34, 260), Size = new Size(610, 150) };
        var transferTitle = Ui.Label("文件与剪贴板传输", 14); transferTitle.SetBounds(24, 20, 400, 35);
        // The pause state is read once, when the page is built. With no session open the button
        // stays disabled.
        bool canPause = remote?.CanPauseFileTransfers ?? false;
        var transferNote = Ui.Label(canPause ? "暂停时，剪贴板复制粘贴一起暂停，桌面仍可操作。" :
            "当前连接暂不支持暂停传输。", 10, Ui.Muted); transferNote.SetBounds(24, 66, 550, 26);
        var pause = Ui.Button(remote?.FilesPaused == true ? "继续传输" : "暂停传输", null, Ui.Blue);
        pause.SetBounds(422, 103, 160, 36);
        pause.Enabled = canPause;
        // Works on the session captured at click time, so an await cannot switch to another
        // session halfway. The label is updated only if that session is still the current one. The
        // button's enabled state afterwards follows whatever session is current then.
        pause.Click += async (_, _) =>
        {
            var session = remote;
            if (session?.CanPauseFileTransfers != true) return;
            pause.Enabled = false;
            try
            {
                await session.SetFilesPaused(!session.FilesPaused);
                if (ReferenceEquals(remote, session)) pause.Text = session.FilesPaused ? "继续传输" : "暂停传输";
            }
            catch { SetNotice("文件传输状态未确认，请重试。", true); }
            finally { if (!pause.IsDisposed) pause.Enabled = remote?.CanPauseFileTransfers ?? false; }
        };
        transferCard.Controls.AddRange(new Control[] { transferTitle, transferNote, pause });
        workspace.Controls.Add(transferCard);
    }

    /// <summary>
    /// Replaces the desktop record with the latest view. Comparing raw JSON text means the page is
    /// rebuilt only when something changed, and only while the cloud-desktop section is shown and
    /// settings are not. Otherwise a poll would wipe the user's current page. A locked desktop
    /// closes any open session.
    /// </summary>
    private async Task RefreshDesktop(bool silent = false)
    {
        if (!CanUpdate || !platform.SignedIn || busy) return;
        busy = true;
        try
        {
            var updated = await platform.View(operations.Token);
            if (!CanUpdate) return;
            bool changed = desktop.ValueKind != JsonValueKind.Object ||
                           desktop.GetRawText() != updated.GetRawText();
            desktop = updated;
            if (Locked) remote?.Close();
            if (changed && section == "云桌面" && !showingSettings) ShowWorkspace();
            if (!silent) SetNotice("状态已更新。");
        }
        catch (PlatformException ex) when (ex.Status is 401 or 403)
        {
            if (!CanUpdate) return;
            remote?.Close();
            try { await platform.Logout(); } catch { }
            if (!CanUpdate) return;
            section = "账户"; ShowWorkspace(); SetNotice(ex.Message, true);
        }
        catch (OperationCanceledException) when (!CanUpdate) { }
        catch { SetNotice("刷新失败，等待网络恢复。", true); }
        finally { busy = false; }
    }

    /// <summary>
    /// Refuses to connect while the client service is turned off in preferences. If a session
    /// already exists, it brings that desktop forward, or repeats the connecting notice while the
    /// session is still opening, rather than starting a second one.
    /// </summary>
    private async Task ConnectNative()
    {
        if (!preferences.ClientService)
        {
            SetNotice("连接服务已停止，请在设置中启动。", true);
            return;
        }
        if (remote is { IsDisposed: false } current)
        {
            if (current.IsDisplayingDesktop) current.ActivateDesktop();
            else SetNotice(ConnectingNotice);
            return;
        }
        if (busy) return;
        busy = true;
        SetNotice(ConnectingNotice);
        try
        {
            var offer = await platform.NativeOffer();
            // The user may have closed the window or stopped the service while the offer was being
            // fetched, so both are checked again before a session is opened.
            if (IsDisposed || returning || !preferences.ClientService) return;
            var session = new NativeDesktopForm(platform, offer, preferences);
            remote = session;
            session.StatusChanged += SetNotice;
            // Clears `remote` only if it still points at this session, so a newer session is never
            // dropped by an older one closing.
            session.FormClosed += (_, _) =>
            {
                if (ReferenceEquals(remote, session)) remote = null;
            };
            session.Show(this);
        }
        catch (Exception ex)
        {
            // Network and timeout failures get a generic retry message; other exceptions show
            // their own message.
            SetNotice(ex is HttpRequestException or TaskCanceledException
                ? "连接失败，请检查网络后重试。" : ex.Message, true);
        }
        finally { busy = false; }
    }

    /// <summary>
    /// Offers four connection routes, with the first one marked as recommended, and ticks the one
    /// saved in preferences. Choosing a route saves it and connects right away when no session is
    /// open. With a session open it only notes that the route applies next time.
    /// </summary>
    private ContextMenuStrip CreateConnectionMenu()
    {
        var paths = new ContextMenuStrip();
        paths.BackColor = Ui.Card;
        paths.ForeColor = Ui.Text;
        paths.ShowImageMargin = false;
        paths.ShowCheckMargin = true;
        paths.AutoSize = false;
        // Fixed menu size: four 54-high items take 216 of the 240 pixels.
        paths.Size = new Size(258, 240);
        foreach (string mode in new[] { "热点直连", "直连", "自动选择", "兼容中转" })
        {
            var item = new ToolStripMenuItem(mode == "热点直连" ? "热点直连（推荐）" : mode)
            {
                Checked = NativePathSelection.Normalize(preferences.ConnectionPath) == mode,
                ToolTipText = mode switch
                {
                    "热点直连" => "优先使用当前 Wi-Fi，避开其他网卡绕行",
                    "直连" => "跟随系统网络，优先连接网关",
                    "自动选择" => "在系统网络上比较直连与中转",
                    _ => "使用原有兼容连接方式"
                }
            };
            // The description is stored in Tag as well; ConnectionMenuRenderer draws a second line
            // for items whose Tag is a string.
            item.Tag = item.ToolTipText;
            item.AutoSize = false;
            item.Size = new Size(254, 54);
            item.Click += async (_, _) =>
            {
                string previous = preferences.ConnectionPath;
                preferences.ConnectionPath = mode;
                try { preferences.Save(); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    preferences.ConnectionPath = previous;
                    SetNotice("连接方式未保存，请重试。", true);
                    return;
                }
                foreach (ToolStripMenuItem other in paths.Items) other.Checked = other == item;
                if (remote is { IsDisposed: false })
                    SetNotice("连接方式已保存，下次连接时生效。");
                else await ConnectNative();
            };
            paths.Items.Add(item);
        }
        paths.Renderer = new ConnectionMenuRenderer();
        return paths;
    }

    /// <summary>
    /// Draws the menu with theme colours, a blue tick in place of the default check mark, and
    /// two-line item text. Fonts are created per paint call and disposed at once.
    /// </summary>
    private sealed class ConnectionMenuRenderer : ToolStripProfessionalRenderer
    {
        public ConnectionMenuRenderer() : base(new ConnectionMenuColors()) { }

        protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e)
        {
            using var check = new Font(
                "Segoe UI Symbol", 10, FontStyle.Bold);
            // The tick is a 20-pixel square centred vertically: in a 54-high item its top is (54 -
            // 20) / 2 = 17.
            TextRenderer.DrawText(
                e.Graphics, "✓", check,
                new Rectangle(
                    7,
                    (e.Item.Height - 20) / 2,
                    20,
                    20),
                Ui.Blue, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            if (e.Item.Tag is not string description)
            {
                base.OnRenderItemText(e);
                return;
            }
            // The title is drawn at y 7 to 28 and the description at y 29 to 47, which fits the
            // 54-high items. Both lines are cut with an ellipsis 8 pixels before the right edge.
            int left = e.TextRectangle.X;
            using var title = new Font(
                "Microsoft YaHei UI", 9.5f, FontStyle.Bold);
            using var small = new Font("Microsoft YaHei UI", 8.5f);
            TextRenderer.DrawText(
                e.Graphics, e.Text, title,
                new Rectangle(left, 7, e.Item.Width - left - 8, 21),
                Ui.Text, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            TextRenderer.DrawText(
                e.Graphics, description, small,
                new Rectangle(
                    left, 29,
                    e.Item.Width - left - 8, 18),
                Ui.Muted,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        }
    }

    /// <summary>
    /// Maps the professional colour table onto the theme's card and border colours, so the menu's
    /// background, selection and check areas match the rest of the window.
    /// </summary>
    private sealed class ConnectionMenuColors : ProfessionalColorTable
    {
        public override Color ToolStripDropDownBackground => Ui.Card;
        public override Color MenuBorder => Ui.Border;
        public override Color MenuItemSelected => Ui.Border;
        public override Color MenuItemBorder => Ui.Border;
        public override Color CheckBackground => Ui.Card;
        public override Color CheckSelectedBackground => Ui.Border;
        public override Color CheckPressedBackground => Ui.Border;
        public override Color ImageMarginGradientBegin => Ui.Card;
        public override Color ImageMarginGradientMiddle => Ui.Card;
        public override Color ImageMarginGradientEnd => Ui.Card;
    }
}
