/*
 * Runs the program for its whole life. The constructor loads the stored credentials, builds the
 * first view, and creates the main window and tray icon. It then shows the first-run options and
 * handles any invite ticket from the command line. Last, it subscribes to hand-overs from later
 * starts and begins the start-up jobs. Each job goes through RunJobAsync, and each state change
 * goes through SetView, which stores the state in View and renders it. _activation is shared by
 * all jobs: registration and invite activation replace and save it, and CreateApi attaches it to
 * each new API client.
 */
using System.Diagnostics;

namespace Wallpaper.Client;

/// <summary>
/// The tray program: icon and menu, stored credentials, the first-run choices, invite hand-offs,
/// the main window and each job it offers. Jobs run on the UI thread and publish a new
/// DesktopViewState for the main window to render.
/// </summary>
internal sealed class TrayApplicationContext : ApplicationContext
{
    /// <summary>
    /// Normalized once here and used for every API client and activation form.
    /// </summary>
    private readonly string _serverBaseUrl;
    private readonly CredentialStore _credentials = new();
    private readonly NotifyIcon _notifyIcon;
    private readonly MainForm _mainForm;
    /// <summary>
    /// Null while no credentials are stored or registered.
    /// </summary>
    private ActivationState? _activation;

    /// <summary>Starts the downloaded update; tests replace it to see what would be started.</summary>
    internal static Func<ProcessStartInfo, Process?> StartProcess { get; set; } = Process.Start;

    public TrayApplicationContext(string? handoffTicket, string? serverBaseUrl, bool startInTray)
    {
        _serverBaseUrl = ClientOptions.NormalizeServerBaseUrl(serverBaseUrl);
        ClientDiagnostics.Log("app.start", "version=" + AppVersion.Current);
        // A failure to refresh either registration is logged and does not stop start-up.
        TryApply("protocol.refresh_failed", ProtocolRegistration.RefreshPathIfRegistered);
        TryApply("startup.refresh_failed", AppRegistration.RefreshPathIfRegistered);
        _activation = _credentials.Load();
        // The refreshed credentials are saved back only when the call returns true.
        if (_activation is not null && ClientOptions.UpdateRetiredServerBaseUrl(_activation))
        {
            _credentials.Save(_activation);
        }

        // View has to exist before MainForm is constructed, because that constructor renders it.
        View = new DesktopViewState(
            "就绪", false, false, false, false, false, false, _activation is not null,
            AppRegistration.IsStartupEnabled, ClientPreferences.AutoUpdateEnabled, ClientPreferences.ProxyMode,
            string.Empty, null, null, string.Empty, string.Empty);
        _mainForm = new MainForm(this);
        // The handle lets hand-overs from later starts be marshalled onto this thread.
        _ = _mainForm.Handle;
        _notifyIcon = new NotifyIcon
        {
            Icon = AppIcon.Load(),
            Text = AppBrand.Name,
            Visible = true,
            ContextMenuStrip = BuildMenu(),
        };
        _notifyIcon.DoubleClick += (_, _) => ShowMainWindow();

        // This runs before the start-up jobs, so the auto-update choice made here decides whether
        // StartAsync checks for updates. It comes after _mainForm exists because ApplySetting
        // renders the view.
        ShowFirstRunOptions();
        if (handoffTicket is not null)
        {
            // A ticket given at start is handled before the window appears.
            ActivateInvite(handoffTicket);
        }

        if (!startInTray)
        {
            ShowMainWindow();
        }

        // The event is static, so Dispose has to remove this handler.
        SingleInstanceGuard.HandedOver += OnHandedOver;
        // Failures inside the jobs are caught by RunJobAsync and reach the status line, not this
        // task.
        Started = StartAsync();
    }

    internal DesktopViewState View { get; private set; }

    /// <summary>The jobs run at start: today's wallpaper, then an update check when auto-update is on.</summary>
    internal Task Started { get; }

    private async Task StartAsync()
    {
        await RefreshWallpaperAsync();
        if (ClientPreferences.AutoUpdateEnabled)
        {
            // Quiet here, so a current client adds no status at start.
            await CheckForUpdateAsync(quiet: true);
        }
    }

