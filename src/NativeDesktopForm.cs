/*
 * Hosts a remote desktop session in a borderless window whose own caption bar shows sampled
 * traffic and carries minimise, full-screen and disconnect buttons. On Shown, Start has a
 * NativeRelay open a local port from the offer and points the RdpHost at it. The form stays
 * transparent until the host logs on over a verified peer. Connection ends from the relay or the
 * host are posted to the UI thread and checked against the current relay. Each one then fails a
 * pending login, closes the window, or enters Retry, which loops fresh offers through
 * NativeRecovery. Each attempt writes at most one diagnostic line, and every handler stops acting
 * once closing is set.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Authentication;
using System.Text.Json;

namespace CloudDesktop.Client;

[SupportedOSPlatform("windows6.1")]
internal sealed class NativeDesktopForm : DesktopSessionForm
{
    [DllImport("user32.dll")] private static extern bool ReleaseCapture();
    [DllImport("user32.dll")] private static extern nint SendMessage(nint window, int message, nint wParam, nint lParam);
    [DllImport("dwmapi.dll")] private static extern int DwmSetWindowAttribute(nint window, int attribute, ref int value, int size);
    private static readonly Color CaptionColor = Color.FromArgb(28, 36, 50);
    /// <summary>
    /// Opacity stays 0 from construction until RevealDesktop, so a connected but not yet revealed
    /// session does not count as displaying.
    /// </summary>
    public override bool IsDisplayingDesktop => connected && Opacity > 0;
    /// <summary>
    /// While no session is connected the window is shown without taking focus from whatever the
    /// user is working in.
    /// </summary>
    protected override bool ShowWithoutActivation => !connected;
    private readonly PlatformClient platform;
    private readonly RdpHost host = new() { Dock = DockStyle.Fill };
    private readonly Panel caption = new()
    {
        Dock = DockStyle.Top,
        Height = 32,
        BackColor = CaptionColor
    };
    private Label? captionTitle;
    private readonly ToolTip captionTips = new();
    private readonly System.Windows.Forms.Timer resizeDelay = new() { Interval = 250 };
    private readonly System.Windows.Forms.Timer trafficTimer = new() { Interval = 1000 };
    private readonly ConnectionTraffic traffic = new();
    /// <summary>
    /// Caption text shown until the first traffic sample replaces it; UpdateTraffic overwrites it
    /// every second while connected.
    /// </summary>
    private string connectionCaption = "连接 · ↓ —  ↑ — Mbps";
    private readonly Padding windowedPadding = new(4);
    private readonly Preferences preferences;
    /// <summary>
    /// The current attempt. Every end handler compares its captured attempt with this field by
    /// reference, so events from a replaced relay are ignored.
    /// </summary>
    private NativeRelay? relay;
    /// <summary>
    /// Cancelled only on FormClosing; each attempt and the recovery loop link to it, so closing
    /// aborts any wait in progress.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private bool closing;
    private bool connected;
    private bool retrying;
    private bool fullScreen;
    private Rectangle windowedBounds;
    private int retries;
    internal override bool CanPauseFileTransfers
    {
        get => connected && (relay?.CanPauseFileTransfers ?? false);
    }

    internal override bool FilesPaused => relay?.FilesPaused ?? false;

    /// <summary>
    /// With no relay, the returned task is already faulted instead of a null task.
    /// </summary>
    internal override Task SetFilesPaused(bool paused) =>
        relay?.SetFilesPaused(paused) ?? Task.FromException(new InvalidOperationException());
    /// <summary>
    /// Numeric reason from the host's last end, kept only for the diagnostic line; Start clears it
    /// for each attempt.
    /// </summary>
    private int? disconnectCode;
    private long? desktopRevealedMilliseconds;
    private bool attemptRecorded;
    public override event Action<string, bool>? StatusChanged;
    /// <summary>
    /// Exists only for recovery attempts; LoggedOn completes it, a verification failure or early
    /// end faults it, and closing cancels it.
    /// </summary>
    private TaskCompletionSource<bool>? pendingLogin;
    /// <summary>
    /// A second end for the same attempt that arrived while Retry was running after a successful
    /// login; Retry's finally block replays it.
    /// </summary>
    private (NativeRelay Attempt, string Reason)? deferredRecoveryEnd;

    public NativeDesktopForm(PlatformClient platform, JsonElement offer, Preferences preferences)
        : base("连接 · Chrome", false)
    {
        this.platform = platform;
        this.preferences = preferences;
        // Fully transparent until the host logs on, so no empty session surface is shown while
        // connecting.
        Opacity = 0;
        ShowInTaskbar = true;
        FormBorderStyle = FormBorderStyle.None;
        AutoScaleMode = AutoScaleMode.Dpi;
        BackColor = CaptionColor;
        // A four DIP inset gives resize grips a hit target on every monitor
        // DPI. Hiding the caption in full screen restores zero.
        Padding = windowedPadding;
        Controls.Add(host);
        AddCaption();

        Shown += async (_, _) => await Start(offer);
        // Debounce: every Resize restarts the 250 ms timer, so UpdateResolution runs once, 250 ms
        // after the last resize event, instead of for each intermediate size.
        resizeDelay.Tick += (_, _) =>
        {
            resizeDelay.Stop();
            UpdateResolution();
        };
        trafficTimer.Tick += (_, _) => UpdateTraffic();
        Resize += (_, _) =>
        {
            // A fixed resolution never follows the window size, and resizing before logon has no
            // desktop to resize.
            if (connected && FixedResolution() is null)
            {
                resizeDelay.Stop();
                resizeDelay.Start();
            }
        };
        host.LoggedOn += () =>
        {
            if (closing || IsDisposed) return;
            // A logon over a peer that is not verified, including a missing relay, is refused: a
            // pending recovery login faults and the window closes with a message.
            if (relay?.PeerVerified != true)
            {
                pendingLogin?.TrySetException(new AuthenticationException());
                Post(() => Finish("无法验证连接证书，请联系管理员。"));
                return;
            }
            connected = true;
            // Resetting before the first sample keeps bytes from before this logon out of the
            // first rate shown.
            traffic.Reset();
            UpdateTraffic();
            trafficTimer.Start();
            pendingLogin?.TrySetResult(true);
            // A successful logon resets the reconnect counter that Retry's recovery loop updated.
            retries = 0;
            Post(RevealDesktop);
        };
        host.ConnectionEnded += reason =>
        {
            // The relay and login are captured when the event fires, not when the posted work
            // runs, so a Start that replaces them in between makes this end stale.
            var attempt = relay;
            var login = pendingLogin;
            Post(async () => await HandleConnectionEnd(attempt, login, reason, true));
        };
        host.FullScreenRequested += enabled => Post(() => SetDesktopFullScreen(enabled));
        host.MinimizeRequested += () => Post(MinimizeDesktop);
        FormClosing += (_, _) =>
        {
            // Set first so Post, Finish, Retry and the end handlers all stop acting during
            // teardown.
            closing = true;
            lifetime.Cancel();
            pendingLogin?.TrySetCanceled();
            resizeDelay.Stop();
            trafficTimer.Stop();
            // Recorded before the relay is disposed because the record reads the relay's counters;
            // attemptRecorded keeps it to one line per attempt.
            RecordConnectionEnd("LOCAL_DISCONNECT");
            relay?.Dispose();
            host.Disconnect();
        };
        FormClosed += (_, _) =>
        {
            resizeDelay.Dispose();
            trafficTimer.Dispose();
            captionTips.Dispose();
        };
    }

    /// <summary>
    /// Every cross-thread or deferred UI update goes through here; nothing is queued once closing
    /// starts or before the handle exists, and a BeginInvoke failure is dropped.
    /// </summary>
    private void Post(Action action)
    {
        if (closing || IsDisposed || !IsHandleCreated) return;
        try { BeginInvoke(action); }
        catch (InvalidOperationException) { }
    }

    private enum ConnectionEndAction { Ignore, FailPendingLogin, Retry, Finish }

    /// <summary>
    /// Decides what an end means for an attempt. Example: a stale attempt gives Ignore; a recovery
    /// login still pending gives FailPendingLogin; a first connection without a login, or a login
    /// that succeeded, gives Retry; a failed login gives Finish only for a terminal reason.
    /// </summary>
    private static ConnectionEndAction RecoveryEndAction(
        NativeRelay? attempt, NativeRelay? current, Task? login, string reason)
    {
        if (attempt is null || !ReferenceEquals(attempt, current)) return ConnectionEndAction.Ignore;
        if (login is not null && !login.IsCompleted) return ConnectionEndAction.FailPendingLogin;
        if (login is null || login.IsCompletedSuccessfully) return ConnectionEndAction.Retry;
        // A failed or cancelled login is already being handled by the Start call that awaited it,
        // so only a terminal reason needs to close the window here.
        return NativeRecovery.Terminal(reason) ? ConnectionEndAction.Finish : ConnectionEndAction.Ignore;
    }

    private async Task HandleConnectionEnd(NativeRelay? attempt, TaskCompletionSource<bool>? login,
        string reason, bool fromActiveX = false)
    {
        // Stale ends are dropped: the relay may have been replaced between the event and this
        // posted call.
        if (closing || attempt is null || !ReferenceEquals(attempt, relay)) return;
        // A local disconnect reported by the host is the user ending the session, so the window
        // closes instead of reconnecting.
        if (fromActiveX && reason == "LOCAL_DISCONNECT")
        {
            closing = true;
            Close();
            return;
        }

        switch (RecoveryEndAction(attempt, relay, login?.Task, reason))
        {
            case ConnectionEndAction.FailPendingLogin:
                login!.TrySetException(new NativeConnectionException(reason));
                break;
            case ConnectionEndAction.Finish:
                Finish("连接已结束，请刷新后重试。");
                break;
            case ConnectionEndAction.Retry:
                // Only host-reported reasons that parse as an integer are kept as the code for the
                // diagnostic line.
                if (fromActiveX && int.TryParse(reason, out var code)) disconnectCode = code;
                await Retry(reason, attempt);
                break;
        }
    }

    private void AddCaption()
    {
        // Width 138 fits exactly three 46-pixel buttons with zero margins.
        var actions = new FlowLayoutPanel { Dock = DockStyle.Right, Width = 138, WrapContents = false };
        void command(string text, string name, Action click)
        {
            var button = Ui.Button(text, (_, _) => click(), CaptionColor);
            button.ForeColor = Color.White;
            button.AccessibleName = name;
            button.Size = new Size(46, 32);
            button.Margin = Padding.Empty;
            button.TabStop = false;
            captionTips.SetToolTip(button, name);
            actions.Controls.Add(button);
        }
        command("─", "最小化", MinimizeDesktop);
        command("⛶", "全屏", () => SetDesktopFullScreen(true));
        command("×", "断开", Close);

        var label = Ui.Label("连接", 10, Color.White);
        captionTitle = label;
        label.AutoSize = false;
        label.Dock = DockStyle.Fill;
        label.TextAlign = ContentAlignment.MiddleLeft;
        label.Padding = new Padding(8, 0, 0, 0);
        // Only the title label starts drags, so the buttons keep their own clicks.
        label.MouseDown += DragCaption;
        captionTips.SetToolTip(label, "当前远程连接的实际收发速率，不代表可用带宽");
        caption.Controls.Add(label);
        caption.Controls.Add(actions);
        Controls.Add(caption);
    }

    private void UpdateTraffic()
    {
        var attempt = relay;
        if (closing || IsDisposed || !connected || attempt is null) return;
        // Counters are read with Interlocked so 64-bit values written on other threads are not
        // torn; Sample turns them and the Stopwatch timestamp into the caption text.
        connectionCaption = traffic.Sample(
            Interlocked.Read(in attempt.RelayBytesReceived),
            Interlocked.Read(in attempt.LocalBytesSent),
            Stopwatch.GetTimestamp(), Stopwatch.Frequency);
        if (captionTitle is { IsDisposed: false }) captionTitle.Text = connectionCaption;
        host.SetConnectionCaption(connectionCaption);
    }

    // Route a primary drag to Windows' move loop and a double click to full screen.
    private void DragCaption(object? sender, MouseEventArgs args)
    {
        if (args.Button != MouseButtons.Left) return;
        if (args.Clicks == 2) { SetDesktopFullScreen(true); return; }
        // Mouse capture is released first so Windows can start its move loop from the message that
        // follows.
        ReleaseCapture();
        SendMessage(Handle, 0xA1, 0x0002, nint.Zero);
    }

    protected override CreateParams CreateParams
    {
        get
        {
            const int SystemMenu = 0x00080000;
            const int ThickFrame = 0x00040000;
            const int MinimizeBox = 0x00020000;
            var createParams = base.CreateParams;
            // These styles are added to the borderless window, so it keeps a system menu, a sizing
            // frame and minimising.
            createParams.Style |= SystemMenu | ThickFrame | MinimizeBox;
            return createParams;
        }
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        const int NonClientRenderingPolicy = 2;
        var enabled = 1;
        // NonClientRenderingPolicy is set to 1 on the new handle; it is applied again whenever the
        // handle is recreated.
        DwmSetWindowAttribute(Handle, NonClientRenderingPolicy, ref enabled, sizeof(int));
    }

    protected override void WndProc(ref Message message)
    {
        // Messages 0x83 and 0x85 are answered with zero and never reach the base handler.
        if (message.Msg is 0x83 or 0x85)
        {
            message.Result = nint.Zero;
            return;
        }
        if (message.Msg == 0x0086) message.LParam = (nint)(-1);
        // A system command whose value, with its low four bits masked off, equals 0xF030 becomes
        // full screen instead of default handling.
        if (message.Msg == 0x0112 && (message.WParam.ToInt64() & 0xFFF0) == 0xF030)
        {
            SetDesktopFullScreen(true);
            return;
        }

        base.WndProc(ref message);
        // Edges are added only when the base result is 1 and the window is in windowed, normal
        // state, so full screen and maximised windows get no resize zones.
        if (message.Msg != 0x0084 || (int)message.Result != 1 || fullScreen ||
            WindowState != FormWindowState.Normal) return;
        var location = message.LParam.ToInt64();
        // Coordinates are unpacked as signed 16-bit halves, so negative screen positions on
        // monitors left of or above the primary keep their sign.
        var point = PointToClient(new Point((short)location, (short)(location >> 16)));
        // The resize zones are the window's padding: with the 4 DIP inset, a point within 4 scaled
        // pixels of an edge hits that edge.
        var left = point.X < Padding.Left;
        var right = point.X >= ClientSize.Width - Padding.Right;
        var top = point.Y < Padding.Top;
        var bottom = point.Y >= ClientSize.Height - Padding.Bottom;
        // Corners are matched before single edges, so a point that is both left and top gets 13
        // rather than 10.
        message.Result = (nint)((left, top, right, bottom) switch
        {
            (true, true, _, _) => 13,
            (_, true, true, _) => 14,
            (true, _, _, true) => 16,
            (_, _, true, true) => 17,
            (true, _, _, _) => 10,
            (_, _, true, _) => 11,
            (_, true, _, _) => 12,
            (_, _, _, true) => 15,
            _ => 1
        });
    }

    protected override void OnLoad(EventArgs e)
    {
        // With a fixed resolution the window opens at the desktop size plus inset and caption.
        // Example: 1920×1080 with 4-pixel padding gives a client size of 1928×1120, capped at the
        // screen's working area.
        if (FixedResolution() is { } fixedSize)
        {
            var area = Screen.FromControl(Owner ?? this).WorkingArea;
            ClientSize = new Size(
                Math.Min(fixedSize.Width + Padding.Horizontal, area.Width),
                Math.Min(fixedSize.Height + Padding.Vertical + caption.Height, area.Height));
            if (Owner is not null) CenterToParent();
        }

        base.OnLoad(e);
    }

    /// <summary>
    /// Parses text such as "1920×1080" split on the multiplication sign. Anything else, or a width
    /// outside 640–3840 or a height outside 480–2160, gives null, which means follow the window
    /// size.
    /// </summary>
    private Size? FixedResolution()
    {
        var parts = preferences.Resolution.Split('×');
        return parts.Length == 2 &&
               int.TryParse(parts[0], out var width) &&
               int.TryParse(parts[1], out var height) &&
               width is >= 640 and <= 3840 && height is >= 480 and <= 2160
            ? new Size(width, height)
            : null;
    }

    /// <summary>
    /// A valid fixed resolution always wins. Otherwise the screen or host size is clamped; for
    /// example, a 500×300 host yields 640×480 and a 5120×2880 screen yields 3840×2160.
    /// </summary>
    private Size Dimensions(bool fullScreen)
    {
        if (FixedResolution() is { } fixedSize) return fixedSize;
        var size = fullScreen ? Screen.FromControl(this).Bounds.Size : host.ClientSize;
        return new(Math.Clamp(size.Width, 640, 3840), Math.Clamp(size.Height, 480, 2160));
    }

    private void RevealDesktop()
    {
        if (closing || !connected) return;
        Activate();
        // Full screen is applied before the form becomes opaque, so the windowed frame is never
        // shown first.
        if (preferences.FullScreen) SetDesktopFullScreen(true);
        Opacity = 1;
        host.Focus();
        // Time from the relay's clock until reveal, used only in the diagnostic line.
        desktopRevealedMilliseconds = relay?.ElapsedMilliseconds;
        // An empty, non-error status clears any reconnect message.
        StatusChanged?.Invoke("", false);
    }

    private void Finish(string message)
    {
        // Once closing is set, the status is not raised again and Close is not re-entered.
        if (closing) return;
        StatusChanged?.Invoke(message, true);
        Close();
    }

    private async Task Start(JsonElement grant, bool recovering = false, CancellationToken cancellation = default)
    {
        // The attempt stops when either the window closes or the caller's recovery token is
        // cancelled.
        using var attemptCancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token, cancellation);
        try
        {
            // The previous relay is disposed before any state is reset, and relay is swapped only
            // after that, so its late ends see a different current relay.
            relay?.Dispose();
            trafficTimer.Stop();
            traffic.Reset();
            disconnectCode = null;
            desktopRevealedMilliseconds = null;
            attemptRecorded = false;
            // Only recovery attempts wait for a logon; the first connection reports failure
            // through the end handlers instead.
            var login = recovering ? new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously) : null;
            pendingLogin = login;
            deferredRecoveryEnd = null;
            var attempt = new NativeRelay { PathPreference = preferences.ConnectionPath };
            relay = attempt;
            // The relay's end is handled 200 ms later on the UI thread, with this attempt and
            // login captured so a replaced attempt is ignored.
            attempt.Ended += reason => Post(async () =>
            {
                await Task.Delay(200);
                await HandleConnectionEnd(attempt, login, reason);
            });
            await attempt.Start(platform, grant, attemptCancellation.Token);
            if (closing) return;
            attemptCancellation.Token.ThrowIfCancellationRequested();

            var size = Dimensions(preferences.FullScreen);
            host.FrontendUsername = attempt.FrontendUsername;
            host.Connect(attempt.Port, size.Width, size.Height, preferences);
            if (login is not null)
                await login.Task.WaitAsync(TimeSpan.FromSeconds(15), attemptCancellation.Token);
        }
        catch (Exception exception)
        {
            RecordConnectionEnd("START_FAILED");
            relay?.Dispose();
            // During recovery the failure is rethrown so the recovery loop sees it; outside
            // recovery the window closes with the platform's message or a generic one.
            if (recovering) { host.Disconnect(); throw; }
            if (closing) return;
            Finish(exception is PlatformException ? exception.Message : "连接失败，请重试。");
        }
    }

    /// <summary>
    /// Writes one line per attempt into the diagnostics folder under Preferences.Folder. A second
    /// call for the same attempt does nothing, and I/O or permission errors are swallowed.
    /// </summary>
    private void RecordConnectionEnd(string reason)
    {
        var attempt = relay;
        if (attempt is null || attemptRecorded) return;
        attemptRecorded = true;
        // Keep fixed endpoint identities out of local diagnostics. Named
        // observations distinguish an unsupported HTTP/UDP route from an
        // unavailable service or a process failure after a successful connect.
        try
        {
            var folder = Path.Combine(Preferences.Folder, "diagnostics");
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, "desktop-connection.log");
            var round = attempt.RoundTripSummary();
            var record = $"{DateTimeOffset.Now:O} connected={connected} reason={reason} rdp={disconnectCode} " +
                $"phase={host.Phase} route={attempt.Route} network={attempt.NetworkRoute} udpAdmission={attempt.UdpAdmission} pin={attempt.PeerVerified} peer={attempt.PeerFailure} " +
                $"bytes={Interlocked.Read(in attempt.LocalBytesSent)}/{Interlocked.Read(in attempt.RelayBytesReceived)} " +
                $"relayReadyMs={attempt.RelayReadyMilliseconds} tlsVerifiedMs={attempt.TlsVerifiedMilliseconds} " +
                $"desktopRevealedMs={desktopRevealedMilliseconds} " +
                $"heartbeatCount={round.Samples} heartbeatMedianMs={round.MedianMs} " +
                $"heartbeatP95Ms={round.P95Ms} heartbeatMaxMs={round.MaximumMs} " +
                $"nativeWrites={Interlocked.Read(in attempt.NativeWriteCount)} nativeWriteUs={Interlocked.Read(in attempt.NativeWriteMicroseconds)} " +
                $"nativeWriteMaxUs={Interlocked.Read(in attempt.NativeWriteMaxMicroseconds)} nativeWriteSlow16Ms={Interlocked.Read(in attempt.NativeWriteSlowCount)} " +
                $"sendLockMaxUs={Interlocked.Read(in attempt.SendLockMaxMicroseconds)} socketSendMaxUs={Interlocked.Read(in attempt.SocketSendMaxMicroseconds)}{Environment.NewLine}";
            // A log over 256 × 1024 = 262,144 bytes is replaced by just this line; otherwise the
            // line is appended.
            if (new FileInfo(path).Exists && new FileInfo(path).Length > 256 * 1024)
                File.WriteAllText(path, record);
            else
                File.AppendAllText(path, record);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private async Task Retry(string reason, NativeRelay attempt)
    {
        if (closing || !ReferenceEquals(attempt, relay)) return;

        // Handshake recovery can overlap a login-timeout teardown of the same
        // attempt. End-of-window is ordinary teardown unless login succeeded.
        if (retrying)
        {
            if (NativeRecovery.Terminal(reason))
                Finish("连接已结束，请刷新后重试。");
            else if (pendingLogin?.Task.IsCompletedSuccessfully == true)
                deferredRecoveryEnd = (attempt, reason);
            return;
        }

        retrying = true;
        try
        {
            // A non-terminal reason is replaced by the relay's own end reason when one exists,
            // which is what gets logged and tested below.
            if (!NativeRecovery.Terminal(reason) &&
                !string.IsNullOrEmpty(relay?.EndReason)) reason = relay!.EndReason!;
            RecordConnectionEnd(reason);
            if (NativeRecovery.Terminal(reason) || !preferences.Reconnect)
            {
                Finish("连接已结束，请刷新后重试。");
                return;
            }
            // Make a lost connection visually final. The control stays
            // disconnected until a fresh offer is started.
            Opacity = 0;
            connected = false;
            trafficTimer.Stop();
            traffic.Reset();
            SetWindowLayout(false);
            host.SetFullScreen(false);
            relay?.Dispose();
            host.Disconnect();

            // Each recovery round fetches a fresh offer and runs a full recovering Start; a failed
            // Start throws back into Run with the same token.
            await new NativeRecovery().Run(async (number, token) =>
            {
                retries = number;
                StatusChanged?.Invoke($"正在重连（{number}）", false);
                var offer = await platform.NativeOffer(token);
                token.ThrowIfCancellationRequested();
                await Start(offer, recovering: true, cancellation: token);
            }, lifetime.Token);
        }
        catch (PlatformException exception)
        {
            Finish(exception.Message);
        }
        catch (OperationCanceledException)
        {
            // A cancellation that is not from closing the window is reported as the network not
            // recovering.
            if (!closing) Finish("网络暂未恢复，请重新连接。");
        }
        catch
        {
            Finish("连接已结束，请刷新后重试。");
        }
        finally
        {
            pendingLogin = null;
            retrying = false;
            // A deferred end is replayed only if its attempt is still current, and after retrying
            // is cleared so the replay is not deferred again.
            if (deferredRecoveryEnd is { } deferred)
            {
                deferredRecoveryEnd = null;
                if (ReferenceEquals(deferred.Attempt, relay))
                    Post(async () => await Retry(deferred.Reason, deferred.Attempt));
            }
        }
    }

    public override void ActivateDesktop()
    {
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
        host.Focus();
    }

    protected override void ToggleFullScreen() => SetDesktopFullScreen(!fullScreen);
    /// <summary>
    /// Full screen is left first so the saved windowed bounds come back when the window is
    /// restored.
    /// </summary>
    private void MinimizeDesktop() { SetDesktopFullScreen(false); WindowState = FormWindowState.Minimized; }

    private void SetDesktopFullScreen(bool enabled)
    {
        // Does nothing before logon, while closing, or when already in the requested state, which
        // keeps windowedBounds from being overwritten.
        if (!connected || closing || fullScreen == enabled) return;
        ActivateDesktop();
        SetWindowLayout(enabled);
        host.SetFullScreen(enabled);
        host.Invalidate(true);
        host.Focus();
    }

    private void SetWindowLayout(bool enabled)
    {
        if (fullScreen == enabled) return;
        fullScreen = enabled;
        SuspendLayout();
        try
        {
            if (enabled)
            {
                // Windowed bounds are saved only when entering full screen; the early return still
                // runs ResumeLayout in finally.
                windowedBounds = Bounds;
                caption.Hide();
                Padding = Padding.Empty;
                Bounds = Screen.FromControl(this).Bounds;
                return;
            }
            Padding = windowedPadding;
            Bounds = windowedBounds;
            caption.Show();
        }
        finally
        {
            ResumeLayout(performLayout: true);
        }
    }

    private void UpdateResolution()
    {
        // Skipped while minimised, where the host's size does not reflect the desktop area.
        if (!connected || WindowState == FormWindowState.Minimized) return;
        var size = Dimensions(fullScreen);
        host.ResizeDesktop(size.Width, size.Height);
    }
}
#pragma warning restore CA1416
