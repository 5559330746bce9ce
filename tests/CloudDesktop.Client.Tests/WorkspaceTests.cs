using System.Net;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text.Json;
using static CloudDesktop.Client.Tests.UiThread;

namespace CloudDesktop.Client.Tests;

/// <summary>The windows an employee works in, driven through their controls on one UI thread.</summary>
[Collection(Workspace.Name)]
public class WorkspaceTests
{
    const string Passphrase = "示例科技", Password = "Passw0rd!";
    /// <summary>A loopback port nothing listens on.</summary>
    static readonly string Unreachable = "http://127.0.0.1:" + ClosedPort() + "/api";

    /// <summary>
    /// ResetPreferences also runs UiThread.Start, so the display and data folder are ready before
    /// any form is built.
    /// </summary>
    public WorkspaceTests() => ResetPreferences();

    [Fact]
    public async Task BrowserPassphraseOpensTheWorkspaceAndItsReturnBringsTheBrowserBack()
    {
        using var platform = new PlatformStandIn();
        using var client = new PlatformClient(platform.Api);
        using var ui = new UiThread();
        var browser = await ui.Show(() => new BrowserForm(client));
        // The passphrase is padded with spaces, yet the workspace still opens.
        await ui.Run(() => { Find<TextBox>(browser, "地址栏").Text = " " + Passphrase + " "; Find<Button>(browser, "前往").PerformClick(); });
        var workspace = await ui.Until(Open<MainForm>, "the workspace");
        // While the workspace is open, the browser is hidden and its address bar is cleared.
        Assert.False(await ui.Run(() => browser.Visible));
        Assert.Equal("", await ui.Run(() => Find<TextBox>(browser, "地址栏").Text));
        // Closing the workspace returns to the browser.
        await ui.Run(workspace.Close);
        // Both conditions are needed: the browser reappears and the workspace form is gone.
        await ui.Until(() => browser.Visible && workspace.IsDisposed, "the browser to come back");
    }

    [Fact]
    public async Task BrowserSearchesOtherTextAndReportsAnUnreachablePlatform()
    {
        using var platform = new PlatformStandIn();
        using var client = new PlatformClient(platform.Api);
        using var offline = new PlatformClient(Unreachable);
        using var ui = new UiThread();
        foreach (var (api, expected) in new[] { (client, "浏览器组件不可用，无法搜索。"), (offline, "连接失败，请检查网络。") })
        {
            var browser = await ui.Show(() => new BrowserForm(api));
            await ui.Run(() => { Find<TextBox>(browser, "地址栏").Text = "天气预报"; Find<Button>(browser, "前往").PerformClick(); });
            await ui.Until(() => Texts(browser).Contains(expected), expected);
            // In neither case does a workspace open, and the browser stays shown.
            Assert.Null(await ui.Run(Open<MainForm>));
            Assert.True(await ui.Run(() => browser.Visible));
        }
    }

    [Fact]
    public async Task LoginRefusesEmptyFieldsLocally()
    {
        using var offline = new PlatformClient(Unreachable);
        using var ui = new UiThread();
        var dialog = await ui.Show(() => new LoginDialog(offline));
        // Any request would fail with the network message instead.
        foreach (var (account, password, expected) in new[] { ("  ", Password, "请输入账号。"), ("zhangsan", "", "请输入密码。") })
            Assert.Contains(expected, await ui.Run(() =>
            {
                Find<TextBox>(dialog, "账号").Text = account;
                Find<TextBox>(dialog, "密码").Text = password;
                Find<Button>(dialog, "登录").PerformClick();
                return Texts(dialog).ToArray();
            }));
    }

    [Fact]
    public async Task LoginShowsThePlatformsRefusalThenSignsIn()
    {
        using var platform = new PlatformStandIn();
        // Navigated has already passed the passphrase check, which login here follows.
        using var client = await Navigated(platform.Api);
        using var ui = new UiThread();
        var dialog = await ui.Show(() => new LoginDialog(client));
        await Submit(ui, dialog, "zhangsan", "wrong-password");
        await ui.Until(() => Texts(dialog).Contains("账号或密码错误，或登录已失效。"), "the refusal");
        // After a refusal the password box is cleared and the client stays signed out.
        Assert.Equal("", await ui.Run(() => Find<TextBox>(dialog, "密码").Text));
        Assert.False(client.SignedIn);
        await Submit(ui, dialog, "zhangsan", Password);
        await ui.Until(() => dialog.DialogResult == DialogResult.OK, "the login");
        // The dialog's Result is the platform's JSON reply, read here for its alias.
        Assert.Equal("张三的工作桌面", dialog.Result!.Value.GetProperty("alias").GetString());
        Assert.True(client.SignedIn);
    }

