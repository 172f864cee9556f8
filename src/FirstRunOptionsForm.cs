/*
 * A first-run dialog offering two opt-out choices, launch at startup and automatic updates, both
 * checked by default. The confirm button carries DialogResult.OK, so clicking it closes a dialog
 * shown with ShowDialog. The caller then reads StartupEnabled and AutoUpdateEnabled.
 */
namespace Wallpaper.Client;

internal sealed class FirstRunOptionsForm : Form
{
    private readonly CheckBox _startupCheckBox = new()
    {
        Text = "开机自动启动",
        AutoSize = true,
        Checked = true,
        Location = new Point(24, 100),
    };

    private readonly CheckBox _autoUpdateCheckBox = new()
    {
        Text = "自动更新软件",
        AutoSize = true,
        Checked = true,
        Location = new Point(24, 136),
    };

    public bool StartupEnabled => _startupCheckBox.Checked;

    public bool AutoUpdateEnabled => _autoUpdateCheckBox.Checked;

    public FirstRunOptionsForm()
    {
        Text = "乌云摇滚壁纸 - 首次使用设置";
        Icon = AppIcon.Load();
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        // Hiding the control box removes the title-bar close button, which leaves the confirm
        // button as the visible way to dismiss the dialog.
        ControlBox = false;
        ClientSize = new Size(440, 225);

        // The bold font is built from the form's current font, keeping its family and size and
        // only adding bold.
        var heading = new Label
        {
            Text = "推荐设置",
            AutoSize = true,
            Font = new Font(Font, FontStyle.Bold),
            Location = new Point(24, 20),
        };

        var note = new Label
        {
            Text = "以下两项默认开启，可取消勾选，也可以稍后在托盘菜单“设置”中修改。",
            AutoSize = false,
            ForeColor = Color.DimGray,
            Location = new Point(24, 52),
            Size = new Size(392, 42),
        };

        var confirmButton = new Button
        {
            Text = "保存并继续",
            DialogResult = DialogResult.OK,
            Location = new Point(302, 178),
            Size = new Size(114, 32),
        };

        Controls.AddRange([heading, note, _startupCheckBox, _autoUpdateCheckBox, confirmButton]);
        // Pressing Enter anywhere in the dialog triggers the confirm button.
        AcceptButton = confirmButton;
    }
}
