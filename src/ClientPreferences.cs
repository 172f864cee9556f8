/*
 * Keeps preferences as marker files in the app data root: startup-prompt-v1 means the startup
 * prompt was shown, and auto-update-disabled turns updates off. A missing marker means the
 * default, which is prompt not shown and updates on. The proxy mode is handed off to
 * ClientProxySettings, and each property reads the disk on every access.
 */
namespace Wallpaper.Client;

internal static class ClientPreferences
{
    private const string StartupPromptMarkerName = "startup-prompt-v1";
    private const string AutoUpdateDisabledMarkerName = "auto-update-disabled";

    public static ClientProxyMode ProxyMode => ClientProxySettings.Load(ClientPaths.AppDataRoot);

    public static bool StartupPromptShown =>
        File.Exists(Path.Combine(ClientPaths.AppDataRoot, StartupPromptMarkerName));

    public static bool AutoUpdateEnabled =>
        !File.Exists(Path.Combine(ClientPaths.AppDataRoot, AutoUpdateDisabledMarkerName));

    public static void MarkStartupPromptShown()
    {
        var markerPath = Path.Combine(ClientPaths.AppDataRoot, StartupPromptMarkerName);
        // The write is refused instead of following a symbolic link or junction that sits at the
        // marker's place.
        if (File.Exists(markerPath) && File.GetAttributes(markerPath).HasFlag(FileAttributes.ReparsePoint))
        {
            throw new IOException("启动提醒标记不能是符号链接。");
        }

        File.WriteAllText(markerPath, "shown\n");
    }

    public static void SetProxyMode(ClientProxyMode mode)
    {
        ClientProxySettings.Save(ClientPaths.AppDataRoot, mode);
    }

    public static void SetAutoUpdateEnabled(bool enabled)
    {
        var markerPath = Path.Combine(ClientPaths.AppDataRoot, AutoUpdateDisabledMarkerName);
        if (File.Exists(markerPath) && File.GetAttributes(markerPath).HasFlag(FileAttributes.ReparsePoint))
        {
            throw new IOException("自动更新设置标记不能是符号链接。");
        }

        if (enabled)
        {
            // File.Delete does not throw for a missing file, so enabling updates twice is
            // harmless.
            File.Delete(markerPath);
            return;
        }

        // Only the file's existence matters; its content is never read.
        File.WriteAllText(markerPath, "disabled\n");
    }
}
