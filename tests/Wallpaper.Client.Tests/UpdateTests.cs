/*
 * Tests of software updates. The constructor writes a package with unique content into the
 * service's update folder as version 9.9.9, found five directories above the test output, and
 * Dispose deletes it. The main test starts a tray context that finds the package and downloads it
 * into the data directory. The new version is then started through the replaceable StartProcess
 * hook, which records the start instead of launching anything. The remaining tests check version
 * comparison, refusal of incomplete update information and how the cache file name is built.
 */
using System.Diagnostics;
using Wallpaper.Client;
using Wallpaper.Shared;

namespace Wallpaper.Client.Tests;

/// <summary>Updates from a package put into the service stand-in's update folder.</summary>
public sealed class UpdateTests : ClientTestBase
{
    private readonly string _package = Path.GetFullPath(Path.Combine(
        AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "..", "stubs", "WallpaperServer", "updates", "9.9.9.zip"));

    public UpdateTests()
    {
        // Unlike the other test classes, this one does not turn auto update off, so starting a
        // tray context checks for updates.
        ClientPreferences.MarkStartupPromptShown();
        // Random content gives each run a different hash, and so a different cache file name.
        File.WriteAllText(_package, "new version " + Guid.NewGuid());
    }

    public override void Dispose()
    {
        File.Delete(_package);
        base.Dispose();
    }

    private static SoftwareUpdateResponse Update(string fileName, string? contentType) =>
        new(true, "2.0.0", fileName, contentType, new string('b', 64), "/api/client/update/files/x");

    [Fact]
    public void StartWithAutoUpdateDownloadsStartsTheNewVersionAndExits()
    {
        var started = new List<ProcessStartInfo>();
        var exited = false;
        // The hook records the start info and returns null. The finally block restores
        // Process.Start, because the hook is static and other tests share it.
        TrayApplicationContext.StartProcess = start =>
        {
            started.Add(start);
            return null;
        };
        try
        {
            RunOnUiThread(async () =>
            {
                using var context = new TrayApplicationContext(null, null, startInTray: true);
                context.ThreadExit += (_, _) => exited = true;
                await context.Started;
            });
        }
        finally
        {
            TrayApplicationContext.StartProcess = Process.Start;
        }

        var start = Assert.Single(started);
        using (var package = File.OpenRead(_package))
        {
            var sha256 = CryptoText.Sha256Hex(package);
            // The cache name is the version, a dash, the first twelve hex digits of the package's
            // SHA-256 and the extension. For example, a digest starting abcdef012345 gives
            // 9.9.9-abcdef012345.zip.
            Assert.Equal(Path.Combine(AppData, "updates", "9.9.9-" + sha256[..12] + ".zip"), start.FileName);
        }

        Assert.Equal(File.ReadAllText(_package), File.ReadAllText(start.FileName));
        // The new version is told to wait for this process to exit and then run in the background.
        Assert.Equal($"--wait-for-pid {Process.GetCurrentProcess().Id} --background", start.Arguments);
        // After starting the new version, the context ends its thread so that the old version
        // exits.
        Assert.True(exited);
    }

    [Fact]
    public void TheBuiltProgramRunsAloneAsAnUpdatePackage()
    {
        var package = Path.Combine(AppData, "package", "CyvoFen.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(package)!);
        File.Copy(ProgramPath, package);

        // A copy of the program alone in a new folder must still run. The 43-character ticket is
        // unknown to the service, so the program exits with 1.
        var (exitCode, _, error) = RunProgramAt(package, "--app-data", AppData, "--activate-invite",
            PromotionHandoffParser.BuildUri(new string('A', 43)));

        Assert.Equal(1, exitCode);
        Assert.Contains("邀请票据无效或已失效", error);
    }

    [Fact]
    public async Task NoUpdateWhenTheNewestPackageIsNotNewer()
    {
        using var api = new WallpaperApiClient(null!);

        // The package's own version is not newer than itself, but it is newer than 9.9.8.
        var update = await api.GetLatestUpdateAsync("9.9.9", CancellationToken.None);

        Assert.False(update.IsUpdateAvailable);
        Assert.True((await api.GetLatestUpdateAsync("9.9.8", CancellationToken.None)).IsUpdateAvailable);
    }

    [Fact]
    public async Task IncompleteUpdateInformationIsRefused()
    {
        using var api = new WallpaperApiClient(null!);

        // A missing hash, or an update marked as unavailable, gives no cache path.
        Assert.Throws<InvalidOperationException>(() => UpdateCache.PathFor(Update("pkg.zip", null) with { Sha256 = null }));
        Assert.Throws<InvalidOperationException>(() => UpdateCache.PathFor(Update("pkg.zip", null) with { IsUpdateAvailable = false }));
        // A blank download address is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => api.DownloadUpdateAsync(Update("pkg.zip", null) with { DownloadUrl = " " }, Path.Combine(AppData, "u.zip"), CancellationToken.None));
    }

    [Fact]
    public void UpdateCachePathTakesTheTypeWhenTheFileNameHasNoExtension()
    {
        // The name has no extension, so it is taken from the content type, matched regardless of
        // case. The hash of sixty-four b characters supplies the twelve in the name, and an
        // unknown type gives .bin. An extension in the file name wins over the type.
        Assert.EndsWith("2.0.0-bbbbbbbbbbbb.zip", UpdateCache.PathFor(Update("package", "Application/Zip")));
        Assert.EndsWith(".bin", UpdateCache.PathFor(Update("package", null)));
        Assert.EndsWith(".msi", UpdateCache.PathFor(Update("setup.msi", "application/zip")));
    }
}
