/*
 * Maps ClientProxyMode to the stored text "system" or "direct" and to its on-screen label.
 * Serialize and DisplayName throw for an undefined enum value. TryParse ignores whitespace and
 * case, and it falls back to FollowSystem and returns false for null or unknown text.
 */
namespace Wallpaper.Client;

internal static class ClientProxyModeValue
{
    private const string FollowSystemValue = "system";
    private const string DirectValue = "direct";

    public static string Serialize(ClientProxyMode mode)
    {
        return mode switch
        {
            ClientProxyMode.FollowSystem => FollowSystemValue,
            ClientProxyMode.Direct => DirectValue,
            _ => throw new ArgumentOutOfRangeException(nameof(mode), mode, "不支持的网络连接模式。")
        };
    }

    public static bool TryParse(string? value, out ClientProxyMode mode)
    {
        // Trimming is needed because Save writes the value with a trailing newline; for example, "
        // Direct\n" parses as Direct.
        switch (value?.Trim().ToLowerInvariant())
        {
            case FollowSystemValue:
                mode = ClientProxyMode.FollowSystem;
                return true;
            case DirectValue:
                mode = ClientProxyMode.Direct;
                return true;
            default:
                // Mode is still set to FollowSystem, so callers that ignore the return value get
                // the default.
                mode = ClientProxyMode.FollowSystem;
                return false;
        }
    }

    public static string DisplayName(ClientProxyMode mode)
    {
        return mode switch
        {
            ClientProxyMode.FollowSystem => "跟随系统代理",
            ClientProxyMode.Direct => "直连",
            _ => throw new ArgumentOutOfRangeException(nameof(mode), mode, "不支持的网络连接模式。")
        };
    }
}
