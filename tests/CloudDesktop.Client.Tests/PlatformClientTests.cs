using System.Text.Json;
using static CloudDesktop.Client.Tests.TestWebSocketServer;

namespace CloudDesktop.Client.Tests;

/// <summary>
/// PlatformClient's rules: which addresses and routes it uses, how failures read, which challenges it
/// signs, and when its session is cleared.
/// </summary>
public class PlatformClientTests(SharedStandIn platform) : IClassFixture<SharedStandIn>
{
    [Fact]
    public void RejectsAnAddressWithCredentialsQueryFragmentOrPlainHttpOffLoopback()
    {
        foreach (var address in new[] { "http://user:secret@127.0.0.1:5080/api", "https://127.0.0.1/api?tenant=1", "https://127.0.0.1/api#top", "http://platform.example/api", "ftp://127.0.0.1/api" })
            Assert.Throws<ArgumentException>(() => new PlatformClient(address));
        foreach (var address in new[] { "http://127.0.0.1:5080/api", "https://127.0.0.1/api/" }) new PlatformClient(address).Dispose();
    }

    [Fact]
    public async Task CallRefusesRoutesThatCouldLeaveTheApiAndSendsNothing()
    {
        using var server = new TestWebSocketServer { Http = (_, _) => (200, "{\"ok\":true}") };
        using var client = new PlatformClient(server.Api);
        foreach (var route in new[] { "client/connection", "/client/../../admin", "/client:8080/x", "/client\\..\\admin" })
            await Assert.ThrowsAsync<ArgumentException>(() => client.Call(route));
        Assert.Empty(server.Seen());
        Assert.True((await client.Call("/health")).GetProperty("ok").GetBoolean());
        Assert.Equal(["GET /api/health"], server.Seen());
        Assert.Equal($"http://127.0.0.1:{new Uri(server.Api).Port}", server.LastHeaders["Origin"]);
    }

    [Fact]
    public async Task FailuresReadByKnownIdFirstThenByStatusAndUnreadableBodiesAsInvalidResponse()
    {
        var reply = (Status: 0, Body: "");
        using var server = new TestWebSocketServer { Http = (_, _) => reply };
        using var client = new PlatformClient(server.Api);
        var cases = new (int Status, string Body, string Id, string Message)[]
        {
            (429, "{\"err\":\"login-locked\"}", "login-locked", "验证失败5次，请联系管理员解锁。"),
            (429, "{\"err\":\"slow-down\"}", "slow-down", "操作频繁，请稍后重试。"),
            (423, "{\"err\":\"desktop-locked\"}", "desktop-locked", "连接已锁定，请联系管理员。"),
            (404, "{\"err\":\"not-found\"}", "not-found", "功能未开放，请联系管理员。"),
            (403, "{\"err\":\"restart-disabled\"}", "restart-disabled", "无操作权限或未分配云电脑。"),
            (401, "{}", "request-failed", "账号或密码错误，或登录已失效。"),
            (500, "{\"err\":null}", "request-failed", "服务不可用，请稍后重试。"),
            (502, "<html>bad gateway</html>", "invalid-response", "平台响应异常，请稍后重试。"),
            (200, "", "invalid-response", "平台响应异常，请稍后重试。"),
        };
        foreach (var (status, body, id, message) in cases)
        {
            reply = (status, body);
            var error = await Assert.ThrowsAsync<PlatformException>(() => client.Call("/client/anything", new { }));
            Assert.Equal((status, id, message), (error.Status, error.Code, error.Message));
        }
    }

    [Fact]
    public async Task SignInNeedsThePassphraseAndPlatformRefusalsReadInPlainWords()
    {
        using var client = new PlatformClient(platform.StandIn.Api);
        var error = await Assert.ThrowsAsync<PlatformException>(() => client.Login("zhangsan", "Passw0rd!"));
        Assert.Equal((403, "navigation-required", "请先输入公司口令。"), (error.Status, error.Code, error.Message));
        Assert.False(await client.CheckNavigation("别的公司"));
        Assert.True(await client.CheckNavigation("示例科技"));
        error = await Assert.ThrowsAsync<PlatformException>(() => client.Login("zhangsan", "wrong"));
        Assert.Equal((401, "invalid-credentials", "账号或密码错误，或登录已失效。"), (error.Status, error.Code, error.Message));
        Assert.False(client.SignedIn);
        Assert.Equal("cd-5a1f8e3b2c4d6071", (await client.Login("zhangsan", "Passw0rd!")).GetProperty("desktopId").GetString());
        error = await Assert.ThrowsAsync<PlatformException>(() => client.ChangePassword("Passw0rd!", "short"));
        Assert.Equal((400, "password-length", "新密码须为 8 至 128 位。"), (error.Status, error.Code, error.Message));
        // A refused change leaves the session usable.
        Assert.True(client.SignedIn);
        Assert.Equal("zhangsan", client.Username);
        Assert.Equal("RUNNING", (await client.View()).GetProperty("cloud").GetString());
    }

