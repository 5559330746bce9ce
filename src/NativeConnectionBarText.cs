/*
 * Draws a status string on the remote session's connection bar, a window of class BBarWindowClass
 * inside the host's form. Update finds exactly one such bar that belongs to the host's form on the
 * current UI thread. It subclasses that bar through BarHook and places a TextWindow child across
 * its middle, clear of toolbar buttons. Per-host State is kept in a weak table and torn down by
 * Remove, which also runs when the host or its form closes. Some bar messages re-run Layout, and
 * destroying the bar drops the overlay. Native failures are caught and reported as false.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

namespace CloudDesktop.Client;

internal static class NativeConnectionBarText
{
    private delegate bool EnumWindowsProc(IntPtr window, IntPtr parameter);

    private const uint GaRootOwner = 3;
    private const uint GwOwner = 4;

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr window, out uint process);

    [DllImport("user32.dll")]
    private static extern bool EnumThreadWindows(uint thread, EnumWindowsProc callback, IntPtr parameter);

    [DllImport("user32.dll")]
    private static extern bool EnumChildWindows(IntPtr parent, EnumWindowsProc callback, IntPtr parameter);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(IntPtr window, StringBuilder name, int max);

    [DllImport("user32.dll")]
    private static extern IntPtr GetAncestor(IntPtr window, uint flags);

    [DllImport("user32.dll")]
    private static extern IntPtr GetParent(IntPtr window);

    [DllImport("user32.dll")]
    private static extern IntPtr GetWindow(IntPtr window, uint command);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(IntPtr window);

    [DllImport("user32.dll")]
    private static extern bool IsWindow(IntPtr window);

    [DllImport("user32.dll")]
    private static extern bool GetClientRect(IntPtr window, out Rect rect);

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(IntPtr window, out Rect rect);

    [DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(IntPtr window);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr CreateWindowEx(
        uint extended, string className, string name, uint style,
        int x, int y, int width, int height,
        IntPtr parent, IntPtr menu, IntPtr instance, IntPtr parameter
    );

    [DllImport("user32.dll")]
    private static extern bool DestroyWindow(IntPtr window);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool SetWindowText(IntPtr window, string text);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(IntPtr window, IntPtr after, int x, int y, int width, int height, uint flags);

    [DllImport("user32.dll")]
    private static extern bool InvalidateRect(IntPtr window, IntPtr rect, bool erase);

    [DllImport("user32.dll")]
    private static extern IntPtr BeginPaint(IntPtr window, out PaintStruct paint);

    [DllImport("user32.dll")]
    private static extern bool EndPaint(IntPtr window, ref PaintStruct paint);

    [DllImport("user32.dll")]
    private static extern IntPtr GetDC(IntPtr window);

    [DllImport("user32.dll")]
    private static extern int ReleaseDC(IntPtr window, IntPtr dc);

    [DllImport("user32.dll")]
    private static extern int FillRect(IntPtr dc, ref Rect rect, IntPtr brush);

    [DllImport("gdi32.dll")]
    private static extern uint GetPixel(IntPtr dc, int x, int y);

    [DllImport("gdi32.dll")]
    private static extern IntPtr CreateSolidBrush(uint color);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr value);

    [DllImport("gdi32.dll")]
    private static extern IntPtr SelectObject(IntPtr dc, IntPtr value);

    [DllImport("gdi32.dll")]
    private static extern int SetBkMode(IntPtr dc, int mode);

    [DllImport("gdi32.dll")]
    private static extern uint SetTextColor(IntPtr dc, uint color);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int DrawText(IntPtr dc, string text, int length, ref Rect rect, uint format);

    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr CreateFont(
        int height, int width, int escapement, int orientation, int weight,
        uint italic, uint underline, uint strikeOut, uint charset, uint output,
        uint clip, uint quality, uint pitch, string face
    );

    /// <summary>
    /// Entries are held weakly by host, so a State never keeps a collected host alive.
    /// </summary>
    private static readonly ConditionalWeakTable<RdpHost, State> States = new();

    internal static bool Update(RdpHost host, string text)
    {
        try
        {
            // Calls from any thread other than the host's own return false instead of marshalling.
            if (host.IsDisposed || !host.IsHandleCreated || host.InvokeRequired)
            {
                return false;
            }
            var thread = GetWindowThreadProcessId(host.Handle, out var process);
            if (thread != GetCurrentThreadId() || process != Environment.ProcessId)
            {
                return false;
            }
            var form = host.FindForm();
            if (form is null || form.IsDisposed || !form.IsHandleCreated)
            {
                return false;
            }
            // If the host has moved to another form, the old State is torn down and a new one is
            // bound to the current form.
            var state = States.GetValue(host, _ => new State(host, form, thread));
            if (!ReferenceEquals(state.Form, form))
            {
                Remove(host);
                state = States.GetValue(host, _ => new State(host, form, thread));
            }
            return state.Update(text);
        }
        catch (Exception error) when (IsDisplayFailure(error))
        {
            Remove(host);
            return false;
        }
    }

    internal static void Remove(RdpHost host)
    {
        try
        {
            // Only the thread that created the State may dispose it; calls from other threads
            // return without effect.
            if (!States.TryGetValue(host, out var state) || state.Thread != GetCurrentThreadId())
            {
                return;
            }
            States.Remove(host);
            state.Dispose();
        }
        // 关闭阶段控件句柄会先失效，但托管桥接对象仍应能同步退出；这里不写日志以保持安静路径。
        catch (Exception error) when (IsDisplayFailure(error))
        {
        }
    }

    /// <summary>
    /// These exception types are treated as expected native-display failures; anything else
    /// propagates to the caller.
    /// </summary>
    private static bool IsDisplayFailure(Exception error) =>
        error is Win32Exception or ExternalException or InvalidOperationException or ArgumentException or EntryPointNotFoundException;

    /// <summary>
    /// Holds the bar subclass, the overlay window and the latest text for one host. It subscribes
    /// to host and form close events until disposed.
    /// </summary>
    private sealed class State : IDisposable
    {
        private readonly RdpHost host;
        internal readonly Form Form;
        internal readonly uint Thread;
        private BarHook? hook;
        private TextWindow? label;
        private bool disposed;
        private string text = "";

        internal State(RdpHost host, Form form, uint thread)
        {
            this.host = host;
            Form = form;
            Thread = thread;
            host.Disposed += Closed;
            form.FormClosed += FormClosed;
        }

        private void Closed(object? sender, EventArgs args) => Remove(host);

        private void FormClosed(object? sender, FormClosedEventArgs args) => Remove(host);

        internal bool Update(string value)
        {
            if (disposed)
            {
                return false;
            }
            text = value;
            // The counter is shared by the top-level and child walks. Past 2048 windows both
            // callbacks return false and enumeration stops.
            var matches = new HashSet<IntPtr>();
            var visited = 0;
            EnumWindowsProc inspect = (IntPtr child, IntPtr unused) => {
                // 遍历预算有界；超限宁可不显示也不持续遍历。
                if (++visited > 2048)
                {
                    return false;
                }
                if (IsScopedBar(child))
                {
                    matches.Add(child);
                }
                return true;
            };
            // Walks every top-level window of the UI thread and each one's descendants, collecting
            // scoped bars.
            EnumThreadWindows(Thread, (IntPtr top, IntPtr unused) => {
                inspect(top, unused);
                EnumChildWindows(top, inspect, IntPtr.Zero);
                return visited <= 2048;
            }, IntPtr.Zero);
            // Zero matches or more than one, which is ambiguous, detaches the overlay instead of
            // guessing.
            if (visited > 2048 || matches.Count != 1)
            {
                Detach();
                return false;
            }
            var bar = matches.Single();
            // The bar is subclassed again only when its handle changed, so repeated updates keep
            // one hook.
            if (hook is null || hook.Handle != bar)
            {
                Detach();
                hook = new BarHook(this, bar);
            }
            Layout();
            // Reports success only if layout left a live, visible label. A bar too small for text
            // yields false.
            return label is not null && IsWindow(label.Handle) && IsWindowVisible(label.Handle);
        }

        private bool IsScopedBar(IntPtr window)
        {
            // Rejects the window if host or form is gone, or if it is hidden or belongs to another
            // thread or process.
            if (
                host.IsDisposed || !host.IsHandleCreated
                || Form.IsDisposed || !Form.IsHandleCreated
                || !IsWindowVisible(window)
                || GetWindowThreadProcessId(window, out var process) != Thread
                || process != Environment.ProcessId
            )
            {
                return false;
            }
            var windowClass = new StringBuilder(128);
            GetClassName(window, windowClass, windowClass.Capacity);
            if (!string.Equals(windowClass.ToString(), "BBarWindowClass", StringComparison.Ordinal))
            {
                return false;
            }
            // Form, host and candidate must share the same root owner before the parent chain is
            // checked.
            var root = GetAncestor(Form.Handle, GaRootOwner);
            if (
                root == IntPtr.Zero || GetAncestor(host.Handle, GaRootOwner) != root
                || GetAncestor(window, GaRootOwner) != root
            )
            {
                return false;
            }
            // 沿父窗口与拥有者链向上查找，只接受归属当前主窗体的标题条。
            var queue = new Queue<IntPtr>();
            var visited = new HashSet<IntPtr>();
            queue.Enqueue(window);
            // Breadth-first over parent and owner links, visiting at most 64 distinct windows.
            // Windows from another thread or process are not expanded.
            while (queue.Count > 0 && visited.Count < 64)
            {
                var candidate = queue.Dequeue();
                if (candidate == IntPtr.Zero || !visited.Add(candidate))
                {
                    continue;
                }
                if (candidate == Form.Handle)
                {
                    return true;
                }
                if (GetWindowThreadProcessId(candidate, out var candidateProcess) != Thread || candidateProcess != Environment.ProcessId)
                {
                    continue;
                }
                queue.Enqueue(GetParent(candidate));
                queue.Enqueue(GetWindow(candidate, GwOwner));
            }
            return false;
        }

        internal void Layout()
        {
            try
            {
                LayoutCore();
            }
            // 远端最小化等瞬时状态不是程序错误；取消覆盖层并让下一次导航/尺寸事件重新判定。
            catch (Exception error) when (IsDisplayFailure(error))
            {
                DestroyLabel();
            }
        }

        /// <summary>
        /// Fits the label into the bar's client area between equal side margins, so the text stays
        /// centred.
        /// </summary>
        private void LayoutCore()
        {
            if (disposed || hook is null)
            {
                return;
            }
            var bar = hook.Handle;
            if (bar == IntPtr.Zero || !IsScopedBar(bar) || !GetClientRect(bar, out var client))
            {
                DestroyLabel();
                return;
            }
            var width = client.Right - client.Left;
            var height = client.Bottom - client.Top;
            var dpi = GetDpiForWindow(bar);
            if (dpi == 0)
            {
                dpi = 96;
            }
            // The minimum margin is the larger of three bar heights and dpi pixels. For example, a
            // 22-pixel bar at 120 dpi gives max(66, 120) = 120.
            var margin = Math.Max(height * 3, (int)dpi);
            if (GetWindowRect(bar, out var screen))
            {
                // Only visible direct toolbar children count; their screen rectangles are
                // converted to bar coordinates.
                EnumChildWindows(bar, (child, unused) => {
                    if (GetParent(child) != bar || !IsWindowVisible(child))
                    {
                        return true;
                    }
                    var childClass = new StringBuilder(128);
                    GetClassName(child, childClass, childClass.Capacity);
                    if (childClass.ToString() != "ToolbarWindow32" || !GetWindowRect(child, out var rect))
                    {
                        return true;
                    }
                    var left = rect.Left - screen.Left;
                    var right = rect.Right - screen.Left;
                    var center = (left + right) / 2;
                    // A toolbar in the left half reserves its right edge plus 6; one in the right
                    // half reserves the distance from its left edge to the bar's end plus 6. With
                    // a 600-wide bar, a toolbar at 0–90 reserves 96, and one at 520–600 reserves
                    // 86.
                    var reserve = center < width / 2 ? right + 6 : width - left + 6;
                    margin = Math.Max(margin, reserve);
                    return true;
                }, IntPtr.Zero);
            }
            // Needs at least 12 pixels of height and 80 of text width. A 600-wide bar with a 120
            // margin leaves 360, which is enough.
            if (height < 12 || width - margin * 2 < 80)
            {
                DestroyLabel();
                return;
            }
            if (label is null)
            {
                label = new TextWindow(bar);
            }
            // 背景色取自标签左侧的标题条像素，文字颜色再按其亮度选择，避免失去反差。
            var color = 0x202020u;
            var dc = GetDC(bar);
            if (dc != IntPtr.Zero)
            {
                try
                {
                    // Samples the bar three pixels left of the label, between it and any left
                    // toolbar, three pixels above its bottom, clamped to row 0. An all-ones result
                    // is GetPixel's failure value and keeps the dark default.
                    var sample = GetPixel(dc, margin - 3, Math.Max(0, height - 3));
                    if (sample != uint.MaxValue)
                    {
                        color = sample;
                    }
                }
                finally
                {
                    ReleaseDC(bar, dc);
                }
            }
            label.UpdateText(text, margin, 0, width - margin * 2, height, dpi, color);
        }

        /// <summary>
        /// The hook calls this when its bar is destroyed. A stale hook that was already replaced is
        /// ignored.
        /// </summary>
        internal void BarDestroyed(BarHook bar)
        {
            if (!ReferenceEquals(hook, bar))
            {
                return;
            }
            DestroyLabel();
            hook = null;
        }

        private void DestroyLabel()
        {
            // The field is cleared before disposal, so a re-entrant layout during destruction does
            // not reuse the dying window.
            var value = label;
            label = null;
            value?.Dispose();
        }

        private void Detach()
        {
            DestroyLabel();
            hook?.Dispose();
            hook = null;
        }

        /// <summary>
        /// Safe to call twice. The event handlers are removed even if Detach throws.
        /// </summary>
        public void Dispose()
        {
            if (disposed)
            {
                return;
            }
            disposed = true;
            try
            {
                Detach();
            }
            finally
            {
                host.Disposed -= Closed;
                Form.FormClosed -= FormClosed;
            }
        }
    }

    /// <summary>
    /// Subclasses the bar through NativeWindow so the overlay can follow the bar's messages without
    /// replacing its behaviour.
    /// </summary>
    private sealed class BarHook : NativeWindow, IDisposable
    {
        private readonly State state;

        internal BarHook(State state, IntPtr bar)
        {
            this.state = state;
            AssignHandle(bar);
        }

        protected override void WndProc(ref Message message)
        {
            var value = message.Msg;
            // The original window procedure runs first for every message, including the ones acted
            // on below.
            base.WndProc(ref message);
            // 标题条可自行销毁；先处理消息再结束生命周期。
            if (value == 0x0082)
            {
                state.BarDestroyed(this);
                if (Handle != IntPtr.Zero)
                {
                    ReleaseHandle();
                }
                return;
            }
            // Only this fixed set of messages triggers a new layout; all other messages pass
            // through untouched.
            if (value is 0x0005 or 0x0018 or 0x0047 or 0x02e0)
            {
                state.Layout();
            }
        }

        public void Dispose()
        {
            // Releasing only removes the subclass; the bar itself stays alive.
            if (Handle != IntPtr.Zero)
            {
                ReleaseHandle();
            }
        }
    }

    /// <summary>
    /// A child window of the bar that paints the text over a background sampled from the bar. It
    /// owns its font handle.
    /// </summary>
    private sealed class TextWindow : NativeWindow, IDisposable
    {
        private uint background;
        private IntPtr font;
        private int fontHeight;
        private string text = "";

        internal TextWindow(IntPtr bar)
        {
            // The window starts at 1×1 in the corner; UpdateText gives it its real position and
            // size. Creation failure throws Win32Exception, which Layout treats as a display
            // failure.
            var window = CreateWindowEx(
                0x08000020, "STATIC", "", 0x50000000,
                0, 0, 1, 1, bar, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero
            );
            if (window == IntPtr.Zero)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            AssignHandle(window);
        }

        internal void UpdateText(string value, int x, int y, int width, int height, uint dpi, uint color)
        {
            text = value;
            background = color;
            // Font height follows dpi and is kept between 10 and the bar height minus 6. A
            // 24-pixel bar at 120 dpi gives round(15) = 15, min(18, 15) = 15, max(10, 15) = 15.
            var nextFontHeight = Math.Max(10, Math.Min(height - 6, (int)Math.Round(12.0 * dpi / 96)));
            // The font is rebuilt only when its height changes, and the previous handle is deleted
            // first.
            if (font == IntPtr.Zero || fontHeight != nextFontHeight)
            {
                if (font != IntPtr.Zero)
                {
                    DeleteObject(font);
                }
                // A negative height asks for that character height rather than cell height.
                font = CreateFont(-nextFontHeight, 0, 0, 0, 400, 0, 0, 0, 1, 0, 0, 5, 0, "Segoe UI");
                fontHeight = nextFontHeight;
            }
            SetWindowText(Handle, value);
            SetWindowPos(Handle, IntPtr.Zero, x, y, width, height, 0x0050);
            InvalidateRect(Handle, IntPtr.Zero, false);
        }

        protected override void WndProc(ref Message message)
        {
            // 覆盖层不可成为焦点，也不响应命中、激活或鼠标消息。
            if (message.Msg == 0x0084)
            {
                message.Result = (nint)(-1);
                return;
            }
            if (message.Msg == 0x0021)
            {
                message.Result = (nint)3;
                return;
            }
            if (message.Msg == 0x0014)
            {
                message.Result = (nint)1;
                return;
            }
            // Fills the whole client area with the sampled colour, then draws the text with a
            // transparent background.
            if (message.Msg == 0x000f)
            {
                var dc = BeginPaint(Handle, out var paint);
                try
                {
                    if (dc != IntPtr.Zero && GetClientRect(Handle, out var rect))
                    {
                        var brush = CreateSolidBrush(background);
                        try
                        {
                            FillRect(dc, ref rect, brush);
                        }
                        finally
                        {
                            DeleteObject(brush);
                        }
                        var oldFont = font == IntPtr.Zero ? IntPtr.Zero : SelectObject(dc, font);
                        SetBkMode(dc, 1);
                        // A colour value stores red in the low byte, then green, then blue. The
                        // default 0x202020 gives 32, which is below 160, so the text is white.
                        var luminance = (background & 0xff) * 0.299 + ((background >> 8) & 0xff) * 0.587 + ((background >> 16) & 0xff) * 0.114;
                        SetTextColor(dc, luminance > 160 ? 0x000000u : 0xffffffu);
                        DrawText(dc, text, text.Length, ref rect, 0x00008825);
                        if (oldFont != IntPtr.Zero)
                        {
                            // The previous font is put back before EndPaint so the device context
                            // is returned as it was received.
                            SelectObject(dc, oldFont);
                        }
                    }
                }
                finally
                {
                    EndPaint(Handle, ref paint);
                }
                message.Result = IntPtr.Zero;
                return;
            }
            base.WndProc(ref message);
        }

        public void Dispose()
        {
            if (Handle != IntPtr.Zero)
            {
                if (IsWindow(Handle))
                {
                    DestroyWindow(Handle);
                }
                // 销毁过程可能已释放句柄；仍存活的包装器需显式断开。
                if (Handle != IntPtr.Zero)
                {
                    ReleaseHandle();
                }
            }
            // The font belongs to this window alone and is freed with it.
            if (font != IntPtr.Zero)
            {
                DeleteObject(font);
                font = IntPtr.Zero;
            }
        }
    }

    /// <summary>
    /// Field order matches the native rectangle layout used by the calls above.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Rect
    {
        internal int Left;
        internal int Top;
        internal int Right;
        internal int Bottom;
    }

    /// <summary>
    /// Sequential layout with 32 reserved bytes matches the native paint structure that BeginPaint
    /// fills.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct PaintStruct
    {
        internal IntPtr Hdc;
        internal int Erase;
        internal Rect Paint;
        internal int Restore;
        internal int IncUpdate;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        internal byte[] Reserved;
    }
}
