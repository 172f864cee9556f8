/*
 * Picks the window icon: first the icon associated with the executable, then Assets\AppIcon.ico
 * beside the app, and last a copy of the stock application icon.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Wallpaper.Client;

internal static class AppIcon
{
    public static Icon Load()
    {
        var executableIcon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        if (executableIcon is not null)
        {
            return executableIcon;
        }

        var embedded = Path.Combine(AppContext.BaseDirectory, "Assets", "AppIcon.ico");
        if (!File.Exists(embedded))
        {
            // Cloning hands the caller its own Icon object instead of the shared system instance.
            return (Icon)SystemIcons.Application.Clone();
        }

        return new Icon(embedded);
    }
}
