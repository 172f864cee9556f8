/*
 * Resolves the client's data folders. The root is either the configured absolute path or the app's
 * folder under roaming ApplicationData, and wallpapers and updates are subfolders of it. Each
 * getter creates its directory on every access, so callers always get an existing folder, but the
 * getters can throw on I/O errors.
 */
namespace Wallpaper.Client;

public static class ClientPaths
{
    /// <summary>
    /// Null means use %APPDATA%\CyvoFen; set values are stored as absolute paths.
    /// </summary>
    private static string? _configuredAppDataRoot;

    public static void ConfigureAppDataRoot(string? value)
    {
        _configuredAppDataRoot = string.IsNullOrWhiteSpace(value)
            ? null
            : Path.GetFullPath(value.Trim());
    }

    public static string AppDataRoot
    {
        get
        {
            var root = _configuredAppDataRoot ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                AppBrand.AppDataDirectoryName);
            Directory.CreateDirectory(root);
            return root;
        }
    }

    public static string WallpaperCache
    {
        get
        {
            var path = Path.Combine(AppDataRoot, "wallpapers");
            Directory.CreateDirectory(path);
            return path;
        }
    }

    public static string UpdateCache
    {
        get
        {
            var path = Path.Combine(AppDataRoot, "updates");
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
