/*
 * Modal dialog that signs an employee in with account and password through PlatformClient.Login.
 * Empty fields are refused before any request. While the request runs the inputs are locked and
 * the dialog cannot be closed by the user. On success the desktop view returned by Login is kept
 * in Result and the dialog closes with OK; on failure the password box is cleared and the reason
 * is shown in the status line.
 */
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace CloudDesktop.Client;

internal sealed class LoginDialog : Form
{
    private readonly TextBox account = Ui.Input();
    private readonly TextBox password = Ui.Input(true);
    private readonly Button login = Ui.Button("登录");
    private readonly Label status = Ui.Label("", 9, Color.Salmon);
    private readonly PlatformClient platform;
    private bool submitting;

    /// <summary>
    /// The desktop view from a successful login, boxed so that "no result" is null. It stays null
    /// until Login succeeds.
    /// </summary>
    internal StrongBox<JsonElement>? Result { get; private set; }

    internal LoginDialog(PlatformClient platform)
    {
        this.platform = platform;
        Text = "员工登录";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        BackColor = Ui.Card;
        ClientSize = new Size(396, 250);
        AddField("账号", account, 16);
        AddField("密码", password, 76);
        status.AutoSize = false;
        status.SetBounds(24, 136, 348, 44);
        login.SetBounds(24, 186, 348, 40);
        login.Click += async (_, _) => await Submit();
        AcceptButton = login;
        Controls.AddRange([status, login]);
        // Blocks closing by the user while the request is in flight, as PasswordChangeDialog does.
        FormClosing += (_, e) => { if (submitting && e.CloseReason == CloseReason.UserClosing) e.Cancel = true; };
    }

    /// <summary>Shows the dialog modally, centred over the owner window when it is a form.</summary>
    internal DialogResult ShowOver(IWin32Window owner)
    {
        if (owner is Form form)
        {
            StartPosition = FormStartPosition.Manual;
            Location = new Point(form.Left + (form.Width - Width) / 2, form.Top + (form.Height - Height) / 2);
        }
        else StartPosition = FormStartPosition.CenterParent;
        return ShowDialog(owner);
    }

    private void AddField(string name, TextBox box, int top)
    {
        var label = Ui.Label(name, 9, Ui.Muted);
        label.Location = new Point(24, top);
        box.AccessibleName = name;
        box.MaxLength = 128;
        box.SetBounds(24, top + 22, 348, 28);
        Controls.AddRange([label, box]);
    }

    private async Task Submit()
    {
        if (submitting) return;
        if (string.IsNullOrWhiteSpace(account.Text)) { status.Text = "请输入账号。"; account.Focus(); return; }
        if (password.TextLength == 0) { status.Text = "请输入密码。"; password.Focus(); return; }
        submitting = true;
        login.Enabled = false;
        account.ReadOnly = password.ReadOnly = true;
        status.Text = "";
        try
        {
            Result = new StrongBox<JsonElement>(await platform.Login(account.Text.Trim(), password.Text));
            // Cleared before DialogResult closes the dialog, so the FormClosing guard lets it go.
            submitting = false;
            DialogResult = DialogResult.OK;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            status.Text = "连接失败，请检查网络。";
        }
        catch (Exception ex) { status.Text = ex.Message; }
        finally
        {
            submitting = false;
            login.Enabled = true;
            account.ReadOnly = password.ReadOnly = false;
            // Whatever the outcome, no password text remains in the box.
            password.Clear();
            if (DialogResult != DialogResult.OK) password.Focus();
        }
    }
}