    private ContextMenuStrip BuildMenu()
    {
        var menu = new ContextMenuStrip();
        menu.Items.Add("打开主窗口", null, (_, _) => ShowMainWindow());
        menu.Items.Add("设置", null, (_, _) => ShowMainWindow());
        // ConnectAsync builds its client without the stored credentials, so this registers the
        // device again and replaces them.
        menu.Items.Add("重新连接服务", null, async (_, _) => await ConnectAsync());
        menu.Items.Add("打开日志目录", null, (_, _) => ClientDiagnostics.OpenLogDirectory());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("退出", null, (_, _) => ExitThread());
        return menu;
    }

    internal void ShowMainWindow()
    {
        _mainForm.Show();
        // Restores a minimized window before Activate brings it to the front.
        _mainForm.WindowState = FormWindowState.Normal;
        _mainForm.Activate();
    }

    private void OnHandedOver(string? handoffTicket, bool showWindow)
    {
        // HandedOver is raised on the guard's worker thread. BeginInvoke queues the work onto the
        // UI thread, which needs the handle created in the constructor.
        _mainForm.BeginInvoke(new Action(() =>
        {
            // The invite dialog runs first, so it closes before the main window is shown.
            if (handoffTicket is not null)
            {
                ActivateInvite(handoffTicket);
            }

            if (showWindow)
            {
                ShowMainWindow();
            }
        }));
    }

    private void ShowFirstRunOptions()
    {
        // The options are offered only once.
        if (ClientPreferences.StartupPromptShown)
        {
            return;
        }

        using var form = new FirstRunOptionsForm();
        WindowsTheme.Apply(form);
        // The dialog's result is not checked, so both of its choices are applied however it is
        // closed.
        form.ShowDialog();
        ApplySetting(() => AppRegistration.SetStartupEnabled(form.StartupEnabled));
        ApplySetting(() => ClientPreferences.SetAutoUpdateEnabled(form.AutoUpdateEnabled));
        // Marked as shown even when applying a choice failed, because ApplySetting catches the
        // failure.
        ClientPreferences.MarkStartupPromptShown();
    }

    private void ActivateInvite(string handoffTicket)
    {
        try
        {
            using var form = new ActivationForm(_serverBaseUrl, handoffTicket);
            WindowsTheme.Apply(form);
            // Credentials change only when the dialog returns OK with a state.
            if (form.ShowDialog() == DialogResult.OK && form.ActivationState is { } state)
            {
                _credentials.Save(state);
                _activation = state;
                SetView(View with { HasRegistration = true, Status = "已关联邀请来源：" + state.DeviceName });
            }
        }
        catch (Exception ex)
        {
            // A failure is only logged; the view stays as it was.
            ClientDiagnostics.LogException("invite.activation_failed", ex);
        }
    }

    private void SetView(DesktopViewState view)
    {
        View = view;
        _mainForm.Render(view);
    }

    private WallpaperApiClient CreateApi()
    {
        // A new client per job; each caller disposes it with using.
        var api = new WallpaperApiClient(_serverBaseUrl);
        if (_activation is not null)
        {
            api.UseActivation(_activation);
        }

        return api;
    }

    /// <summary>
    /// Marks the view busy while the job runs; a failure goes to the log and, behind the job's
    /// prefix, to the status line.
    /// </summary>
    private async Task RunJobAsync(
        string eventName,
        string failurePrefix,
        Func<DesktopViewState, bool, DesktopViewState> busy,
        Func<Task> job)
    {
        // Both calls to busy apply to the View current at that moment, so status and preview
        // fields set by the job survive. For refresh, busy also clears DownloadPercent, so the
        // percentage drops off the status line at both ends.
        SetView(busy(View, true));
        try
        {
            await job();
        }
        catch (Exception ex)
        {
            ClientDiagnostics.LogException(eventName + "_failed", ex);
            // For example, a refresh failure shows "获取今日壁纸失败：" followed by the exception message.
            SetView(View with { Status = failurePrefix + ex.Message });
        }
        finally
        {
            SetView(busy(View, false));
        }
    }

