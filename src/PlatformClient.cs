/*
 * Wraps the platform's HTTP API for one session. Every request goes through Call, which checks the
 * route, adds the bearer token and an Origin header, parses the JSON reply, and turns failure
 * statuses into PlatformException with a user-facing message. Login creates a fresh P-256 key and
 * registers its public key. Connection requests fetch server challenges, check each challenge
 * field against the local session, and sign it with that key. The token, Username and key are
 * shared state, and Clear resets them together, so offers and SignNative work only after a
 * successful Login.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text;

namespace CloudDesktop.Client;

public sealed class PlatformClient : IDisposable
{
    /// <summary>
    /// Read once from assembly metadata and sent as clientVersion at login. It is null when the key
    /// is absent, and SingleOrDefault throws if the key appears twice.
    /// </summary>
    internal static readonly string? InstallVersion = typeof(PlatformClient).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>().SingleOrDefault(attribute => attribute.Key == "CloudDesktopInstallVersion")?.Value;
    /// <summary>
    /// The handler shares this container, so cookies the platform sets are sent back on later
    /// calls. CookieHeader and NavigationCookie also read them from here.
    /// </summary>
    private readonly Uri api; private readonly HttpClient http; private readonly CookieContainer cookies = new();
    private ECDsa? key; private string? token; public string Username { get; private set; } = "";
    public bool SignedIn => token is not null;
    public Uri Origin => new(api.GetLeftPart(UriPartial.Authority));
    /// <summary>
    /// Throws when signed out instead of returning null.
    /// </summary>
    internal string SessionToken => token ?? throw new InvalidOperationException("请先登录。");
    public PlatformClient(string address) {
        api = new Uri(address.TrimEnd('/') + "/", UriKind.Absolute);
        // Rejects embedded credentials, a query or a fragment, and allows plain http only for a
        // loopback host.
        if (api.UserInfo.Length > 0 || api.Query.Length > 0 || api.Fragment.Length > 0 || api.Scheme != "https" && (api.Scheme != "http" || !api.IsLoopback)) throw new ArgumentException("平台需要有效HTTPS地址");
        // Redirects are not followed and the system proxy is bypassed, so requests reach only the
        // configured host. Each call times out after 12 seconds.
        http = new(new HttpClientHandler{CookieContainer = cookies, UseCookies = true, AllowAutoRedirect = false, UseProxy = false}) { Timeout = TimeSpan.FromSeconds(12) };
    }
    public async Task<JsonElement> Call(string route, object? body=null, bool authenticated=true, CancellationToken cancellation=default) {
        // Requiring a rooted route without "..", ':' or '\\' keeps the combined URI under the API
        // base on the same scheme and host.
        if (!route.StartsWith('/') || route.Contains("..") || route.Contains(':') || route.Contains('\\')) throw new ArgumentException("Invalid API route");
        using var request = new HttpRequestMessage(body is null ? HttpMethod.Get : HttpMethod.Post, new Uri(api, route.TrimStart('/')));
        if (authenticated && token is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        request.Headers.Add("Origin", Origin.GetLeftPart(UriPartial.Authority));
        if (body is not null) request.Content = JsonContent.Create(body);
        using var response = await http.SendAsync(request, cancellation);
        // The body is parsed for every status and cloned so it outlives the disposed response.
        // Cancellation propagates, but any other read or parse failure, such as an empty body,
        // becomes "invalid-response".
        JsonElement result; try { result = (await response.Content.ReadFromJsonAsync<JsonElement>(cancellation)).Clone(); }
        catch (OperationCanceledException) { throw; }
        catch { throw new PlatformException((int)response.StatusCode, "invalid-response", "平台响应异常，请稍后重试。"); }
        if (!response.IsSuccessStatusCode) {
            // A missing or null "err" property falls back to "request-failed".
            string id = result.TryGetProperty("err",out var c)?c.GetString()??"request-failed":"request-failed";
            // Known ids win over the status code. For example, 429 with an unknown id yields the
            // rate-limit text, and any unlisted status gives the generic unavailable text.
            string message = id switch {
                "current-password-invalid" => "当前密码不正确。",
                "password-length" => "新密码须为 8 至 128 位。",
                "password-unchanged" => "新密码与当前密码相同。",
                "login-locked" => "验证失败5次，请联系管理员解锁。",
                "navigation-required" => "请先输入公司口令。",
                "navigation-company-mismatch" => "账号与公司不匹配，请检查口令。",
                "native-rdp-disabled" => "连接未启用，请联系管理员。",
                "restart-confirmation-required" => "请确认重启后再操作。",
                "restart-assignment-changed" => "设备状态已变化，请刷新后重试。",
                "account-login-disabled" => "登录未启用，请联系管理员。",
                _ => response.StatusCode switch {
                    System.Net.HttpStatusCode.Unauthorized => "账号或密码错误，或登录已失效。",
                    System.Net.HttpStatusCode.Forbidden => "无操作权限或未分配云电脑。",
                    (System.Net.HttpStatusCode)423 => "连接已锁定，请联系管理员。",
                    (System.Net.HttpStatusCode)429 => "操作频繁，请稍后重试。",
                    System.Net.HttpStatusCode.NotFound => "功能未开放，请联系管理员。",
                    _ => "服务不可用，请稍后重试。" } };
            throw new PlatformException((int)response.StatusCode, id, message);
        }
        return result;
    }
    /// <summary>
    /// Unauthenticated passphrase check: HIT returns true, SEARCH returns false, and any other
    /// outcome throws.
    /// </summary>
    public async Task<bool> CheckNavigation(string term) {
        var response = await Call("/public/navigation/verify", new { term }, false); return response.GetProperty("outcome").GetString() switch {
            "HIT"=>true, "SEARCH"=>false, _=>throw new Exception("公司入口响应异常，请重试。")
        };
    }
    public async Task<JsonElement> Login(string user, string password) {
        // A new key per sign-in means the server binds this session to a public key that no
        // earlier session used.
        Clear(); key=ECDsa.Create(ECCurve.NamedCurves.nistP256);
        try {
            var result=await Call("/client/account-login", new { user, pass=password, publicKey=Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()), clientVersion=InstallVersion }, false);
            // The token is stored before View so that the view request is authenticated. If View
            // fails, the catch clears the half-built session.
            token=result.GetProperty("token").GetString(); Username=user; return await View();
        } catch { Clear(); throw; }
    }
    /// <summary>
    /// The session is cleared only after the server accepts the change, which forces a new sign-in.
    /// A failing call leaves the session intact.
    /// </summary>
    internal async Task ChangePassword(string current,string replacement) { await Call("/client/password", new{currentPass=current,newPass=replacement}); Clear(); }
    public Task<JsonElement> View(CancellationToken cancellation=default)=>Call("/client/connection",cancellation:cancellation);
    /// <summary>
    /// Signs only a challenge of exactly seven newline-separated fields that match the format tag,
    /// purpose, challenge id, Username hash, caller context and this key's hash. The seventh field
    /// is not checked. The whole text is then signed with SHA-256 in DER form.
    /// </summary>
    private object Sign(JsonElement challenge,string purpose,string context){
        if(key is null)throw new Exception("请先登录");string body=challenge.GetProperty("challenge").GetString()??"";
        string[] fields=body.Split('\n');string id=challenge.GetProperty("challengeId").GetString()!;
        if(fields.Length!=7||fields[0]!="BM_DEVICE_V1"||fields[1]!=purpose||fields[2]!=id||fields[3]!=Hash(Username)||fields[4]!=context||fields[5]!=Hash(Convert.ToBase64String(key.ExportSubjectPublicKeyInfo())))throw new Exception("连接验证请求不匹配。");return new{challengeId=id,signature=Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(body),HashAlgorithmName.SHA256,DSASignatureFormat.Rfc3279DerSequence))};
    }
    /// <summary>
    /// Lowercase hex SHA-256 of the UTF-8 text, always 64 characters long.
    /// </summary>
    public static string Hash(string value)=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
    public Task<JsonElement> NativeOffer(CancellationToken cancellation=default)=>DesktopOffer(true,cancellation);
    public Task<JsonElement> GatewayOffer(CancellationToken cancellation=default)=>DesktopOffer(false,cancellation);
    /// <summary>
    /// The order is fixed: view, CONNECT challenge, signed connect for a ticket, VALIDATE challenge
    /// bound to that ticket, then the signed permit request.
    /// </summary>
    private async Task<JsonElement> DesktopOffer(bool native,CancellationToken cancellation){
        // The context ties signatures to this token and connection epoch, for example
        // "<tokenhash>:7".
        var view=await View(cancellation);string context=Hash(token!)+":"+view.GetProperty("connectionEpoch").GetInt64();
        var challenge=await Call("/client/device-challenge",new{purpose="CONNECT"},true,cancellation);
        var connect=await Call("/client/connect",Sign(challenge,"CONNECT",context),true,cancellation);string ticket=connect.GetProperty("ticket").GetString()!;
        var validateChallenge=await Call("/client/device-challenge",new{purpose="VALIDATE",ticket},true,cancellation);
        // VALIDATE extends the context with the ticket hash, as in "<tokenhash>:7:<tickethash>".
        var signed=JsonSerializer.SerializeToElement(Sign(validateChallenge,"VALIDATE",context+":"+Hash(ticket)));
        // A 404 on the native route is re-raised as "native-permit-unavailable". Gateway 404s keep
        // the generic mapping.
        try{return await Call(native?"/client/native-permit":"/client/gateway-permit",new{ticket,challengeId=signed.GetProperty("challengeId").GetString(),signature=signed.GetProperty("signature").GetString()},true,cancellation);}
        catch(PlatformException exception)when(native&&exception.Status==404){throw new PlatformException(404,"native-permit-unavailable","连接入口尚未开放。");}
    }
    /// <summary>
    /// Requires a GUID channelId. The signing context is
    /// "&lt;tokenhash&gt;:&lt;epoch&gt;:&lt;permithash&gt;:ws:&lt;channelId&gt;", which binds the
    /// signature to this permit and channel.
    /// </summary>
    public object SignNative(JsonElement challenge,JsonElement offer){
        if(!Guid.TryParse(challenge.GetProperty("channelId").GetString(),out _))throw new Exception("连接验证请求不匹配。");
        return Sign(challenge,"GATEWAY",Hash(token!)+":"+offer.GetProperty("epoch").GetInt64()+":"+Hash(offer.GetProperty("permit").GetString()!)+":ws:"+challenge.GetProperty("channelId").GetString());
    }
    /// <summary>
    /// Uses ws for http and wss for https. The absolute path replaces the API path rather than
    /// appending to it.
    /// </summary>
    public Uri NativeSocket=>new UriBuilder(Origin){Scheme=Origin.Scheme=="https"?"wss":"ws",Path="/api/client/native-socket"}.Uri;
    public string CookieHeader=>cookies.GetCookieHeader(api);
    internal Cookie? NavigationCookie=>cookies.GetCookies(api)["__Host-CDNavigation"];
    /// <summary>
    /// The time covers the full request and parse. A failed check throws instead of returning a
    /// time.
    /// </summary>
    public async Task<long> Health(){var watch=System.Diagnostics.Stopwatch.StartNew();await Call("/health",authenticated:false);return watch.ElapsedMilliseconds;}

    /// <summary>
    /// The server is told only when a token exists, but local state is cleared even if that call
    /// fails.
    /// </summary>
    public async Task Logout() { try { if (token is not null) await Call("/client/logout", new(), true); } finally { Clear(); } }
    private void Clear() { token = null; Username = ""; key?.Dispose(); key = null; }
    public void Dispose() { Clear(); http.Dispose(); }
}
