using Microsoft.Win32;

namespace Wallpaper.Client;

/// <summary>乌云摇滚壁纸客户端的用户可见身份字符串与内部持久化名称。</summary>
internal static class AppBrand
{
    public const string Name = "乌云摇滚壁纸";
    // 内部持久化目录名（AppData 路径）。
    public const string AppDataDirectoryName = "CyvoFen";
    public const string RegistryValueName = "CyvoFen";
    /// <summary>
    /// Used as extra entropy for stored credentials; changing it leaves earlier stored secrets
    /// unreadable.
    /// </summary>
    public const string CredentialEntropy = "CyvoFen.v1";
}

public enum ClientProxyMode
{
    /// <summary>
    /// Values are explicit so that persisted numbers keep their meaning.
    /// </summary>
    FollowSystem = 0,
    Direct = 1,
}

/// <summary>
/// Start with Windows: the HKCU Run value named AppBrand.RegistryValueName, whose command starts this
/// executable in the tray.
/// </summary>
internal static class AppRegistration
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public static bool IsStartupEnabled
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath);
            return key?.GetValue(AppBrand.RegistryValueName) is not null;
        }
    }

    public static void SetStartupEnabled(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath, writable: true)
            ?? throw new InvalidOperationException("无法写入开机启动注册表。");
        if (!enabled)
        {
            key.DeleteValue(AppBrand.RegistryValueName, throwOnMissingValue: false);
            return;
        }

        var processPath = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(processPath))
        {
            throw new InvalidOperationException("无法确定客户端可执行文件路径。");
        }

        key.SetValue(AppBrand.RegistryValueName, "\"" + Path.GetFullPath(processPath) + "\" --background", RegistryValueKind.String);
    }

    /// <summary>
    /// Rewrites the command to the current executable only when the value is already there, so no
    /// start with Windows is added that the user never chose.
    /// </summary>
    public static void RefreshPathIfRegistered()
    {
        if (IsStartupEnabled)
        {
            SetStartupEnabled(true);
        }
    }
}
