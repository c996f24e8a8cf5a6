using System;
using System.Windows;
using System.Windows.Media;
using MaterialDesignThemes.Wpf;
using NorviZo.Cloud;
using NorviZo.Core.Runtime;
using NorviZo.Core.Store;

namespace NorviZo.Client
{
    /// <summary>The client's start: database, cloud module, saved theme, website session, main window.</summary>
    public sealed class App : Application
    {
        [STAThread]
        public static void Main()
        {
            using (var boot = new HostBootstrap())
            {
                var app = new App();
                // The palette and the control styles must be in the resources before ThemeService
                // and the pages read them.
                app.Resources.MergedDictionaries.Add(new CustomColorTheme
                {
                    BaseTheme = BaseTheme.Light,
                    PrimaryColor = Color.FromRgb(14, 116, 144),
                    SecondaryColor = Color.FromRgb(14, 116, 144)
                });
                app.Resources.MergedDictionaries.Add(new ResourceDictionary
                {
                    Source = new Uri("pack://application:,,,/MaterialDesignThemes.Wpf;component/Themes/MaterialDesignTheme.Defaults.xaml")
                });
                CloudModule.Register();
                ThemeService.Apply(SettingsStore.Get(boot.Db).Theme);
                SiteLogin.ReconcileDeviceSession(boot.Db);
                app.Run(new MainWindow(boot));
            }
        }
    }
}
