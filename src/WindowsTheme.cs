/*
 * Works out the Windows theme and colors the client's WinForms windows to match. The light or dark
 * choice comes from the per-user AppsUseLightTheme registry value, is read once and cached, and
 * high contrast overrides it with system colors. Each color property returns a fixed dark or light
 * value, or a SystemColors value in high contrast. Apply clears the cache, colors the form, walks
 * every child control picking colors by control type and Tag string, and then asks DWM for a
 * matching title bar.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Wallpaper.Client;

/// <summary>客户端窗体的 Windows 系统配色包装：读取当前系统颜色并映射成客户端界面色值。</summary>
internal static class WindowsTheme
{
    private const int DwmWaUseImmersiveDarkMode = 20;

    private static bool _dark;          // 由系统 AppsUseLightTheme 推算
    /// <summary>
    /// Only Apply clears this flag. Between Apply calls, IsDark keeps its cached answer even if the
    /// user switches theme.
    /// </summary>
    private static bool _darkResolved;  // 首次 Apply / 读 IsDark 时才读注册表并缓存

    [DllImport("dwmapi", SetLastError = true)]
    private static extern int DwmSetWindowAttribute(
        nint hwnd, int dwAttribute, ref int pvAttribute, int cbAttribute);

    /// <summary>当前系统是否处于高对比度模式。</summary>
    public static bool IsHighContrast => SystemInformation.HighContrast;

    /// <summary>当前 Windows 是否处于深色应用主题（仅由系统 AppsUseLightTheme 推算）。</summary>
    public static bool IsDark => ResolveDark();

    /// <summary>
    /// The window, panel and surface roles all share one color.
    /// </summary>
    public static Color WindowBackground => SurfaceBg();

    public static Color PanelBackground => SurfaceBg();

    public static Color Surface => SurfaceBg();

    public static Color NavPanelBackground => NavPanelBg();

    public static Color ControlBackground => ControlBg();

    public static Color Text => TextColor();

    public static Color MutedText => MutedColor();

    public static Color Accent => AccentColor();

    public static Color Border => BorderColor();

    public static Color ButtonBackground => ButtonBg();

    public static Color ButtonText => ButtonTextColor();

    public static Color NavSelectedBackground => NavSelectedBg();

    public static Color NavSelectedText => NavSelectedTextColor();

    /// <summary>
    /// High contrast is tested on every call and comes before IsDark, so its system colors win even
    /// if the cached dark flag is stale.
    /// </summary>
    private static Color SurfaceBg() => IsHighContrast
        ? SystemColors.Control
        : IsDark ? Color.FromArgb(35, 35, 35) : Color.FromArgb(250, 250, 250);

    private static Color NavPanelBg() => IsHighContrast
        ? SystemColors.Control
        : IsDark ? Color.FromArgb(42, 42, 42) : Color.FromArgb(243, 243, 243);

    private static Color ControlBg() => IsHighContrast
        ? SystemColors.Window
        : IsDark ? Color.FromArgb(27, 27, 27) : Color.White;

    private static Color ButtonBg() => IsHighContrast
        ? SystemColors.Control
        : IsDark ? Color.FromArgb(58, 58, 58) : Color.FromArgb(236, 236, 236);

    private static Color ButtonTextColor() => IsHighContrast
        ? SystemColors.ControlText
        : IsDark ? Color.FromArgb(243, 243, 243) : Color.FromArgb(27, 27, 27);

    private static Color TextColor() => IsHighContrast
        ? SystemColors.WindowText
        : IsDark ? Color.FromArgb(243, 243, 243) : Color.FromArgb(27, 27, 27);

    private static Color MutedColor() => IsHighContrast
        ? SystemColors.ControlText
        : IsDark ? Color.FromArgb(176, 176, 176) : Color.FromArgb(90, 90, 90);

    private static Color AccentColor() => IsHighContrast
        ? SystemColors.Highlight
        : Color.FromArgb(0, 103, 192);

    private static Color AccentText() => IsHighContrast
        ? SystemColors.HighlightText
        : Color.White;

    private static Color BorderColor() => IsHighContrast
        ? SystemColors.ControlDark
        : IsDark ? Color.FromArgb(63, 63, 63) : Color.FromArgb(209, 209, 209);

    private static Color NavSelectedBg() => IsHighContrast
        ? SystemColors.Highlight
        : IsDark ? Color.FromArgb(30, 58, 95) : Color.FromArgb(214, 232, 251);

    private static Color NavSelectedTextColor() => IsHighContrast
        ? SystemColors.HighlightText
        : IsDark ? Color.FromArgb(154, 208, 255) : Color.FromArgb(0, 103, 192);

    /// <summary>
    /// In light mode links reuse the accent blue. In dark mode they use the lighter blue that
    /// NavSelectedText also uses.
    /// </summary>
    private static Color LinkText => IsHighContrast
        ? SystemColors.HotTrack
        : IsDark ? Color.FromArgb(154, 208, 255) : AccentColor();

    /// <summary>警示文字色（深浅主题各一套固定色值）；高对比度下退回控件前景色。</summary>
    public static Color WarningText => IsHighContrast
        ? SystemColors.ControlText
        : IsDark ? Color.FromArgb(255, 180, 171) : Color.FromArgb(170, 43, 31);

    /// <summary>把系统色递归应用到客户端窗体。</summary>
    public static void Apply(Form form)
    {
        // Clearing the cache first makes each Apply re-read the registry, so a theme change since
        // the last call is picked up.
        _darkResolved = false;
        _ = ResolveDark();
        // ApplyCore styles only the children, so the form's own colors are set here.
        form.BackColor = SurfaceBg();
        form.ForeColor = TextColor();
        ApplyCore(form);
        TryApplyDwmDarkTitleBar(form);
    }

    private static bool ResolveDark()
    {
        if (!_darkResolved)
        {
            // When the registry value is 0, ReadAppsUseLightTheme returns false, so _dark becomes
            // true unless high contrast is on. In high contrast _dark is always false.
            _dark = !SystemInformation.HighContrast && !ReadAppsUseLightTheme();
            _darkResolved = true;
        }

        return _dark;
    }

    private static void ApplyCore(Control control)
    {
        // Depth-first: each child is styled before its own children.
        foreach (Control child in control.Controls)
        {
            ApplyToControl(child);
            ApplyCore(child);
        }
    }

    private static void ApplyToControl(Control control)
    {
        // Order matters because LinkLabel derives from Label, so its case must come before the
        // Label case. Controls that match no case, such as ListBox, keep their existing colors.
        switch (control)
        {
            case Button button:
                StyleButton(button);
                break;
            case TextBox textBox:
                textBox.BackColor = ControlBg();
                textBox.ForeColor = TextColor();
                break;
            case ComboBox comboBox:
                comboBox.BackColor = ControlBg();
                comboBox.ForeColor = TextColor();
                break;
            case LinkLabel link:
                link.ForeColor = TextColor();
                link.LinkColor = LinkText;
                link.ActiveLinkColor = LinkText;
                link.VisitedLinkColor = LinkText;
                break;
            case CheckBox:
            case RadioButton:
                control.ForeColor = IsHighContrast ? SystemColors.ControlText : TextColor();
                break;
            case Label label:
                // A Tag of "muted" marks secondary text. Any other Tag, or none, gets the normal
                // text color.
                label.ForeColor = label.Tag as string == "muted" ? MutedColor() : TextColor();
                break;
            case Panel or GroupBox or UserControl:
                // The "separator" and "nav-panel" Tags pick a border or nav color. Every other
                // container gets the surface color.
                control.BackColor = control.Tag as string == "separator" ? BorderColor()
                    : control.Tag as string == "nav-panel" ? NavPanelBg()
                    : SurfaceBg();
                control.ForeColor = TextColor();
                break;
        }
    }

    private static void StyleButton(Button button)
    {
        // FlatAppearance settings only take effect with FlatStyle.Flat. The 1-pixel border stays
        // only for untagged buttons.
        button.FlatStyle = FlatStyle.Flat;
        button.FlatAppearance.BorderSize = 1;

        if (button.Tag as string == "primary")
        {
            button.BackColor = AccentColor();
            button.ForeColor = AccentText();
            button.FlatAppearance.BorderSize = 0;
        }
        else if (button.Tag as string == "secondary")
        {
            button.FlatAppearance.BorderSize = 0;
            button.BackColor = SurfaceBg();
            button.ForeColor = LinkText;
        }
        else if (button.Tag as string == "nav")
        {
            button.BackColor = NavPanelBg();
            button.ForeColor = TextColor();
            button.FlatAppearance.BorderSize = 0;
        }
        else
        {
            button.BackColor = ButtonBg();
            button.ForeColor = ButtonTextColor();
            // Only default buttons get a visible border, so only they need a border color.
            button.FlatAppearance.BorderColor = BorderColor();
        }
    }

    private static void TryApplyDwmDarkTitleBar(Form form)
    {
        if (IsHighContrast)
        {
            return;
        }

        // The call below needs a real window handle. Reading form.Handle here would force the
        // handle to be created, so a form themed before it is shown keeps its default title bar.
        if (!form.IsHandleCreated)
        {
            return;
        }

        // Windows 10 build 17763 is the lowest build this code allows to get the attribute.
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 17763))
        {
            return;
        }

        try
        {
            int use = IsDark ? 1 : 0;
            // The returned HRESULT is ignored, so a refused call just leaves the default title
            // bar. The catches below cover a missing dwmapi library or export.
            _ = DwmSetWindowAttribute(form.Handle, DwmWaUseImmersiveDarkMode, ref use, sizeof(int));
        }
        catch (EntryPointNotFoundException)
        {
        }
        catch (DllNotFoundException)
        {
        }
    }

    private static bool ReadAppsUseLightTheme()
    {
        try
        {
            using var personalize = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            // The value is a DWORD, which reads back as int. If it is missing, not an int, or the
            // read throws, control falls to the light default below.
            if (personalize?.GetValue("AppsUseLightTheme") is int value)
            {
                return value != 0;
            }
        }
        catch
        {
        }

        return true;
    }
}
