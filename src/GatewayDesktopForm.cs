/*
 * Hosts the remote desktop gateway page in a WebView2 view locked to that single page. The view
 * runs in a private session with permissions, pop-ups, frame navigation, dev tools and autofill
 * turned off. The platform's session cookie is copied into the view, and a startup script is
 * injected that gives the page a promise-based cloudGateway bridge and changes the page's layout
 * and scaling to match the user's preferences. Requests from the page arrive through
 * WebMessageReceived, and answers go back through Reply.
 */
using System.Globalization;
using System.Net;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace CloudDesktop.Client;

/// <summary>Out-of-process gateway WebView, isolating native RDP rendering from the client.</summary>
sealed partial class GatewayDesktopForm : DesktopSessionForm
{
    private readonly PlatformClient platform;
    private readonly Preferences preferences;
    private readonly Uri page;
    private readonly WebView2 viewer = new() { Dock = DockStyle.Fill };
    private JsonElement grant;
    private bool handling;

    internal GatewayDesktopForm(PlatformClient platform, Preferences preferences)
        : base("工作桌面 · Chrome", preferences.FullScreen)
    {
        this.platform = platform;
        this.preferences = preferences;
        page = new(platform.Origin, "/gateway/index.html");
        Controls.Add(viewer);
        // The viewer starts once the form is shown. Any startup error becomes a warning and the
        // window closes, unless the form is already gone.
        Shown += async (_, _) =>
        {
            try { await OpenViewer(); }
            catch (Exception)
            {
                if (!IsDisposed)
                    Fail("工作桌面组件启动失败，请检查 WebView2 运行环境后重试。");
            }
        };
    }

