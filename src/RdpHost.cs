/*
 * Hosts the Remote Desktop ActiveX control in a Windows Forms AxHost, points it at a forwarded
 * port on the loopback address and turns its COM events into .NET events. Connect runs Configure
 * first, which sets display, quality, redirection and connection-bar options, and then starts the
 * session. An EventSink, attached when the control creates its sink, updates Phase and raises the
 * public events. The programmaticDisconnect flag is shared by Disconnect, Configure and the sink
 * so that disconnects started here are not reported.
 */
using System.Globalization;
using System.Runtime.InteropServices;

namespace CloudDesktop.Client;

[ComVisible(false)]
public sealed class RdpHost : AxHost {
    private ConnectionPointCookie? events;
    private EventSink? sink;
    /// <summary>
    /// Set by Disconnect and cleared by Configure; while it is true, OnDisconnected raises no
    /// ConnectionEnded.
    /// </summary>
    private bool programmaticDisconnect;
    /// <summary>
    /// The last caption requested, kept even when it could not be applied yet, so Configure and
    /// SetFullScreen can apply it again later.
    /// </summary>
    private string connectionCaption = "连接 · ↓ —  ↑ — Mbps";

    public event Action? LoggedOn;
    public event Action<string>? ConnectionEnded;
    public event Action? MinimizeRequested;
    public event Action<bool>? FullScreenRequested;
    internal string FrontendUsername { get; set; } = "CloudDesktop";
    /// <summary>
    /// The last stage reported by the control or by Connect, such as "fatal-" followed by the error
    /// code.
    /// </summary>
    internal string Phase { get; private set; } = "initializing";
    private object ControlObject => GetOcx();

    public RdpHost() : base(ClassId()) {
    }

    /// <summary>
    /// Tries the ProgIDs newest first and returns the GUID of the first one registered. If only
    /// version 10 is present, the first two lookups return null and its GUID is used. If none is
    /// registered it throws, so the constructor fails.
    /// </summary>
    private static string ClassId() {
        string[] names = ["MsTscAx.MsTscAx.12", "MsTscAx.MsTscAx.11", "MsTscAx.MsTscAx.10", "MsTscAx.MsTscAx.9"];
        foreach (string name in names) {
            Type? type = Type.GetTypeFromProgID(name);
            if (type is not null) {
                return type.GUID.ToString();
            }
        }
        throw new Exception("此系统未提供远程桌面组件。");
    }

    protected override void CreateSink() {
        base.CreateSink();
        sink = new EventSink(this);
        // Subscribes the sink to the control's IRdpEvents connection point; the dispatch IDs in
        // IRdpEvents decide which callbacks arrive.
        events = new ConnectionPointCookie(GetOcx(), sink, typeof(IRdpEvents));
    }

    protected override void DetachSink() {
        // Removes the native caption text before the events are unhooked.
        NativeConnectionBarText.Remove(this);
        events?.Disconnect();
        base.DetachSink();
    }

    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class EventSink(RdpHost owner) : IRdpEvents {
        private readonly RdpHost owner = owner;
        public void OnConnecting() => owner.Phase = "connecting";
        public void OnFatalError(int code) => owner.Phase = "fatal-" + code;
        public void OnLoginComplete() {
            owner.Phase = "logged-on";
            owner.LoggedOn?.Invoke();
        }
        public void OnDisconnected(int reason) {
            if (!owner.programmaticDisconnect) {
                // Reason 1 is reported as LOCAL_DISCONNECT and any other reason as its invariant
                // digits, so 3 becomes "3".
                owner.ConnectionEnded?.Invoke(reason == 1 ? "LOCAL_DISCONNECT" : reason.ToString(CultureInfo.InvariantCulture));
            }
        }
        public void OnRequestGoFullScreen() => owner.FullScreenRequested?.Invoke(true);
        public void OnRequestLeaveFullScreen() => owner.FullScreenRequested?.Invoke(false);
        public void OnRequestContainerMinimize() => owner.MinimizeRequested?.Invoke();
        public void OnAuthenticationWarningDisplayed() => owner.Phase = "authentication-warning";
    }

