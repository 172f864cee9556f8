/*
 * Runs an invite association as a modal dialog and exposes the server's reply as ActivationState.
 * The constructor rejects a malformed ticket and resolves the server address before it builds any
 * control. Once the form is visible, the Shown handler and the retry button both call
 * AssociateInviteAsync, and the _requestStarted flag stops a second request while one is running.
 * On success the dialog closes with OK. On failure it shows the error and re-enables retry. "跳过"
 * closes with Cancel and leaves ActivationState null.
 */
using System.Drawing;
using Wallpaper.Shared;
using System.Windows.Forms;

namespace Wallpaper.Client;

public sealed class ActivationForm : Form
{
    private readonly string _serverBaseUrl;
    private readonly string _handoffTicket;
    private readonly Label _statusLabel = new();
    private readonly Button _retryButton = new();
    private bool _requestStarted;

    public ActivationState? ActivationState { get; private set; }

    public ActivationForm(string serverBaseUrl, string handoffTicket)
    {
        // An invalid ticket throws from the constructor, so the caller must catch
        // ArgumentException before it can show the form.
        if (!PromotionHandoffParser.TryNormalizeTicket(handoffTicket, out var normalizedTicket))
        {
            throw new ArgumentException("邀请链接已损坏或无效。", nameof(handoffTicket));
        }

        _handoffTicket = normalizedTicket;
        // The label below shows this resolved address, not the raw argument, because anything
        // other than the official server becomes the default.
        _serverBaseUrl = ClientOptions.NormalizeServerBaseUrl(serverBaseUrl);
        Text = "关联" + AppBrand.Name + "邀请";
        Icon = AppIcon.Load();
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ClientSize = new Size(420, 220);

        var title = new Label
        {
            Text = "关联邀请来源",
            AutoSize = true,
            Font = new Font(Font, FontStyle.Bold),
            Location = new Point(18, 18)
        };
        var description = new Label
        {
            Text = "客户端无需激活码即可使用。此操作只记录本次推广来源。",
            AutoSize = false,
            ForeColor = Color.DimGray,
            Location = new Point(18, 54),
            Size = new Size(380, 42)
        };
        var serverLabel = new Label
        {
            Text = "服务地址：" + _serverBaseUrl,
            AutoSize = false,
            AutoEllipsis = true,
            ForeColor = Color.DimGray,
            Location = new Point(18, 102),
            Size = new Size(380, 24)
        };
        _statusLabel.Location = new Point(18, 132);
        _statusLabel.Size = new Size(380, 42);
        _statusLabel.ForeColor = Color.DimGray;
        _statusLabel.Text = "正在关联邀请来源…";
        _retryButton.Text = "重试关联";
        _retryButton.Location = new Point(214, 178);
        _retryButton.Size = new Size(92, 30);
        // Retry reuses the automatic path, so the same busy guard and error handling apply to it.
        _retryButton.Click += async (_, _) => await AssociateInviteAsync();

        var cancelButton = new Button
        {
            Text = "跳过",
            DialogResult = DialogResult.Cancel,
            Location = new Point(314, 178),
            Size = new Size(84, 30)
        };

        Controls.AddRange(new Control[]
        {
            title,
            description,
            serverLabel,
            _statusLabel,
            _retryButton,
            cancelButton
        });
        AcceptButton = _retryButton;
        CancelButton = cancelButton;
        // The request starts only after the window is on screen, so the status text and the wait
        // cursor are visible while it runs.
        Shown += async (_, _) => await AssociateInviteAsync();
    }

    private async Task AssociateInviteAsync()
    {
        // This keeps Shown and a quick retry click from sending two requests at once.
        if (_requestStarted)
        {
            return;
        }

        _requestStarted = true;
        SetBusy(true, "正在关联邀请来源…");
        try
        {
            using var api = new WallpaperApiClient(_serverBaseUrl);
            // Each attempt sends a new Guid in "N" format, which is 32 hex digits with no hyphens.
            ActivationState = await api.ActivateByInviteAsync(
                _handoffTicket,
                Guid.NewGuid().ToString("N"),
                CancellationToken.None);
            // Setting DialogResult alone would close a modal form; Close also ends the dialog if
            // the form is shown modelessly.
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception ex)
        {
            // The flag is cleared before the controls are re-enabled, so retry works again after a
            // failure.
            _statusLabel.Text = ex.Message;
            _requestStarted = false;
            SetBusy(false, null);
        }
    }

    private void SetBusy(bool busy, string? status)
    {
        // A null status keeps the current label text, which is how the error message from the
        // catch block stays on screen.
        UseWaitCursor = busy;
        _retryButton.Enabled = !busy;
        if (status is not null)
        {
            _statusLabel.Text = status;
        }
    }
}
