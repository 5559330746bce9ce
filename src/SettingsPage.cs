/*
 * The settings page shown in the main window's content area. It edits the preferences that no
 * other page edits: display and scrolling choices, the theme, the custom quality level (only while
 * the quality is 自定义) and four switches. Every change is saved at once and then reported
 * through the callback. When saving fails on a file error, the preference and its control go back
 * to the previous value and a notice on the page says so.
 */
using System.IO;

namespace CloudDesktop.Client;

/// <summary>Scrolling page of drop-down lists and check boxes bound to Preferences.</summary>
internal sealed class SettingsPage : Panel
{
    /// <summary>Names for CustomQuality 0 to 3, from lightest to richest.</summary>
    private static readonly string[] CustomLevels = ["流畅", "均衡", "清晰", "极致"];
    private readonly Preferences preferences;
    private readonly Action changed;
    private readonly Label notice = Ui.Label("", 9, Ui.Muted);
    private int top = 92;
    /// <summary>
    /// Set while a failed save puts a control back, so the control's change handler does not try
    /// to save again.
    /// </summary>
    private bool restoring;

    internal SettingsPage(Preferences preferences, Action changed)
    {
        this.preferences = preferences;
        this.changed = changed;
        Dock = DockStyle.Fill;
        AutoScroll = true;
        BackColor = Ui.Background;
        var title = Ui.Label("设置", 20);
        title.SetBounds(34, 27, 300, 40);
        Controls.Add(title);
        Choice("分辨率", ["跟随窗口", "1280×720", "1600×900", "1920×1080", "2560×1440"],
            () => preferences.Resolution, value => preferences.Resolution = value);
        Choice("显示方式", ["适应窗口", "原始尺寸", "全屏填满"], () => preferences.DisplayMode, value => preferences.DisplayMode = value);
        Choice("滚动方式", ["自动滚动", "滚动条", "边缘滚动"], () => preferences.ScrollMode, value => preferences.ScrollMode = value);
        Choice("主题", ["黑暗", "明亮"], () => preferences.Theme, value => preferences.Theme = value);
        if (NativeQualityProfile.Normalize(preferences.Quality) == "自定义")
            Choice("自定义画质", CustomLevels, () => CustomLevels[Math.Clamp(preferences.CustomQuality, 0, 3)],
                value => preferences.CustomQuality = Array.IndexOf(CustomLevels, value));
        top += 8;
        Switch("连接后全屏显示", () => preferences.FullScreen, value => preferences.FullScreen = value);
        Switch("启用连接服务", () => preferences.ClientService, value => preferences.ClientService = value);
        Switch("硬件加速", () => preferences.HardwareAcceleration, value => preferences.HardwareAcceleration = value);
        Switch("断线后自动重连", () => preferences.Reconnect, value => preferences.Reconnect = value);
        notice.AutoSize = false;
        notice.SetBounds(34, top + 8, 420, 24);
        Controls.Add(notice);
    }

    /// <summary>
    /// Adds a labelled drop-down list. A stored value missing from the options, such as a
    /// resolution typed into the file by hand, is added so the list still shows it.
    /// </summary>
    private void Choice(string name, string[] options, Func<string> get, Action<string> set)
    {
        var label = Ui.Label(name, 10, Ui.Muted);
        label.SetBounds(34, top + 4, 110, 24);
        var box = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat,
            BackColor = Ui.Card, ForeColor = Ui.Text, AccessibleName = name
        };
        box.Items.AddRange(options);
        if (!options.Contains(get())) box.Items.Add(get());
        box.SelectedItem = get();
        box.SetBounds(150, top, 220, 28);
        box.SelectedIndexChanged += (_, _) =>
        {
            if (restoring || box.SelectedItem is not string value || value == get()) return;
            string previous = get();
            set(value);
            Commit(() => { set(previous); box.SelectedItem = previous; });
        };
        Controls.AddRange([label, box]);
        top += 40;
    }

    private void Switch(string name, Func<bool> get, Action<bool> set)
    {
        var box = new CheckBox { Text = name, Checked = get(), AutoSize = true, ForeColor = Ui.Text, Cursor = Cursors.Hand };
        box.Location = new Point(34, top);
        box.CheckedChanged += (_, _) =>
        {
            if (restoring) return;
            set(box.Checked);
            Commit(() => { set(!box.Checked); box.Checked = !box.Checked; });
        };
        Controls.Add(box);
        top += 34;
    }

    /// <summary>
    /// Saves the preferences and reports the change. Only file errors are caught: they run
    /// rollback with change handling suspended, and the callback is not called.
    /// </summary>
    private void Commit(Action rollback)
    {
        try { preferences.Save(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            restoring = true;
            try { rollback(); }
            finally { restoring = false; }
            notice.ForeColor = Color.Salmon;
            notice.Text = "设置未保存，请重试。";
            return;
        }
        notice.ForeColor = Ui.Muted;
        notice.Text = "设置已保存。";
        changed();
    }
}
