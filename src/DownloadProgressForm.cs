/*
 * A fixed-size, centered dialog with a 0–100 progress bar and a status line. Callers push updates
 * through SetProgress, which adds a formatted transfer speed when one is given.
 */
namespace Wallpaper.Client;

public sealed class DownloadProgressForm : Form
{
    private readonly ProgressBar _progressBar = new();
    private readonly Label _statusLabel = new();

    public DownloadProgressForm(string title)
    {
        Text = title;
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        ClientSize = new Size(360, 110);

        _statusLabel.Text = "正在拉取壁纸 0%";
        _statusLabel.Location = new Point(18, 18);
        _statusLabel.Size = new Size(320, 24);

        _progressBar.Location = new Point(18, 52);
        _progressBar.Size = new Size(320, 24);
        _progressBar.Minimum = 0;
        _progressBar.Maximum = 100;
        _progressBar.Value = 0;

        Controls.Add(_statusLabel);
        Controls.Add(_progressBar);
    }

    public void SetProgress(int percent, double bytesPerSecond = 0)
    {
        // Out-of-range input is clamped rather than rejected, because ProgressBar.Value throws
        // outside Minimum–Maximum. For example, 150 shows as 100 and -5 shows as 0.
        percent = Math.Clamp(percent, 0, 100);
        _progressBar.Value = percent;
        // A rate of zero or below leaves out the speed suffix entirely.
        var speedText = bytesPerSecond > 0 ? $" - {FormatSpeed(bytesPerSecond)}" : string.Empty;
        _statusLabel.Text = $"正在拉取壁纸 {percent}%{speedText}";
    }

    private static string FormatSpeed(double bytesPerSecond)
    {
        // The unit switches at 1 MiB/s: 1572864 shows as "1.5 MB/s" and 512000 shows as "500.0
        // KB/s".
        return bytesPerSecond >= 1024.0 * 1024.0
            ? $"{bytesPerSecond / 1024.0 / 1024.0:0.0} MB/s"
            : $"{bytesPerSecond / 1024.0:0.0} KB/s";
    }
}
