/*
 * Writes, removes or refreshes a custom URL scheme whose open command relaunches the current
 * executable with the clicked link as its argument.
 */
namespace Wallpaper.Client;

using Microsoft.Win32;

/// <summary>
/// Registers the torbetec scheme under HKCU\Software\Classes, which needs no administrator rights and
/// affects only the current user.
/// </summary>
internal static class ProtocolRegistration
{
    private const string Scheme = "torbetec";
    private const string UserClassesRoot = @"Software\Classes\";

    public static void Register()
    {
        var processPath = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(processPath))
        {
            throw new InvalidOperationException("无法确定客户端可执行文件路径。");
        }

        var fullPath = Path.GetFullPath(processPath);
        // Quoting keeps a path with spaces as one token, so C:\Program Files\App\client.exe
        // becomes "C:\Program Files\App\client.exe".
        var command = QuoteCommandPath(fullPath);
        using var protocol = Registry.CurrentUser.CreateSubKey(UserClassesRoot + Scheme, writable: true)
            ?? throw new InvalidOperationException("无法写入当前用户的 URL 协议注册表。");
        protocol.SetValue(string.Empty, "URL:乌云摇滚壁纸邀请链接", RegistryValueKind.String);
        // An empty "URL Protocol" value is the marker Windows uses to treat this class as a URL
        // scheme.
        protocol.SetValue("URL Protocol", string.Empty, RegistryValueKind.String);
        using var openCommand = protocol.CreateSubKey(@"shell\open\command", writable: true)
            ?? throw new InvalidOperationException("无法写入 URL 协议启动命令。");
        // "%1" is quoted so the link arrives as a single argument, which TryParse recognizes by
        // its scheme prefix.
        openCommand.SetValue(string.Empty, command + " \"%1\"", RegistryValueKind.String);
    }

    public static void Unregister()
    {
        // Removes the whole scheme tree, and a missing key is not an error.
        Registry.CurrentUser.DeleteSubKeyTree(UserClassesRoot + Scheme, throwOnMissingSubKey: false);
    }

    /// <summary>
    /// Rewrites the command with the current executable path, but only when the scheme key already
    /// exists.
    /// </summary>
    public static void RefreshPathIfRegistered()
    {
        using var key = Registry.CurrentUser.OpenSubKey(UserClassesRoot + Scheme);
        if (key is not null)
        {
            Register();
        }
    }

    private static string QuoteCommandPath(string value)
    {
        var escaped = value.Replace("\"", "\\\"");
        return "\"" + escaped + "\"";
    }
}