    internal Task RefreshWallpaperAsync() => RunJobAsync(
        "wallpaper.refresh",
        "获取今日壁纸失败：",
        (view, busy) => view with { IsRefreshing = busy, DownloadPercent = null },
        async () =>
        {
            SetView(View with { Status = "正在获取今日壁纸…" });
            using var api = CreateApi();
            var metadata = await api.GetTodayWallpaperAsync(CancellationToken.None);
            // When the cache file for this metadata already exists, the download and its progress
            // window are skipped.
            var path = WallpaperCache.PathFor(metadata);
            if (!File.Exists(path))
            {
                // The window is modeless and is disposed when the download block ends.
                using var progressForm = new DownloadProgressForm("正在下载今日壁纸");
                progressForm.Show();
                // Progress created on the UI thread posts each report back to that thread, so the
                // form and view are updated there.
                var progress = new Progress<DownloadProgressInfo>(info =>
                {
                    // Reports posted after the download ended find the form closed and are dropped.
                    if (!progressForm.IsDisposed)
                    {
                        progressForm.SetProgress(info.Percent, info.BytesPerSecond);
                        SetView(View with { DownloadPercent = info.Percent });
                    }
                });
                await api.DownloadWallpaperAsync(metadata, path, progress, CancellationToken.None);
            }

            // The wallpaper is set whether the file was just downloaded or already cached.
            WallpaperSetter.Set(path);
            ClientDiagnostics.Log("wallpaper.set", metadata.FileName);
            // Changing PreviewPath makes MainForm load the new image.
            SetView(View with
            {
                Status = "已设置今日壁纸：" + metadata.Title,
                PreviewPath = path,
                EffectiveDate = DateOnly.FromDateTime(metadata.EffectiveDate),
                Artist = metadata.Artist,
                Title = metadata.Title,
            });
        });

    internal Task SaveWallpaperAsAsync(string targetPath) => RunJobAsync(
        "wallpaper.save",
        "保存壁纸失败：",
        (view, busy) => view with { IsSaving = busy },
        async () =>
        {
            // Read on the UI thread before the copy moves to a pool thread.
            var sourcePath = View.PreviewPath;
            // Overwrite is allowed because the chosen target may be an existing file.
            await Task.Run(() => File.Copy(sourcePath, targetPath, overwrite: true));
            SetView(View with { Status = "壁纸已保存到 " + targetPath });
        });

    internal Task ConnectAsync() => RunJobAsync(
        "service.register",
        "连接服务失败：",
        (view, busy) => view with { IsRegistering = busy },
        async () =>
        {
            // No credentials are attached; the returned state replaces any stored one.
            using var api = new WallpaperApiClient(_serverBaseUrl);
            var state = await api.RegisterAsync(CancellationToken.None);
            _credentials.Save(state);
            _activation = state;
            SetView(View with { HasRegistration = true, Status = "已连接服务：" + state.DeviceName });
        });

    internal Task CopyPromotionLinkAsync() => RunJobAsync(
        "promotion.copy",
        "复制推广链接失败：",
        (view, busy) => view with { IsSharing = busy },
        async () =>
        {
            using var api = CreateApi();
            var promotion = await api.GetPromotionLinkAsync();
            // The continuation after the await runs on the UI thread, which the clipboard call
            // requires.
            Clipboard.SetText(promotion.Link);
            SetView(View with { Status = "推广链接已复制：" + promotion.Link });
        });

