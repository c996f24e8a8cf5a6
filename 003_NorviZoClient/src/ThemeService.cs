/*
 * Switches the app between five named color themes by setting the Material Design base theme,
 * primary color, a font and a shared set of brush resources. Apply is the only public path that
 * changes anything: it normalizes the name, updates the palette through PaletteHelper, then Paint
 * writes fifteen brush keys into the application resources. Set either recolors an existing brush
 * in place or stores a new one, so views using those keys follow the change. Everything goes
 * through Application.Current, so calls need a running WPF application.
 */
using System;
using System.Windows;
using System.Windows.Media;
using MaterialDesignThemes.Wpf;

namespace NorviZo.Client;

/// <summary>
/// 主题服务：light / dark / win11 / mac / tormedor 五套主题。
/// </summary>
public static class ThemeService
{
    /// <summary>
    /// Matches the four named themes without regard to case; anything else, including null or an
    /// empty string, falls back to "light". For example, "Win11" becomes "win11" and "blue" becomes
    /// "light".
    /// </summary>
    public static string Normalize(string themeName)
    {
        if (string.Equals(themeName, "dark", StringComparison.OrdinalIgnoreCase)) return "dark";
        if (string.Equals(themeName, "win11", StringComparison.OrdinalIgnoreCase)) return "win11";
        if (string.Equals(themeName, "mac", StringComparison.OrdinalIgnoreCase)) return "mac";
        if (string.Equals(themeName, "tormedor", StringComparison.OrdinalIgnoreCase)) return "tormedor";
        return "light";
    }

    public static void Apply(string themeName)
    {
        // The helpers below compare with ==, so they depend on this lowercase canonical name.
        string normalized = Normalize(themeName);
        // Only "dark" gets the dark base theme; tormedor keeps a light base even though its nav
        // colors are dark.
        bool isDark = normalized == "dark";
        var paletteHelper = new PaletteHelper();
        // Reads the current theme, changes two parts and writes it back, so other palette settings
        // are kept.
        ITheme theme = paletteHelper.GetTheme();
        theme.SetBaseTheme((isDark ? BaseTheme.Dark : BaseTheme.Light).GetBaseTheme());
        theme.SetPrimaryColor(PrimaryOf(normalized));
        paletteHelper.SetTheme(theme);
        // Replaces the font resource on every call, whatever the theme.
        Application.Current.Resources["MaterialDesignFont"] = new FontFamily("Microsoft YaHei");
        // Runs after the palette update, so the custom brush keys are written last.
        Paint(normalized);
    }

    /// <summary>
    /// Expects a name already passed through Normalize; any other value gets the light theme's
    /// primary color.
    /// </summary>
    private static Color PrimaryOf(string name)
    {
        if (name == "win11") return Color.FromRgb(0, 103, 192);
        if (name == "mac") return Color.FromRgb(0, 122, 255);
        if (name == "dark") return Color.FromRgb(34, 211, 238);
        if (name == "tormedor") return Color.FromRgb(220, 6, 6);
        return Color.FromRgb(14, 116, 144);
    }

