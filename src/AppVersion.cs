/*
 * Reports the executing assembly version as Major.Minor.Build, or "0.0.0" when the assembly has no
 * version.
 */
using System.Reflection;

namespace Wallpaper.Client;

internal static class AppVersion
{
    public static string Current
    {
        get
        {
            var version = Assembly.GetExecutingAssembly().GetName().Version;
            if (version is null)
            {
                return "0.0.0";
            }

            // An unset Build is -1, so Math.Max turns version 1.2 into "1.2.0".
            return $"{version.Major}.{version.Minor}.{Math.Max(version.Build, 0)}";
        }
    }
}