    [Fact]
    public async Task PasswordChangeChecksLocallyFirst()
    {
        using var offline = new PlatformClient(Unreachable);
        using var ui = new UiThread();
        var dialog = await ui.Show(() => new PasswordChangeDialog(offline));
        // Each case breaks one rule: seven characters, ten spaces (which also count as too short),
        // a confirmation that differs, and a new password equal to the current one.
        foreach (var (next, confirm, expected) in new[]
        {
            ("Short1!", "Short1!", "新密码至少需要 8 位。"), ("          ", "          ", "新密码至少需要 8 位。"),
            ("NewPassw0rd", "NewPassw0rd?", "两次输入的新密码不一致。"), (Password, Password, "新密码与当前密码相同。"),
        })
            Assert.Contains(expected, await ui.Run(() =>
            {
                Find<TextBox>(dialog, "当前密码").Text = Password;
                Find<TextBox>(dialog, "新密码（8 至 128 位）").Text = next;
                Find<TextBox>(dialog, "确认新密码").Text = confirm;
                Find<Button>(dialog, "保存新密码").PerformClick();
                return Texts(dialog).ToArray();
            }));
    }

    [Fact]
    public async Task PasswordChangeFromTheAccountPageEndsTheSession()
    {
        using var platform = new PlatformStandIn();
        using var client = await Navigated(platform.Api);
        using var ui = new UiThread();
        var form = await SignedIn(ui, client);
        await ui.Run(() => Find<Button>(form, "账户").PerformClick());
        // The click stays pending while the dialog is open; it is awaited only after the dialog
        // has closed.
        var changing = ui.Run(() => Find<Button>(form, "更改密码").PerformClick());
        var dialog = await ui.Until(Open<PasswordChangeDialog>, "the password dialog");
        await ChangePassword(ui, dialog, "not-my-password", "NewPassw0rd");
        await ui.Until(() => Texts(dialog).Contains("当前密码不正确。"), "the refusal");
        // A wrong current password is refused by the platform and leaves the session intact.
        Assert.True(client.SignedIn);
        await ChangePassword(ui, dialog, Password, "NewPassw0rd");
        await changing;
        Assert.Equal(DialogResult.OK, dialog.DialogResult);
        // A successful change signs the client out and returns the form to its account page.
        Assert.False(client.SignedIn);
        Assert.Equal("密码已修改，请重新登录。", await ui.Run(() => Notice(form)));
        Assert.Contains("登录以使用工作桌面", await ui.Run(() => Texts(form).ToArray()));
        using var other = await Navigated(platform.Api);
        // A fresh client proves the platform's side changed: the old password now gets 401 and the
        // new one signs in.
        Assert.Equal(401, (await Assert.ThrowsAsync<PlatformException>(() => other.Login("zhangsan", Password))).Status);
        await other.Login("zhangsan", "NewPassw0rd");
    }

    [Fact]
    public async Task DesktopCardShowsTheRecordAndRefreshesIt()
    {
        using var platform = new PlatformStandIn();
        using var client = await Navigated(platform.Api);
        using var ui = new UiThread();
        var form = await SignedIn(ui, client);
        var texts = await ui.Run(() => Texts(form).ToArray());
        Assert.Contains("张三的工作桌面", texts);
        Assert.Contains("运行中", texts);
        // Only one quality option starts checked, and all options appear in the order of
        // NativeQualityProfile.Labels.
        Assert.Equal(new[] { "速度优先" }, await ui.Run(() => Qualities(form, checkedOnly: true)));
        Assert.Equal(NativeQualityProfile.Labels, await ui.Run(() => Qualities(form, checkedOnly: false)));
        // Another session of the same account restarts the desktop; the refresh button shows it.
        using var other = await Navigated(platform.Api);
        await other.Login("zhangsan", Password);
        // A second signed-in session asks the platform directly for a restart, so the form learns
        // of it only on refresh.
        await other.Call("/client/restart", new { confirmed = true, desktopId = "cd-5a1f8e3b2c4d6071", epoch = 1 });
        await ui.Run(() => Find<Button>(form, "刷新状态").PerformClick());
        await ui.Until(() => Notice(form) == "状态已更新。" && Texts(form).Contains("重启中"), "the refreshed card");
        // The restart button is disabled while the desktop restarts.
        Assert.False(await ui.Run(() => Find<Button>(form, "重启").Enabled));
    }

