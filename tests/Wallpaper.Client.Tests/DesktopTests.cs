/*
 * Tests of the desktop side of the client. They check that settings changed through one tray
 * context are reloaded by a second one, that the per-user Run key entry for starting with Windows
 * is rewritten only when it already exists, and that an unreadable proxy setting falls back to
 * following the system proxy. The Run key is in the real current-user registry and not in the
 * per-test data directory, so each test that turns startup on turns it off again at its end.
 */
using Microsoft.Win32;
using Wallpaper.Client;

namespace Wallpaper.Client.Tests;

public sealed class DesktopTests : ClientTestBase
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public DesktopTests()
    {
        // With the startup prompt marked as shown and auto update off, a new tray context neither
        // asks nor updates, so its Started task can complete without any input.
        ClientPreferences.MarkStartupPromptShown();
        ClientPreferences.SetAutoUpdateEnabled(false);
    }

    [Fact]
    public void SettingsChangedInTheMainWindowPersistAcrossStarts()
    {
        DesktopViewState? restarted = null;
        RunOnUiThread(async () =>
        {
            // The first context is disposed before the second is built, so the second one can only
            // see what the first persisted.
            using (var context = new TrayApplicationContext(null, null, startInTray: true))
            {
                await context.Started;
                context.SetStartupEnabled(true);
                context.SetAutoUpdateEnabled(true);
                context.SetProxyMode(ClientProxyMode.Direct);
            }

            using var again = new TrayApplicationContext(null, null, startInTray: true);
            restarted = again.View;
            await again.Started;
        });

        Assert.True(restarted!.StartupEnabled);
        Assert.True(restarted.AutoUpdateEnabled);
        Assert.Equal(ClientProxyMode.Direct, restarted.ProxyMode);
        using var run = Registry.CurrentUser.OpenSubKey(RunKeyPath);
        // The value must be the quoted program path followed by --background.
        Assert.Matches("^\".+\" --background$", (string)run!.GetValue(AppBrand.RegistryValueName)!);
        AppRegistration.SetStartupEnabled(false);
    }

    [Fact]
    public void StartWithWindowsIsRefreshedOnlyWhenAlreadyChosen()
    {
        AppRegistration.SetStartupEnabled(false);
        AppRegistration.RefreshPathIfRegistered();
        Assert.False(AppRegistration.IsStartupEnabled);

        using (var run = Registry.CurrentUser.CreateSubKey(RunKeyPath))
        {
            // A path from an old location stands in the Run key, and refreshing must replace it
            // with the current path because startup was already chosen.
            run.SetValue(AppBrand.RegistryValueName, "\"/old/place/CyvoFen.exe\" --background");
        }

        AppRegistration.RefreshPathIfRegistered();

        using (var run = Registry.CurrentUser.OpenSubKey(RunKeyPath))
        {
            Assert.DoesNotContain("/old/place/", (string)run!.GetValue(AppBrand.RegistryValueName)!);
        }

        AppRegistration.SetStartupEnabled(false);
        Assert.False(AppRegistration.IsStartupEnabled);
    }

    [Fact]
    public void UnreadableProxySettingFallsBackToTheSystemProxy()
    {
        // The file holds a mode name that the client does not read as a proxy mode.
        File.WriteAllText(Path.Combine(AppData, ClientProxySettings.FileName), "socks5\n");

        Assert.Equal(ClientProxyMode.FollowSystem, ClientPreferences.ProxyMode);
        // Seven is outside the enum's defined values, so the setter refuses it.
        Assert.Throws<ArgumentOutOfRangeException>(() => ClientPreferences.SetProxyMode((ClientProxyMode)7));
    }
}
