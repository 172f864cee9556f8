using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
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
