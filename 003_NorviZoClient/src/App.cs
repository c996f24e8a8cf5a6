using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MaterialDesignThemes.Wpf;
using NorviZo.Cloud;
using NorviZo.Core;
using NorviZo.Core.Data;
using NorviZo.Core.Runtime;
using NorviZo.Core.Store;

namespace NorviZo.Client
{
    /// <summary>
    /// The client's start: database, cloud module, saved theme, lock password, website session,
    /// main window.
    /// </summary>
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
                // The lock prompt closes before the main window exists, so its close must not end
                // the client.
                app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                if (!Unlock(boot.Db)) return;
                app.ShutdownMode = ShutdownMode.OnMainWindowClose;
                SiteLogin.ReconcileDeviceSession(boot.Db);
                app.Run(new MainWindow(boot));
            }
        }

        /// <summary>
        /// Asks for the saved lock password, when one is set, until it is typed right; false when
        /// the prompt is cancelled.
        /// </summary>
        public static bool Unlock(SqliteDb db)
        {
            string saved = SettingsStore.Get(db).LockPassword;
            if (string.IsNullOrEmpty(saved)) return true;
            bool unlocked = false;
            Window dialog = new Window
            {
                Title = AppPaths.ProductDisplayName, Width = 360, Height = 230,
                WindowStartupLocation = WindowStartupLocation.CenterScreen, ResizeMode = ResizeMode.NoResize,
                FontFamily = new FontFamily("Microsoft YaHei")
            };
            dialog.SetResourceReference(Window.BackgroundProperty, "PageBg");
            dialog.SetResourceReference(Window.ForegroundProperty, "GridText");
            StackPanel panel = new StackPanel { Margin = new Thickness(20) };
            panel.Children.Add(new TextBlock { Text = "请输入本机锁定密码", FontSize = 16, Margin = new Thickness(0, 0, 0, 10) });
            PasswordBox password = new PasswordBox { Height = 36 };
            panel.Children.Add(password);
            TextBlock error = new TextBlock { Foreground = Brushes.Firebrick, Margin = new Thickness(0, 6, 0, 6) };
            panel.Children.Add(error);
            Button open = new Button { Content = "解锁", Height = 36, IsDefault = true, Foreground = Brushes.White };
            open.SetResourceReference(Button.BackgroundProperty, "Accent");
            panel.Children.Add(open);
            dialog.Content = panel;
            open.Click += delegate
            {
                if (password.Password == saved) { unlocked = true; dialog.Close(); return; }
                error.Text = "密码不正确，请重新输入。";
                password.Clear();
            };
            dialog.Loaded += delegate { password.Focus(); };
            dialog.ShowDialog();
            return unlocked;
        }
    }
}