    internal Task ClaimRewardsAsync() => RunJobAsync(
        "rewards.claim",
        "领取红包失败：",
        (view, busy) => view with { RewardBusy = busy },
        async () =>
        {
            using var api = CreateApi();
            var status = await api.GetRewardStatusAsync();
            // Taken from the status before any claim, so the message reports whether a base packet
            // was claimed.
            var baseClaimed = status.CanClaimBase;
            if (baseClaimed)
            {
                status = await api.ClaimRewardAsync(status.CampaignId, "base");
            }

            // Read after the base claim and fixed for the loop; each claim replaces status. For
            // example, base claimable with 2 referrals gives three claims, and the message says 1
            // base and 2 referral packets, with ClaimedCount from the last response.
            var referrals = status.ClaimableReferralCount;
            for (var index = 0; index < referrals; index++)
            {
                status = await api.ClaimRewardAsync(status.CampaignId, "referral");
            }

            SetView(View with
            {
                Status = baseClaimed || referrals > 0
                    ? $"{status.CampaignName}：已领取基础红包 {(baseClaimed ? 1 : 0)} 个、邀请红包 {referrals} 个，累计 {status.ClaimedCount} 个。"
                    : $"{status.CampaignName}：暂无可领取的红包，累计已领取 {status.ClaimedCount} 个。",
            });
        });

    /// <summary>
    /// Downloads a newer version to the update cache, starts it to wait for this process and exits;
    /// a quiet check (at start) says nothing when the client is current.
    /// </summary>
    internal Task CheckForUpdateAsync(bool quiet) => RunJobAsync(
        "update.check",
        "检查更新失败：",
        (view, busy) => view with { IsCheckingUpdate = busy },
        async () =>
        {
            using var api = CreateApi();
            var update = await api.GetLatestUpdateAsync(AppVersion.Current, CancellationToken.None);
            // A quiet check returns without touching the status; otherwise it reports the current
            // version.
            if (!update.IsUpdateAvailable)
            {
                if (!quiet)
                {
                    SetView(View with { Status = "已是最新版本 " + AppVersion.Current });
                }

                return;
            }

            var path = UpdateCache.PathFor(update);
            SetView(View with { Status = "正在下载新版本 " + update.Version });
            await api.DownloadUpdateAsync(update, path, CancellationToken.None);
            // For example, process 1234 with the window hidden gives "--wait-for-pid 1234
            // --background"; a visible window omits --background.
            var arguments = "--wait-for-pid " + Environment.ProcessId + (_mainForm.Visible ? string.Empty : " --background");
            // Goes through StartProcess so it can be replaced.
            StartProcess(new ProcessStartInfo(path, arguments) { UseShellExecute = false });
            ClientDiagnostics.Log("update.started", update.Version);
            // Ends this application context once the new version is started. RunJobAsync's finally
            // block still clears the busy flag.
            ExitThread();
        });

    internal void SetStartupEnabled(bool enabled) => ApplySetting(() => AppRegistration.SetStartupEnabled(enabled));

    internal void SetAutoUpdateEnabled(bool enabled) => ApplySetting(() => ClientPreferences.SetAutoUpdateEnabled(enabled));

    internal void SetProxyMode(ClientProxyMode mode) => ApplySetting(() => ClientPreferences.SetProxyMode(mode));

    /// <summary>The view shows each setting as stored afterwards, whether or not the change took.</summary>
    private void ApplySetting(Action apply)
    {
        var status = "设置已保存。";
        try
        {
            apply();
        }
        catch (Exception ex)
        {
            ClientDiagnostics.LogException("settings.save_failed", ex);
            status = "保存设置失败：" + ex.Message;
        }

        // Every setting is read back from its store, so a failed change shows its old value again.
        SetView(View with
        {
            Status = status,
            StartupEnabled = AppRegistration.IsStartupEnabled,
            AutoUpdateEnabled = ClientPreferences.AutoUpdateEnabled,
            ProxyMode = ClientPreferences.ProxyMode,
        });
    }

    /// <summary>
    /// Unlike ApplySetting, this leaves the view alone, because it runs in the constructor before
    /// View and the main window exist.
    /// </summary>
    private static void TryApply(string eventName, Action apply)
    {
        try
        {
            apply();
        }
        catch (Exception ex)
        {
            ClientDiagnostics.LogException(eventName, ex);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            SingleInstanceGuard.HandedOver -= OnHandedOver;
            // Hidden before disposal so the icon leaves the notification area at once.
            _notifyIcon.Visible = false;
            _notifyIcon.Dispose();
            _mainForm.Dispose();
        }

        base.Dispose(disposing);
    }
}
