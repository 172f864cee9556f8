/*
 * Sets the current user's desktop wallpaper by writing two style values under Control
 * Panel\Desktop, then calling SystemParametersInfo to apply the image, write it to the user
 * profile and broadcast the change; a false return throws.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Wallpaper.Client;

public static class WallpaperSetter
{
    private const int SpiSetDesktopWallpaper = 20;
    private const int SpifUpdateIniFile = 0x01;
    private const int SpifSendWinIniChange = 0x02;

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SystemParametersInfo(int uiAction, int uiParam, string? pvParam, int fWinIni);

    public static void Set(string imagePath)
    {
        // If the key cannot be opened, both style writes are skipped silently and the image is
        // still applied.
        using var desktop = Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop", true);
        desktop?.SetValue("WallpaperStyle", "10");
        desktop?.SetValue("TileWallpaper", "0");
        if (!SystemParametersInfo(SpiSetDesktopWallpaper, 0, imagePath, SpifUpdateIniFile | SpifSendWinIniChange))
        {
            throw new InvalidOperationException("设置桌面壁纸失败。");
        }
    }
}
