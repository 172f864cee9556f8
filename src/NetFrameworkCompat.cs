// What modern .NET gives Windows Forms programs and .NET Framework lacks: the generated
// ApplicationConfiguration, Application.SetHighDpiMode with its HighDpiMode enum, and a minimal
// System.DateOnly with only the members this program calls.

namespace Wallpaper.Client
{
    internal static class ApplicationConfiguration
    {
        public static void Initialize()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
        }
    }
}

namespace System.Windows.Forms
{
    public enum HighDpiMode
    {
        DpiUnaware,
        SystemAware,
        PerMonitor,
        PerMonitorV2,
        DpiUnawareGdiScaled,
    }

    internal static class ApplicationHighDpiExtensions
    {
        extension(Application)
        {
            /// <summary>
            /// .NET Framework takes its DPI mode from the application manifest, so no mode can be
            /// set at run time and false is returned.
            /// </summary>
            public static bool SetHighDpiMode(HighDpiMode highDpiMode) => false;
        }
    }
}

namespace System
{
    public readonly record struct DateOnly(int Year, int Month, int Day)
    {
        public static DateOnly FromDateTime(DateTime dateTime) => new(dateTime.Year, dateTime.Month, dateTime.Day);

        public override string ToString() => $"{Year:D4}-{Month:D2}-{Day:D2}";
    }
}