    [Fact]
    public async Task RefreshAfterTheSessionEndedSignsOutToTheAccountPage()
    {
        using var platform = new PlatformStandIn();
        using var client = await Navigated(platform.Api);
        using var ui = new UiThread();
        var form = await SignedIn(ui, client);
        // The token is logged out through raw HTTP, so the client does not know until its next
        // request.
        Assert.Equal(HttpStatusCode.OK, await Send(HttpMethod.Post, platform.Api + "/client/logout", client.SessionToken));
        await ui.Run(() => Find<Button>(form, "刷新状态").PerformClick());
        await ui.Until(() => Texts(form).Contains("登录以使用工作桌面"), "the account page");
        Assert.Equal("账号或密码错误，或登录已失效。", await ui.Run(() => Notice(form)));
        // The expired session is reported with the platform's refusal message, and the client is
        // signed out.
        Assert.False(client.SignedIn);
    }

    [Fact]
    public async Task RestartAsksFirstThenFollowsThePlatformsPhases()
    {
        using var platform = new PlatformStandIn();
        using var client = await Navigated(platform.Api);
        using var ui = new UiThread();
        var form = await SignedIn(ui, client);
        var declined = ui.Run(() => Find<Button>(form, "重启").PerformClick());
        // Cancel in the confirmation box must leave the platform without any restart request.
        await Answer(ui, "重启云电脑", "Cancel");
        await declined;
        // A null control in the view means no restart was asked for.
        Assert.Equal(JsonValueKind.Null, (await client.View()).GetProperty("control").ValueKind);
        var confirmed = ui.Run(() => Find<Button>(form, "重启").PerformClick());
        await Answer(ui, "重启云电脑", "OK");
        await confirmed;
        await ui.Until(() => Notice(form) == "已申请重启，请稍候。" && Texts(form).Contains("重启中"), "the restart to show");
        Assert.Equal("REQUESTED", (await client.View()).GetProperty("control").GetProperty("phase").GetString());
        // The view is polled every 200 ms until connectionEpoch reaches 2, failing after 15 s.
        for (var watch = System.Diagnostics.Stopwatch.StartNew(); (await client.View()).GetProperty("connectionEpoch").GetInt64() != 2; await Task.Delay(200))
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(15), "the restart never finished");
        await ui.Run(() => Find<Button>(form, "刷新状态").PerformClick());
        // After the refresh the card shows the desktop running again and re-enables the restart
        // button.
        await ui.Until(() => Texts(form).Contains("运行中") && Find<Button>(form, "重启").Enabled, "the desktop running again");
    }

    [Fact]
    public async Task QualityChoiceIsSavedAndAFailedSaveRollsBack()
    {
        using var platform = new PlatformStandIn();
        using var client = await Navigated(platform.Api);
        using var ui = new UiThread();
        var form = await SignedIn(ui, client);
        await ui.Run(() => Find<RadioButton>(form, "画质优先").Checked = true);
        // Checking a radio button saves the choice at once.
        Assert.Equal("画质优先", Saved("Quality"));
        Assert.Equal("画质已保存，下次连接生效。", await ui.Run(() => Notice(form)));
        BreakPreferences();
        await ui.Run(() => Find<RadioButton>(form, "自定义").Checked = true);
        // With saving broken, the choice rolls back to the saved quality, and a retry notice
        // appears.
        Assert.Equal(new[] { "画质优先" }, await ui.Run(() => Qualities(form, checkedOnly: true)));
        Assert.Equal("画质未保存，请重试。", await ui.Run(() => Notice(form)));
    }

    [Fact]
    public async Task ChoosingARouteSavesItAndConnects()
    {
        using var platform = new PlatformStandIn();
        using var client = await Navigated(platform.Api);
        using var ui = new UiThread();
        var form = await SignedIn(ui, client);
        // The route menu is looked up inside the same UI call as the click, while it is shown.
        var route = await ui.Run(() => { Find<Button>(form, "连接").PerformClick(); return Menu("直连"); });
        await ui.Run(route.PerformClick);
        Assert.Equal("直连", Saved("ConnectionPath"));
        // Only the chosen route stays checked in its menu.
        Assert.Equal(new[] { "直连" }, await ui.Run(() => route.Owner.Items.OfType<ToolStripMenuItem>().Where(item => item.Checked).Select(item => item.Text).ToArray()));
        // With the offer fetched the session window is built, which fails under Mono (ActiveX):
        // the notice is that failure, where a refused offer would give the platform's message.
        var notice = await ui.Until(() => Notice(form) is var text && text != "正在连接" ? text : null, "the connection attempt to end");
        // Record.Exception returns the exception RdpHost's constructor throws here, or null if
        // none, so the notice must equal that message.
        Assert.Equal(await ui.Run(() => Record.Exception(() => new RdpHost())?.Message), notice);
    }

    [Fact]
    public async Task ConnectionCheckReportsTheTimeOrTheFailure()
    {
        using var platform = new PlatformStandIn();
        using var client = new PlatformClient(platform.Api);
        using var ui = new UiThread();
        var form = await ui.Show(() => new MainForm(client));
        await ui.Run(() => Find<Button>(form, "系统工具").PerformClick());
        await ui.Run(() => Find<Button>(form, "开始检测").PerformClick());
        // The first check's notice gives the round trip in whole milliseconds.
        Assert.Matches("^连接正常，耗时 \\d+ ms。$", await ui.Until(() => Notice(form) is { Length: > 0 } text ? text : null, "the check"));
        platform.Dispose();
        await ui.Run(() => Find<Button>(form, "开始检测").PerformClick());
        await ui.Until(() => Notice(form) == "连接失败，请检查网络。", "the failed check");
    }

    [Fact]
    public async Task SettingsAreSavedAndAppliedAndAFailedSaveKeepsTheOldValue()
    {
        using var offline = new PlatformClient(Unreachable);
        using var ui = new UiThread();
        var form = await ui.Show(() => new MainForm(offline));
        await ui.Run(() => Find<Button>(form, "设置").PerformClick());
        var dark = await ui.Run(() => form.BackColor);
        await ui.Run(() => Find<ComboBox>(form, "主题").SelectedItem = "明亮");
        Assert.Equal("明亮", Saved("Theme"));
        // Switching themes repaints the form right away, using the shared Ui background colour.
        Assert.NotEqual(dark, await ui.Run(() => form.BackColor));
        Assert.Equal(await ui.Run(() => Ui.Background), await ui.Run(() => form.BackColor));
        BreakPreferences();
        var kept = await ui.Run(() =>
        {
            Find<ComboBox>(form, "显示方式").SelectedItem = "原始尺寸";
            Find<CheckBox>(form, "硬件加速").Checked = false;
            return (Find<ComboBox>(form, "显示方式").SelectedItem, Find<CheckBox>(form, "硬件加速").Checked);
        });
        // With saves failing, both controls fall back to their previous values.
        Assert.Equal(("适应窗口", true), kept);
        Assert.Contains("设置未保存，请重试。", await ui.Run(() => Texts(form).ToArray()));
    }

    [Fact]
    public async Task LogoutEndsTheSessionAndReturnsToTheBrowser()
    {
        using var platform = new PlatformStandIn();
        using var client = await Navigated(platform.Api);
        using var ui = new UiThread();
        var form = await SignedIn(ui, client);
        string token = client.SessionToken;
        int returned = 0;
        await ui.Run(() =>
        {
            form.ReturnToBrowser += () => returned++;
            Find<Button>(form, "账户").PerformClick();
            Find<Button>(form, "退出登录").PerformClick();
        });
        await ui.Until(() => form.IsDisposed, "the workspace to close");
        // ReturnToBrowser is raised exactly once as the workspace closes.
        Assert.Equal(1, returned);
        Assert.False(client.SignedIn);
        // The old token no longer works, so logout also ended the session on the platform.
        Assert.Equal(HttpStatusCode.Unauthorized, await Send(HttpMethod.Get, platform.Api + "/client/connection", token));
    }

    /// <summary>A request with the session's token but none of the client's state.</summary>
    static async Task<HttpStatusCode> Send(HttpMethod method, string url, string token)
    {
        using var http = new HttpClient();
        // A POST carries an empty JSON object; a GET has no body.
        using var request = new HttpRequestMessage(method, url) { Content = method == HttpMethod.Post ? new StringContent("{}") : null };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var response = await http.SendAsync(request);
        return response.StatusCode;
    }

    static string[] Qualities(MainForm form, bool checkedOnly) =>
        All(form).OfType<RadioButton>().Where(radio => radio.Checked || !checkedOnly).Select(radio => radio.Text).ToArray();

    static async Task<PlatformClient> Navigated(string api)
    {
        var client = new PlatformClient(api);
        Assert.True(await client.CheckNavigation(Passphrase));
        return client;
    }

    /// <summary>Shows the workspace and signs in through its account page and login dialog.</summary>
    static async Task<MainForm> SignedIn(UiThread ui, PlatformClient client)
    {
        var form = await ui.Show(() => new MainForm(client));
        var opening = ui.Run(() => Find<Button>(form, "登录").PerformClick());
        // Until returns the login dialog once it is open, and Submit fills it in and clicks the
        // login button.
        await Submit(ui, await ui.Until(Open<LoginDialog>, "the login dialog"), "zhangsan", Password);
        await opening;
        // The form counts as signed in once the desktop card's running state appears.
        await ui.Until(() => Texts(form).Contains("运行中"), "the desktop card");
        return form;
    }

    static Task Submit(UiThread ui, LoginDialog dialog, string account, string password) => ui.Run(() =>
    {
        Find<TextBox>(dialog, "账号").Text = account;
        Find<TextBox>(dialog, "密码").Text = password;
        Find<Button>(dialog, "登录").PerformClick();
    });

    static Task ChangePassword(UiThread ui, PasswordChangeDialog dialog, string current, string next) => ui.Run(() =>
    {
        Find<TextBox>(dialog, "当前密码").Text = current;
        // The chained assignment gives the new and confirmation boxes the same text.
        Find<TextBox>(dialog, "新密码（8 至 128 位）").Text = Find<TextBox>(dialog, "确认新密码").Text = next;
        Find<Button>(dialog, "保存新密码").PerformClick();
    });

    /// <summary>Presses a button of the modal message box with this caption.</summary>
    static async Task Answer(UiThread ui, string caption, string button)
    {
        // The box is found by caption among the visible open forms.
        var box = await ui.Until(() => Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Visible && form.Text == caption), caption);
        await ui.Run(() => Find<Button>(box, button).PerformClick());
    }

    /// <summary>An item of the shown context menu; Mono lists every tool strip in ToolStripManager.toolstrips.</summary>
    static ToolStripMenuItem Menu(string text) =>
        ((List<WeakReference>)typeof(ToolStripManager).GetField("toolstrips", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!)
        .Select(strip => strip.Target).OfType<ContextMenuStrip>().Where(strip => strip.Visible)
        .SelectMany(strip => strip.Items.OfType<ToolStripMenuItem>()).First(item => item.Text == text);

    static string? Saved(string name)
    {
        using var document = JsonDocument.Parse(File.ReadAllText(Path.Combine(Preferences.Folder, "preferences.json")));
        // GetProperty throws if the name was never saved.
        return document.RootElement.GetProperty(name).GetString();
    }

    /// <summary>A folder in the file's place makes every later save fail with a file error.</summary>
    static void BreakPreferences()
    {
        string file = Path.Combine(Preferences.Folder, "preferences.json");
        if (File.Exists(file)) File.Delete(file);
        // A folder where the file should be makes every later write fail.
        Directory.CreateDirectory(file);
    }

    static int ClosedPort()
    {
        // Port 0 makes the OS pick a free loopback port, which is read and then released.
        var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