    private void Fail(string message)
    {
        MessageBox.Show(this, message, "连接工作桌面", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        Close();
    }

    private async Task OpenViewer()
    {
        var options = new CoreWebView2EnvironmentOptions();
        if (!preferences.HardwareAcceleration) options.AdditionalBrowserArguments = "--disable-gpu";
        // Each acceleration setting gets its own user data folder, so switching the setting never
        // reuses a profile that was created with the other browser arguments.
        string profile = preferences.HardwareAcceleration ? "GatewayViewer" : "GatewayViewerSoftware";
        CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(
            null, Path.Combine(Preferences.Folder, profile), options);
        // The form can be closed during any await, so each await is followed by a disposal check.
        if (IsDisposed) return;
        CoreWebView2ControllerOptions controllerOptions = environment.CreateCoreWebView2ControllerOptions();
        // InPrivate mode keeps cookies and other browsing data out of the on-disk profile.
        controllerOptions.IsInPrivateModeEnabled = true;
        await viewer.EnsureCoreWebView2Async(environment, controllerOptions);
        if (IsDisposed) return;
        CoreWebView2 core = viewer.CoreWebView2;
        core.Settings.AreHostObjectsAllowed = false;
        core.Settings.AreDevToolsEnabled = false;
        core.Settings.AreDefaultContextMenusEnabled = false;
        core.Settings.IsPasswordAutosaveEnabled = false;
        core.Settings.IsGeneralAutofillEnabled = false;
        core.PermissionRequested += (_, e) =>
            e.State = CoreWebView2PermissionState.Deny;
        core.NewWindowRequested += (_, e) => e.Handled = true;
        // Only the exact gateway URL may load. Links and redirects to anything else are cancelled.
        core.NavigationStarting += (_, e) => e.Cancel = e.Uri != page.AbsoluteUri;
        core.FrameNavigationStarting += (_, e) => e.Cancel = true;
        core.NavigationCompleted += (_, e) =>
        {
            // Navigations cancelled by the handlers above finish as OperationCanceled, so that
            // status does not count as a load failure.
            if (!e.IsSuccess && !IsDisposed && e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled)
                Fail("网关页面未能载入，请检查网络后重试。");
        };
        core.WebMessageReceived += async (_, e) => await HandleMessage(e);
        // The platform session cookie is made Secure, HttpOnly and SameSite=Strict, scoped to the
        // gateway host, so the page load is authenticated.
        if (platform.NavigationCookie is Cookie session)
        {
            CoreWebView2Cookie cookie = core.CookieManager.CreateCookie(
                session.Name, session.Value, page.Host, "/");
            cookie.IsSecure = true;
            cookie.IsHttpOnly = true;
            cookie.SameSite = CoreWebView2CookieSameSiteKind.Strict;
            core.CookieManager.AddOrUpdateCookie(cookie);
        }

        // Runs in every document before its own scripts, but acts only in the top-level gateway
        // page. Calls to offer, renew and sign post a message with a random id and return a
        // promise. The matching reply settles it, and the promise is rejected after 60 seconds
        // with no reply. Edge scrolling ramps linearly within 32 px of an edge up to 640 px/s: a
        // pointer 8 px from the left edge scrolls at -480 px/s, and each frame step is capped at
        // 48 ms. In automatic resolution, a 2560×1440 area with a 1920×1080 limit scales by 0.75
        // to 1920×1080, and sizes never go below 640×480. The page's requestedSize, resizeDesktop
        // and fitDisplay are replaced only if they exist. Sizes are resent only when the client or
        // the size changes.
        const string script = """
        if (self === top && location.href === VIEWER_PAGE) {
            const pending = new Map();
            const bridge = window.chrome.webview;
            bridge.addEventListener('message', ({data}) => {
                const item = pending.get(data.id);
                if (!item) return;
                pending.delete(data.id);
                clearTimeout(item.timer);
                if (data.error) item.reject(new Error(data.error));
                else item.resolve(data.value);
            });
            function ask(method, challenge) {
                return new Promise((resolve,reject) => {
                    const id = crypto.randomUUID();
                    const timer = setTimeout(() => { pending.delete(id); reject(new Error('网关授权超时。')); },60000);
                    pending.set(id,{resolve,reject,timer});
                    bridge.postMessage({id,method,challenge});
                });
            }
            window.cloudGateway = Object.freeze({
                offer: () => ask('offer'),
                renew: ENABLE_RECONNECT ? () => ask('renew') : undefined,
                sign: challenge => ask('sign',challenge),
                close: () => bridge.postMessage({id:crypto.randomUUID(),method:'close'})
            });

            document.addEventListener('DOMContentLoaded', () => {
                const header = document.querySelector('header');
                const status = document.getElementById('status');
                const screen = document.getElementById('screen');
                const resolution = document.getElementById('resolution');
                if (!header || !status || !screen || !resolution) return;
                header.style.display = 'none';
                document.body.style.backgroundColor = '#000';
                const displayMode = DISPLAY_MODE;
                const scrollMode = SCROLL_MODE;
                screen.style.alignItems = 'safe center';
                screen.style.overflow = scrollMode === '滚动条' ? 'scroll' :
                    scrollMode === '边缘滚动' || displayMode === '适应窗口' ? 'hidden' : 'auto';
                if (scrollMode === '边缘滚动') {
                    let x=0,y=0,frame=0,last=0;
                    function stop(){
                        cancelAnimationFrame(frame);
                        x=y=frame=last=0;
                    }
                    function pan(time){
                        const seconds=last?Math.min(time-last,48)/1000:0;
                        last=time;
                        screen.scrollBy(x*seconds,y*seconds);
                        frame=requestAnimationFrame(pan);
                    }
                    function speed(position,length){
                        if(position<32)return -640*(1-position/32);
                        if(position>length-32)return 640*(1-(length-position)/32);
                        return 0;
                    }
                    screen.addEventListener('pointermove',event=>{
                        const rect=screen.getBoundingClientRect();
                        x=screen.scrollWidth>screen.clientWidth?speed(event.clientX-rect.left,rect.width):0;
                        y=screen.scrollHeight>screen.clientHeight?speed(event.clientY-rect.top,rect.height):0;
                        if(!x&&!y)stop();
                        else if(!frame)frame=requestAnimationFrame(pan);
                    });
                    screen.addEventListener('pointerleave',stop);
                    window.addEventListener('blur',stop);
                }
                const fixed = SESSION_RESOLUTION;
                if (Array.from(resolution.options).some(option => option.value === fixed))
                    resolution.value = fixed;

                // Keep automatic mode within the chosen pixel budget while tracking the window aspect ratio.
                if (typeof requestedSize === 'function') {
                    requestedSize = () => {
                        if (resolution.value !== 'auto') return resolution.value.split('x').map(Number);
                        const width = Math.max(640,screen.clientWidth);
                        const height = Math.max(480,screen.clientHeight);
                        const scale = Math.min(1,MAX_WIDTH / width,MAX_HEIGHT / height);
                        return [Math.max(640,Math.floor(width * scale)),Math.max(480,Math.floor(height * scale))];
                    };
                }
                if (typeof resizeDesktop === 'function') {
                    let lastClient, lastWidth, lastHeight;
                    resizeDesktop = () => {
                        if (!connected || !inputAllowed) return;
                        const [width, height] = requestedSize();
                        if (client !== lastClient || width !== lastWidth || height !== lastHeight) {
                            client.sendSize(width, height);
                            lastClient = client;
                            lastWidth = width;
                            lastHeight = height;
                        }
                        fitDisplay();
                    };
                    resolution.onchange = resizeDesktop;
                }
                if (typeof fitDisplay === 'function') {
                    fitDisplay = () => {
                        if (!client) return;
                        const display = client.getDisplay();
                        const width = display.getWidth(), height = display.getHeight();
                        if (!width || !height) return;
                        const horizontal=screen.clientWidth/width,vertical=screen.clientHeight/height;
                        const scale=displayMode==='原始尺寸'?1:displayMode==='全屏填满'?Math.max(horizontal,vertical):Math.min(horizontal,vertical);
                        if (display.getScale() !== scale) display.scale(scale);
                        const dimensions = document.getElementById('dimensions');
                        if (dimensions) dimensions.textContent = width + ' × ' + height;
                    };
                }

                // Move connection and control notices out of the hidden toolbar.
                Object.assign(status.style,{
                    position:'fixed',left:'50%',top:'50%',transform:'translate(-50%,-50%)',
                    textAlign:'center',color:'#fff',background:'#121821',padding:'10px 16px',
                    borderRadius:'8px',pointerEvents:'none',zIndex:'10'
                });
                document.body.append(status);
                const updateStatus = () => { status.hidden = status.textContent.trim() === '已连接'; };
                new MutationObserver(updateStatus).observe(status,{childList:true,characterData:true,subtree:true});
                updateStatus();
                resolution.dispatchEvent(new Event('change'));
            },{once:true});
        }
        """;
        // String values are inserted as JSON literals so they arrive quoted and escaped. The
        // limits are formatted with the invariant culture, and '×' is changed to 'x' to match the
        // form the script splits. The script is registered before Navigate, so it is in place for
        // the first load.
        await core.AddScriptToExecuteOnDocumentCreatedAsync(script
            .Replace("VIEWER_PAGE", JsonSerializer.Serialize(page.AbsoluteUri))
            .Replace("ENABLE_RECONNECT", preferences.Reconnect ? "true" : "false")
            .Replace("SESSION_RESOLUTION", JsonSerializer.Serialize(preferences.Resolution.Replace('×', 'x')))
            .Replace("DISPLAY_MODE", JsonSerializer.Serialize(preferences.DisplayMode))
            .Replace("SCROLL_MODE", JsonSerializer.Serialize(preferences.ScrollMode))
            .Replace("MAX_WIDTH", preferences.AutomaticLimit.Width.ToString(CultureInfo.InvariantCulture))
            .Replace("MAX_HEIGHT", preferences.AutomaticLimit.Height.ToString(CultureInfo.InvariantCulture)));
        if (!IsDisposed)
            core.Navigate(page.AbsoluteUri);
    }

    private void Reply(object message)
    {
        // Replies are posted only while the form exists and the view is still on the gateway page,
        // so no other document receives them.
        if (IsDisposed || viewer.Source != page) return;
        viewer.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(message));
    }
}
