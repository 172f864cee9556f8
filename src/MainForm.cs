/*
 * Builds a fixed-size window of a preview, labels, job buttons and setting controls, and keeps it
 * in step with the tray context. Render copies each field of a DesktopViewState onto the controls.
 * Button clicks and setting changes call back into the context, which publishes a new state and
 * calls Render again. While Render writes the stored settings into the checkboxes and the combo
 * box, the _rendering flag stops their change handlers from saving those values back. The preview
 * is reloaded only when the state's path differs from the one last shown.
 */
namespace Wallpaper.Client;

/// <summary>
/// The main window: renders a DesktopViewState and hands each job to the tray context. Closing it
/// only hides it to the tray.
/// </summary>
internal sealed class MainForm : Form
{
    private readonly TrayApplicationContext _context;
    private readonly PictureBox _preview = new()
    {
        Location = new Point(20, 20),
        Size = new Size(400, 225),
        SizeMode = PictureBoxSizeMode.Zoom,
        BorderStyle = BorderStyle.FixedSingle,
    };

    private readonly Label _titleLabel = new() { Location = new Point(440, 20), Size = new Size(260, 28) };
    private readonly Label _artistLabel = new() { Location = new Point(440, 56), Size = new Size(260, 24), Tag = "muted" };
    private readonly Label _dateLabel = new() { Location = new Point(440, 84), Size = new Size(260, 24), Tag = "muted" };
    private readonly Label _registrationLabel = new() { Location = new Point(440, 112), Size = new Size(260, 24), Tag = "muted" };
    private readonly Label _statusLabel = new() { Location = new Point(20, 412), Size = new Size(680, 40), AutoEllipsis = true };
    private readonly Button _refreshButton;
    private readonly Button _saveButton;
    private readonly Button _connectButton;
    private readonly Button _shareButton;
    private readonly Button _rewardButton;
    private readonly Button _updateButton;
    private readonly CheckBox _startupCheckBox = new() { Text = "开机自动启动", AutoSize = true, Location = new Point(20, 316) };
    private readonly CheckBox _autoUpdateCheckBox = new() { Text = "自动更新软件", AutoSize = true, Location = new Point(180, 316) };
    private readonly ComboBox _proxyComboBox = new() { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(440, 312), Size = new Size(150, 24) };
    /// <summary>
    /// Starts empty, so a state whose PreviewPath is empty loads no preview. It also gives the
    /// default file name in the Save As dialog.
    /// </summary>
    private string _shownPreviewPath = string.Empty;
    /// <summary>
    /// True only while Render runs; OnSettingChanged reads it.
    /// </summary>
    private bool _rendering;

    public MainForm(TrayApplicationContext context)
    {
        _context = context;
        Text = AppBrand.Name;
        Icon = AppIcon.Load();
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        ClientSize = new Size(720, 460);
        _titleLabel.Font = new Font(Font.FontFamily, 12F, FontStyle.Bold);

        // The job buttons sit in one row at y 262, 116 pixels apart (108 wide plus an 8 pixel
        // gap). The log button sits below the update button.
        _refreshButton = AddButton("刷新今日壁纸", 20, 262, () => _context.RefreshWallpaperAsync());
        _refreshButton.Tag = "primary";
        _saveButton = AddButton("另存为…", 136, 262, SaveWallpaperAsAsync);
        _connectButton = AddButton("连接服务", 252, 262, () => _context.ConnectAsync());
        _shareButton = AddButton("复制推广链接", 368, 262, () => _context.CopyPromotionLinkAsync());
        _rewardButton = AddButton("领取红包", 484, 262, () => _context.ClaimRewardsAsync());
        _updateButton = AddButton("检查更新", 600, 262, () => _context.CheckForUpdateAsync(quiet: false));
        var logButton = AddButton("打开日志目录", 600, 310, () =>
        {
            ClientDiagnostics.OpenLogDirectory();
            return Task.CompletedTask;
        });
        logButton.Tag = "secondary";

        var proxyLabel = new Label { Text = "网络连接：", AutoSize = true, Location = new Point(360, 316) };
        // The selection handler casts SelectedIndex to ClientProxyMode, and Render casts the mode
        // back to an index. So the order of these items has to match the enum's numeric values.
        _proxyComboBox.Items.AddRange(
        [
            ClientProxyModeValue.DisplayName(ClientProxyMode.FollowSystem),
            ClientProxyModeValue.DisplayName(ClientProxyMode.Direct),
        ]);
        var separator = new Panel { Location = new Point(20, 300), Size = new Size(680, 1), Tag = "separator" };
        _startupCheckBox.CheckedChanged += (_, _) => OnSettingChanged(() => _context.SetStartupEnabled(_startupCheckBox.Checked));
        _autoUpdateCheckBox.CheckedChanged += (_, _) => OnSettingChanged(() => _context.SetAutoUpdateEnabled(_autoUpdateCheckBox.Checked));
        _proxyComboBox.SelectedIndexChanged += (_, _) => OnSettingChanged(() => _context.SetProxyMode((ClientProxyMode)_proxyComboBox.SelectedIndex));

        // The buttons are left out of this list because AddButton has already added each one.
        Controls.AddRange(
        [
            _preview, _titleLabel, _artistLabel, _dateLabel, _registrationLabel, separator,
            _startupCheckBox, _autoUpdateCheckBox, proxyLabel, _proxyComboBox, _statusLabel,
        ]);
        WindowsTheme.Apply(this);
        // This reads context.View, so the context has to assign View before it constructs this
        // form.
        Render(context.View);
    }

