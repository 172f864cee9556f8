/*
 * Exercises the tray context and WallpaperApiClient end to end and reads a desktop record file to
 * learn which path was last set as the wallpaper. The constructor points WALLPAPER_DESKTOP_FILE at
 * that file under AppData, and Dispose clears the variable again. The tests also check the cache
 * path rules and how a failed hash check or a missing file is handled.
 */
using Wallpaper.Client;
using Wallpaper.Shared;

namespace Wallpaper.Client.Tests;

/// <summary>Today's wallpaper through the service stand-in and the desktop stand-in (libuser32.so).</summary>
public sealed class WallpaperTests : ClientTestBase
{
    private readonly string _desktopRecord;

    public WallpaperTests()
    {
        ClientPreferences.MarkStartupPromptShown();
        ClientPreferences.SetAutoUpdateEnabled(false);
        // The record file holds the path that was set, so tests trim its text and compare it with
        // the view's PreviewPath.
        _desktopRecord = Path.Combine(AppData, "desktop-wallpaper");
        Environment.SetEnvironmentVariable("WALLPAPER_DESKTOP_FILE", _desktopRecord);
    }

    public override void Dispose()
    {
        // The variable is cleared before base cleanup so that later tests in the same process do
        // not write to this test's record file.
        Environment.SetEnvironmentVariable("WALLPAPER_DESKTOP_FILE", null);
        base.Dispose();
    }

    /// <summary>
    /// Only the file name, content type and hash vary between calls; the id is random and the size
    /// is 0, which these path tests do not read.
    /// </summary>
    private static WallpaperMetadataResponse Metadata(string fileName, string contentType, string sha256) =>
        new(Guid.NewGuid(), "t", "a", DateTime.Today, fileName, contentType, 0, sha256, "/api/client/wallpaper/files/x");

    [Fact]
    public void TodaysWallpaperEndsOnTheDesktopAndInTheView()
    {
        DesktopViewState? view = null;
        RunOnUiThread(async () =>
        {
            using var context = new TrayApplicationContext(null, null, startInTray: true);
            await context.Started;
            view = context.View;
        });

        using var api = new WallpaperApiClient(null!);
        var metadata = api.GetTodayWallpaperAsync(CancellationToken.None).GetAwaiter().GetResult();
        Assert.Equal(view!.PreviewPath, File.ReadAllText(_desktopRecord).Trim());
        using (var cached = File.OpenRead(view.PreviewPath))
        {
            // Hashing the cached file proves that the preview is the exact content described by
            // the metadata.
            Assert.Equal(metadata.Sha256, CryptoText.Sha256Hex(cached));
        }

        Assert.Equal((metadata.Title, metadata.Artist), (view.Title, view.Artist));
        Assert.Equal(DateOnly.FromDateTime(metadata.EffectiveDate), view.EffectiveDate);
        Assert.False(view.IsRefreshing);
    }

    [Fact]
    public void CachedWallpaperIsSetWithoutDownloadingAndSavedAsACopy()
    {
        var target = Path.Combine(AppData, "saved.png");
        DesktopViewState? view = null;
        RunOnUiThread(async () =>
        {
            using var context = new TrayApplicationContext(null, null, startInTray: true);
            await context.Started;
            // The cached file is overwritten and the record deleted, so the refresh must set the
            // desktop again from the cache; a fresh download would replace "kept" and break the
            // checks below.
            File.WriteAllText(context.View.PreviewPath, "kept");
            File.Delete(_desktopRecord);
            await context.RefreshWallpaperAsync();
            await context.SaveWallpaperAsAsync(target);
            view = context.View;
        });

        Assert.Equal("kept", File.ReadAllText(view!.PreviewPath));
        Assert.Equal(view.PreviewPath, File.ReadAllText(_desktopRecord).Trim());
        Assert.Equal("kept", File.ReadAllText(target));
        Assert.False(view.IsSaving);
    }

    [Fact]
    public async Task HashMismatchDeletesTheDownloadAndKeepsTheOldFile()
    {
        using var api = new WallpaperApiClient(null!);
        var today = await api.GetTodayWallpaperAsync(CancellationToken.None);
        var target = Path.Combine(AppData, "current.png");
        File.WriteAllText(target, "old");

        var error = await Assert.ThrowsAsync<InvalidOperationException>(
            () => api.DownloadWallpaperAsync(today with { Sha256 = new string('0', 64) }, target, null, CancellationToken.None));

        Assert.Equal("壁纸文件校验失败，已保留当前桌面。", error.Message);
        Assert.Equal("old", File.ReadAllText(target));
        // The temporary file, named as the target plus ".download", must be removed after a failed
        // check.
        Assert.False(File.Exists(target + ".download"));
    }

    [Fact]
    public void CachePathTakesTheTypeWhenTheFileNameHasNoExtension()
    {
        var sha = new string('a', 64);

        // "today" has no extension, so the content type is matched regardless of case and gives
        // .png, with the first 12 hex digits of the hash before it; an unknown type falls back to
        // .jpg, and an extension in the name wins over the type.
        Assert.EndsWith("-aaaaaaaaaaaa.png", WallpaperCache.PathFor(Metadata("today", "IMAGE/PNG", sha)));
        Assert.EndsWith(".jpg", WallpaperCache.PathFor(Metadata("today", "image/x-unknown", sha)));
        Assert.EndsWith(".webp", WallpaperCache.PathFor(Metadata("today.webp", "image/png", sha)));
        Assert.StartsWith(Path.Combine(AppData, "wallpapers"), WallpaperCache.PathFor(Metadata("today", "image/png", sha)));
    }

    [Fact]
    public void DesktopRefusesAFileItCannotOpen()
    {
        // Setting a missing file throws, and the record file is never written.
        Assert.Throws<InvalidOperationException>(() => WallpaperSetter.Set(Path.Combine(AppData, "missing.png")));
        Assert.False(File.Exists(_desktopRecord));
    }
}