    [ComVisible(true)]
    [Guid("336d5562-efa8-482e-8cb3-c5c0fc7a7db6")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IRdpEvents {
        [DispId(1)] void OnConnecting();
        [DispId(3)] void OnLoginComplete();
        [DispId(4)] void OnDisconnected(int reason);
        [DispId(8)] void OnRequestGoFullScreen();
        [DispId(9)] void OnRequestLeaveFullScreen();
        [DispId(10)] void OnFatalError(int code);
        [DispId(14)] void OnRequestContainerMinimize();
        [DispId(18)] void OnAuthenticationWarningDisplayed();
    }

    [ComImport]
    [Guid("302D8188-0052-4807-806A-362B628F9AC5")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IRdpExtendedSettings {
        void PutProperty([MarshalAs(UnmanagedType.BStr)] string name, [In, MarshalAs(UnmanagedType.Struct)] ref object value);
        void GetProperty([MarshalAs(UnmanagedType.BStr)] string name, [MarshalAs(UnmanagedType.Struct)] out object value);
    }

    public void Connect(int port, int width, int height, Preferences preferences) {
        // Configure runs first so that every setting is in place before the session starts.
        Configure(port, width, height, preferences);
        Phase = "connect-called";
        dynamic dyn = ControlObject;
        dyn.Connect();
    }

    private void Configure(int port, int width, int height, Preferences preferences) {
        var quality = NativeQualityProfile.Resolve(preferences);
        // Cleared here so that, after an earlier Disconnect call, disconnects in the new session
        // are reported again.
        programmaticDisconnect = false;
        dynamic dyn = ControlObject;
        DisableCredentialPrompt(GetOcx());
        // Always the loopback address; the port passed in decides where the session actually goes.
        dyn.Server = "127.0.0.1";
        dyn.UserName = FrontendUsername;
        dyn.DesktopWidth = width;
        dyn.DesktopHeight = height;
        dyn.ColorDepth = quality.ColorDepth;
        dynamic advanced = dyn.AdvancedSettings9;
        advanced.RDPPort = port;
        advanced.EnableCredSspSupport = true;
        // Scaling is on for every display mode except the one fixed string.
        advanced.SmartSizing = preferences.DisplayMode != "原始尺寸";
        advanced.RedirectClipboard = true;
        advanced.RedirectDrives = false;
        advanced.RedirectPrinters = false;
        advanced.RedirectPorts = false;
        advanced.RedirectSmartCards = false;
        advanced.PerformanceFlags = quality.PerformanceFlags;
        advanced.ContainerHandledFullScreen = 1;
        advanced.DisplayConnectionBar = true;
        advanced.PinConnectionBar = true;
        advanced.ConnectionBarShowMinimizeButton = true;
        advanced.ConnectionBarShowRestoreButton = true;
        RdpConnectionBar.TrySet(GetOcx(), connectionCaption);
        advanced.AuthenticationLevel = 0;
        advanced.EnableAutoReconnect = false;
        advanced.NetworkConnectionType = quality.NetworkType;
        advanced.BandwidthDetection = true;
        try {
            // Hardware mode is set through IRdpExtendedSettings. A control without that interface
            // throws InvalidCastException, and a rejected property throws COMException. Either way
            // the rest of the configuration stays in place.
            object acceleration = preferences.HardwareAcceleration;
            ((IRdpExtendedSettings)GetOcx()).PutProperty("EnableHardwareMode", ref acceleration);
        } catch (Exception ex) when (ex is COMException or InvalidCastException) {
        }
        dyn.SecuredSettings2.KeyboardHookMode = 1;
    }

    /// <summary>
    /// Queries the control for the interface with the fixed IID and calls the function at vtable
    /// slot 63 with the value 0, throwing on any failing HRESULT. Each pointer is released in its
    /// own finally, the inner one first, so neither leaks if a call throws.
    /// </summary>
    private static void DisableCredentialPrompt(object control) {
        IntPtr nativeControl = Marshal.GetIUnknownForObject(control);
        try {
            Guid extendedSettingsIid = new("4f6996d5-d7b1-412c-b0ff-063718566907");
            Marshal.ThrowExceptionForHR(Marshal.QueryInterface(nativeControl, in extendedSettingsIid, out IntPtr extendedSettings));
            try {
                // Disable the mstscax Authenticate/Authenticating dialog at the native object.
                IntPtr vtable = Marshal.ReadIntPtr(extendedSettings);
                // The offset scales with IntPtr.Size, so slot 63 is 504 bytes in a 64-bit process
                // and 252 bytes in a 32-bit one.
                IntPtr setNative = Marshal.ReadIntPtr(vtable, 63 * IntPtr.Size);
                SetVariantBool setVariantBool = Marshal.GetDelegateForFunctionPointer<SetVariantBool>(setNative);
                Marshal.ThrowExceptionForHR(setVariantBool(extendedSettings, 0));
            } finally {
                Marshal.Release(extendedSettings);
            }
        } finally {
            Marshal.Release(nativeControl);
        }
    }

    public void Disconnect() {
        // Set before the call so that the OnDisconnected it triggers is not reported through
        // ConnectionEnded.
        programmaticDisconnect = true;
        try {
            dynamic dyn = ControlObject;
            if ((int)dyn.Connected != 0) dyn.Disconnect();
        } catch { }
    }

    public void SetFullScreen(bool enabled) {
        // When leaving full screen, the native caption text is removed before the switch. When
        // entering, it is updated after the switch. COM or binding errors skip the rest of the
        // steps without notice.
        if (!enabled) {
            NativeConnectionBarText.Remove(this);
        }
        try {
            RdpConnectionBar.TrySet(GetOcx(), connectionCaption);
            dynamic dyn = ControlObject;
            dyn.FullScreen = enabled;
            if (enabled) {
                NativeConnectionBarText.Update(this, connectionCaption);
            }
        } catch (Exception ex) when (ex is COMException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException) {
        }
    }

    internal bool SetConnectionCaption(string text) {
        connectionCaption = text;
        // Before the handle exists, the text is only stored and the method returns false.
        if (IsDisposed || !IsHandleCreated) {
            return false;
        }

        bool barApplied = RdpConnectionBar.TrySet(GetOcx(), text);
        bool textApplied = NativeConnectionBarText.Update(this, text);
        // The non-short-circuit | makes both calls run; the result is true if either one applied
        // the text.
        return barApplied | textApplied;
    }

    public void ResizeDesktop(int width, int height) {
        try {
            dynamic dyn = ControlObject;
            // Passes the same size as both the desktop and the physical dimensions, with 100 for
            // both scale values. If the call fails, the error is ignored and the current size
            // stays.
            dyn.UpdateSessionDisplaySettings((uint)width, (uint)height, (uint)width, (uint)height, 0u, 100u, 100u);
        } catch {
        }
    }

    /// <summary>
    /// Matches the native method called through the vtable: it takes the interface pointer and a
    /// 16-bit value and returns an HRESULT.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int SetVariantBool(IntPtr self, short value);
}
