/*
 * Modal dialog that takes the current password and a new one typed twice, checks them locally, and
 * passes them to PlatformClient.ChangePassword while the inputs are locked. A submitting flag
 * links the save button, the field lock and the close guard. Every attempt, whether it succeeds or
 * fails, ends with all three boxes cleared.
 */
using System.Drawing;
using System.Net.Http;
using System.Windows.Forms;

namespace CloudDesktop.Client;

internal sealed class PasswordChangeDialog : Form
{
    private readonly TextBox current = Ui.Input(true);
    private readonly TextBox next = Ui.Input(true);
    private readonly TextBox confirm = Ui.Input(true);
    private readonly Button save = Ui.Button("保存新密码");
    private readonly Label status = Ui.Label("", 9, Color.Salmon);
    private readonly PlatformClient platform;
    private bool submitting;

    internal PasswordChangeDialog(PlatformClient platform)
    {
        this.platform = platform;
        Text = "更改员工密码";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Ui.Card;
        ClientSize = new Size(396, 345);
        AddField("当前密码", current, 16);
        AddField("新密码（8 至 128 位）", next, 76);
        AddField("确认新密码", confirm, 136);
        var note = Ui.Label("保存后，请用新密码重新登录员工账户。", 9, Ui.Muted);
        note.SetBounds(24, 205, 345, 24);
        status.AutoSize = false;
        status.SetBounds(24, 230, 348, 48);
        save.SetBounds(24, 282, 348, 40);
        save.Click += async (_, _) => await Submit();
        AcceptButton = save;
        Controls.AddRange([note, status, save]);
        // Blocks closing by the user while a request is in flight, so the dialog cannot close
        // while the change is still pending.
        FormClosing += (_, e) => { if (submitting && e.CloseReason == CloseReason.UserClosing) e.Cancel = true; };
    }

    private void AddField(string name, TextBox box, int top)
    {
        var label = Ui.Label(name, 9, Ui.Muted);
        label.Location = new Point(24, top);
        box.AccessibleName = name;
        // Together with the eight-character minimum in Submit, this limits new passwords to 8–128
        // characters.
        box.MaxLength = 128;
        box.SetBounds(24, top + 22, 348, 28);
        Controls.AddRange([label, box]);
    }

    private async Task Submit()
    {
        if (submitting) return;
        if (current.TextLength == 0) { status.Text = "请输入当前密码。"; current.Focus(); return; }
        // The checks run in order and stop at the first failure, focusing the offending box. A new
        // password made only of whitespace is refused even if it is long enough.
        if (next.TextLength < 8 || string.IsNullOrWhiteSpace(next.Text)) { status.Text = "新密码至少需要 8 位。"; next.Focus(); return; }
        if (next.Text != confirm.Text) { status.Text = "两次输入的新密码不一致。"; confirm.Focus(); return; }
        if (next.Text == current.Text) { status.Text = "新密码与当前密码相同。"; next.Focus(); return; }
        submitting = true;
        save.Enabled = false;
        current.ReadOnly = next.ReadOnly = confirm.ReadOnly = true;
        status.Text = "";
        try
        {
            await platform.ChangePassword(current.Text, next.Text);
            // The flag is cleared before setting DialogResult so the FormClosing guard cannot keep
            // the dialog open.
            submitting = false;
            DialogResult = DialogResult.OK;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            status.Text = "未能确认修改结果，请检查网络。";
        }
        catch (Exception ex) { status.Text = ex.Message; }
        finally
        {
            submitting = false;
            save.Enabled = true;
            current.ReadOnly = next.ReadOnly = confirm.ReadOnly = false;
            // The boxes are cleared on every path, so no password text remains after the attempt.
            current.Clear(); next.Clear(); confirm.Clear(); current.Focus();
        }
    }
}
