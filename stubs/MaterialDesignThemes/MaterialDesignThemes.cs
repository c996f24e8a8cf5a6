// Compile-time stand-in for the MaterialDesignThemes package (MaterialDesignThemes.Wpf), which no registry here serves.
// It holds only the members that NorviZo.Client calls, so the client's XAML and code build off Windows; it is never run.
// Windows builds use the real package.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf")]

namespace MaterialDesignThemes.Wpf
{
    public class TimePicker : Control
    {
        public DateTime? SelectedTime { get; set; }
        public bool Is24Hours { get; set; }
    }

    public enum BaseTheme
    {
        Inherit,
        Light,
        Dark
    }

    public interface IBaseTheme
    {
    }

    public interface ITheme
    {
    }

    public class CustomColorTheme : ResourceDictionary
    {
        public BaseTheme? BaseTheme { get; set; }
        public Color? PrimaryColor { get; set; }
        public Color? SecondaryColor { get; set; }
    }

    public class PaletteHelper
    {
        private static ITheme _current = new Theme();

        public ITheme GetTheme()
        {
            return _current;
        }

        public void SetTheme(ITheme theme)
        {
            _current = theme;
        }
    }

    public static class ThemeExtensions
    {
        public static IBaseTheme GetBaseTheme(this BaseTheme baseTheme)
        {
            return new BaseThemeValue { Kind = baseTheme };
        }

        public static void SetBaseTheme(this ITheme theme, IBaseTheme baseTheme)
        {
            ((Theme)theme).Base = baseTheme;
        }

        public static void SetPrimaryColor(this ITheme theme, Color primaryColor)
        {
            ((Theme)theme).Primary = primaryColor;
        }
    }

    internal sealed class Theme : ITheme
    {
        public IBaseTheme Base;
        public Color Primary;
    }

    internal sealed class BaseThemeValue : IBaseTheme
    {
        public BaseTheme Kind;
    }
}