    [Fact]
    public async Task OffersSignOnlyChallengesMatchingTheSessionAndAMissingNativePermitIsRenamed()
    {
        Func<string, string, string>? spoil = null;
        var issued = 0;
        using var server = new TestWebSocketServer();
        server.Http = (path, body) =>
        {
            if (path == "/api/client/connect") return (200, "{\"ticket\":\"T1\"}");
            if (path is "/api/client/native-permit" or "/api/client/gateway-permit") return (404, "{\"err\":\"not-found\"}");
            if (path != "/api/client/device-challenge") return null;
            var purpose = JsonDocument.Parse(body).RootElement.GetProperty("purpose").GetString()!;
            var id = "c" + ++issued;
            var text = server.Challenge(purpose, id, Sha(Token) + ":7" + (purpose == "VALIDATE" ? ":" + Sha("T1") : ""));
            return (200, JsonSerializer.Serialize(new { challengeId = id, challenge = spoil?.Invoke(purpose, text) ?? text }));
        };
        using var client = new PlatformClient(server.Api);
        await client.Login("wangwu", "secret");
        // One field of one challenge is wrong (index 7: an eighth field is added).
        foreach (var (purpose, index, value) in new[] { ("CONNECT", 0, "BM_DEVICE_V2"), ("CONNECT", 1, "VALIDATE"), ("CONNECT", 2, "c0"), ("CONNECT", 3, Sha("other")),
            ("CONNECT", 4, Sha(Token) + ":8"), ("CONNECT", 5, Sha("other-key")), ("CONNECT", 7, "extra"), ("VALIDATE", 4, Sha(Token) + ":7") })
        {
            spoil = (asked, text) => asked != purpose ? text : index == 7 ? text + "\n" + value : string.Join("\n", text.Split('\n').Select((field, at) => at == index ? value : field));
            Assert.Equal("连接验证请求不匹配。", (await Assert.ThrowsAsync<Exception>(() => client.NativeOffer())).Message);
            // Nothing was signed and sent after the bad challenge.
            Assert.Equal("POST /api/client/device-challenge", server.Seen().Last());
        }
        spoil = null;
        var missing = await Assert.ThrowsAsync<PlatformException>(() => client.NativeOffer());
        Assert.Equal((404, "native-permit-unavailable", "连接入口尚未开放。"), (missing.Status, missing.Code, missing.Message));
        Assert.Equal(["GET /api/client/connection", "POST /api/client/device-challenge", "POST /api/client/connect", "POST /api/client/device-challenge", "POST /api/client/native-permit"],
            server.Seen().Skip(server.Seen().Length - 5));
        var gateway = await Assert.ThrowsAsync<PlatformException>(() => client.GatewayOffer());
        Assert.Equal((404, "not-found", "功能未开放，请联系管理员。"), (gateway.Status, gateway.Code, gateway.Message));
    }

    [Fact]
    public async Task TheSessionIsClearedWhenTheFirstViewFailsAndWhenLogoutFails()
    {
        var view = (Status: 500, Body: "{}");
        using var server = new TestWebSocketServer();
        server.Http = (path, _) => path switch { "/api/client/connection" => view, "/api/client/logout" => (503, "{\"err\":\"maintenance\"}"), _ => null };
        using var client = new PlatformClient(server.Api);
        await Assert.ThrowsAsync<PlatformException>(() => client.Login("wangwu", "secret"));
        Assert.False(client.SignedIn);
        Assert.Equal("", client.Username);
        view = (200, "{\"connectionEpoch\":7}");
        await client.Login("wangwu", "secret");
        Assert.True(client.SignedIn);
        Assert.Equal(503, (await Assert.ThrowsAsync<PlatformException>(() => client.Logout())).Status);
        Assert.Equal("POST /api/client/logout", server.Seen().Last());
        Assert.False(client.SignedIn);
        Assert.Equal("", client.Username);
        Assert.Throws<InvalidOperationException>(() => client.SessionToken);
        // Signed out, Logout tells the platform nothing.
        var sent = server.Seen().Length;
        await client.Logout();
        Assert.Equal(sent, server.Seen().Length);
    }
}