    private static void Paint(string name)
    {
        // Every branch sets the same fifteen keys, so a switch overwrites all values left by the
        // previous theme; a key added to one branch must be added to all, or it keeps the old
        // theme's color.
        if (name == "dark")
        {
            Set("NavBg", "#07111C");        // 深空侧栏
            Set("NavHover", "#123044");
            Set("NavActive", "#0E4A5C");
            Set("NavText", "#E2E8F0");
            Set("TitleText", "#F8FAFC");    // 珍珠白标题
            Set("PageBg", "#101418");
            Set("CardBg", "#1B2636");
            Set("CardLine", "#155E75");
            Set("Muted", "#94A3B8");
            Set("Accent", "#22D3EE");       // 青绿色
            Set("GridText", "#E2E8F0");
            Set("GridAlt", "#152232");
            Set("GridLine", "#243044");
            Set("GridHeader", "#102433");
            Set("GridSelect", "#155E75");
        }
        else if (name == "win11")
        {
            Set("NavBg", "#F3F3F3");        // 微软浅灰
            Set("NavHover", "#E5E5E5");
            Set("NavActive", "#CCE4F7");    // Win11 蓝色选中
            Set("NavText", "#1A1A1A");
            Set("TitleText", "#1A1A1A");
            Set("PageBg", "#F3F3F3");
            Set("CardBg", "#FFFFFF");
            Set("CardLine", "#E5E5E5");
            Set("Muted", "#5D5D5D");
            Set("Accent", "#0067C0");       // Win11 蓝
            Set("GridText", "#1A1A1A");
            Set("GridAlt", "#F7F7F7");
            Set("GridLine", "#EDEDED");
            Set("GridHeader", "#FAFAFA");
            Set("GridSelect", "#CCE4F7");
        }
        else if (name == "tormedor")
        {
            Set("NavBg", "#1C1214");         // 深灰近黑侧栏
            Set("NavHover", "#3A2224");
            Set("NavActive", "#F8E8E8");     // 浅粉选中
            Set("NavText", "#FFFFFF");
            Set("TitleText", "#2A211F");
            Set("PageBg", "#F6F3F1");
            Set("CardBg", "#FFFFFF");
            Set("CardLine", "#E6E0DC");
            Set("Muted", "#8A817C");
            Set("Accent", "#DC0606");        // 中国红
            Set("GridText", "#2A211F");
            Set("GridAlt", "#F6F3F1");
            Set("GridLine", "#E6E0DC");
            Set("GridHeader", "#F8E8E8");
            Set("GridSelect", "#F8E8E8");
        }
        else if (name == "mac")
        {
            Set("NavBg", "#F5F5F7");        // macOS 浅灰
            Set("NavHover", "#E8E8ED");
            Set("NavActive", "#D6E7FF");    // macOS 蓝
            Set("NavText", "#1D1D1F");
            Set("TitleText", "#1D1D1F");
            Set("PageBg", "#FFFFFF");
            Set("CardBg", "#FFFFFF");
            Set("CardLine", "#D2D2D7");
            Set("Muted", "#86868B");
            Set("Accent", "#007AFF");       // macOS 蓝
            Set("GridText", "#1D1D1F");
            Set("GridAlt", "#F5F5F7");
            Set("GridLine", "#E5E5EA");
            Set("GridHeader", "#F5F5F7");
            Set("GridSelect", "#D6E7FF");
        }
        else
        {
            Set("NavBg", "#F4F7FB");
            Set("NavHover", "#E0F2FE");
            Set("NavActive", "#CFFAFE");
            Set("NavText", "#0F172A");
            Set("TitleText", "#0F172A");
            Set("PageBg", "#F7F9FC");
            Set("CardBg", "#FFFFFF");
            Set("CardLine", "#BAE6FD");
            Set("Muted", "#64748B");
            Set("Accent", "#0E7490");
            Set("GridText", "#0F172A");
            Set("GridAlt", "#F0F9FF");
            Set("GridLine", "#E2E8F0");
            Set("GridHeader", "#ECFEFF");
            Set("GridSelect", "#CFFAFE");
        }
    }

    private static void Set(string key, string hex)
    {
        // Changing Color on the existing brush updates every element already holding that brush
        // object, including StaticResource references. Frozen brushes can't be changed, so they,
        // missing keys and non-brush entries are replaced instead.
        if (Application.Current.Resources[key] is SolidColorBrush b && !b.IsFrozen)
        {
            b.Color = (Color)ColorConverter.ConvertFromString(hex);
        }
        else
        {
            // A replaced entry reaches only DynamicResource references; a malformed hex string
            // makes ConvertFromString throw here or above.
            Application.Current.Resources[key] = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        }
    }
}