    private Button AddButton(string text, int x, int y, Func<Task> job)
    {
        var button = new Button { Text = text, Location = new Point(x, y), Size = new Size(108, 30) };
        // The handler awaits the job, so the UI thread stays free while it runs. Nothing here
        // disables the button; repeat clicks are held off only when Render disables it for a busy
        // view.
        button.Click += async (_, _) => await job();
        Controls.Add(button);
        return button;
    }

    private void OnSettingChanged(Action apply)
    {
        // Rendering sets the controls to the stored values, which must not be saved again.
        if (!_rendering)
        {
            apply();
        }
    }

    private async Task SaveWallpaperAsAsync()
    {
        // SaveWallpaperAsAsync in the context copies View.PreviewPath to the chosen file, not this
        // field. The two agree once Render has run.
        using var dialog = new SaveFileDialog
        {
            FileName = Path.GetFileName(_shownPreviewPath),
            Filter = "图片文件|*.jpg;*.jpeg;*.png;*.bmp;*.webp|所有文件|*.*",
        };
        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            await _context.SaveWallpaperAsAsync(dialog.FileName);
        }
    }

    public void Render(DesktopViewState view)
    {
        // A state published after the form is disposed, for example by a job that finishes during
        // exit, is dropped.
        if (IsDisposed)
        {
            return;
        }

        _rendering = true;
        // An empty title falls back to the default heading.
        _titleLabel.Text = view.Title.Length == 0 ? "今日壁纸" : view.Title;
        _artistLabel.Text = "作者：" + view.Artist;
        // A null date leaves only the prefix; otherwise the text comes from DateOnly.ToString.
        _dateLabel.Text = "日期：" + view.EffectiveDate?.ToString();
        _registrationLabel.Text = view.HasRegistration ? "服务：已连接" : "服务：未连接";
        // For example, status "正在获取今日壁纸…" with DownloadPercent 42 shows "正在获取今日壁纸… 42%". A null
        // percent shows the status alone.
        _statusLabel.Text = view.DownloadPercent is { } percent ? $"{view.Status} {percent}%" : view.Status;
        _refreshButton.Enabled = !view.IsRefreshing;
        // Saving needs a preview file to copy.
        _saveButton.Enabled = !view.IsSaving && view.PreviewPath.Length > 0;
        _connectButton.Enabled = !view.IsRegistering;
        _connectButton.Text = view.HasRegistration ? "重新连接服务" : "连接服务";
        // Sharing and claiming both need a stored registration.
        _shareButton.Enabled = view.HasRegistration && !view.IsSharing;
        _rewardButton.Enabled = view.HasRegistration && !view.RewardBusy;
        _updateButton.Enabled = !view.IsCheckingUpdate;
        // These assignments raise the change events only when the value differs, and the handlers
        // skip them because _rendering is true.
        _startupCheckBox.Checked = view.StartupEnabled;
        _autoUpdateCheckBox.Checked = view.AutoUpdateEnabled;
        _proxyComboBox.SelectedIndex = (int)view.ProxyMode;
        // Compared as ordinal strings. If the same path comes again, the image already shown is
        // kept and the file is not read.
        if (view.PreviewPath != _shownPreviewPath)
        {
            ShowPreview(view.PreviewPath);
        }

        _rendering = false;
    }

    /// <summary>Copies the image into memory, so the cached file stays free to be replaced.</summary>
    private void ShowPreview(string path)
    {
        // The path is recorded before loading, so a failed load is not retried on later renders
        // with the same path.
        _shownPreviewPath = path;
        // Frees the previous bitmap before it is replaced.
        _preview.Image?.Dispose();
        _preview.Image = null;
        try
        {
            using var stream = File.OpenRead(path);
            using var image = Image.FromStream(stream);
            // Image.FromStream needs its stream to stay open for the image's lifetime. The Bitmap
            // copy allows both the stream and the source image to be disposed right away.
            _preview.Image = new Bitmap(image);
        }
        catch (Exception ex)
        {
            // On failure the preview stays empty and only the log records it.
            ClientDiagnostics.LogException("wallpaper.preview_failed", ex);
        }
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Only a close by the user, such as the title-bar button or Alt+F4, turns into hiding.
        // Other reasons, such as Windows shutting down, close the form normally.
        if (e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            Hide();
            return;
        }

        base.OnFormClosing(e);
    }
}
