/*
 * Builds the client's main window in code: a top bar with the website account label and the login
 * and sign-out buttons, tabs for the settings page and the two task lists, and a bottom strip with
 * each module's status text. The task lists are reloaded from the stores after every saved Add or
 * Edit, and the account label after sign-out and when the login prompt calls back. Minimising and
 * closing both check the saved backup folder first. A close then either hides the window to a tray
 * icon, built on first need, or goes through. The tray's Exit sets _exiting so that its Close is
 * not turned back into a hide.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using NorviZo.Client.Dialogs;
using NorviZo.Client.Pages;
using NorviZo.Contracts.Dto;
using NorviZo.Core;
using NorviZo.Core.Runtime;
using NorviZo.Core.Store;
using NorviZo.Media;
using NorviZo.Mssql;

namespace NorviZo.Client
{
    /// <summary>
    /// The main window: the settings page, the MSSQL and media task lists with Add and Edit, the
    /// website login and the modules' status. Closing hides it to the tray while CloseToTray is
    /// saved; minimising and closing are refused while the backup folder is invalid.
    /// </summary>
    public sealed class MainWindow : Window
    {
        private readonly HostBootstrap _boot;
        /// <summary>
        /// Items are shown by their Name property; RefreshTasks replaces ItemsSource as a whole.
        /// </summary>
        private readonly ListBox _mssql = new ListBox { DisplayMemberPath = "Name", Height = 320 };
        private readonly ListBox _media = new ListBox { DisplayMemberPath = "Name", Height = 320 };
        private readonly TextBlock _account = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
        /// <summary>
        /// Null until Tray() first builds it; OnClosed disposes it only if it was built.
        /// </summary>
        private System.Windows.Forms.NotifyIcon _tray;
        /// <summary>
        /// Set only by the tray's Exit item, after its own backup folder check, so OnClosing lets
        /// that one close through.
        /// </summary>
        private bool _exiting;

        public MainWindow(HostBootstrap boot)
        {
            _boot = boot;
            Title = AppPaths.ProductDisplayName;
            Width = 1000;
            Height = 720;
            SetResourceReference(BackgroundProperty, "PageBg");
            SetResourceReference(ForegroundProperty, "GridText");

            var top = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(12) };
            top.Children.Add(_account);
            // RefreshAccount is handed to the prompt as its callback.
            top.Children.Add(Button("登录", () => SiteLogin.Prompt(this, RefreshAccount)));
            top.Children.Add(Button("退出登录", () => { SiteLogin.SignOut(); RefreshAccount(); }));

            var tabs = new TabControl { Margin = new Thickness(12, 0, 12, 0) };
            tabs.Items.Add(new TabItem { Header = "设置", Content = new SettingsPage(boot) });
            // A null task opens the dialog for a new task; Edit does nothing unless the selected
            // item is an MssqlTaskDto.
            tabs.Items.Add(new TabItem { Header = "MSSQL 任务", Content = TaskList(_mssql, () => EditMssql(null), () => { if (_mssql.SelectedItem is MssqlTaskDto t) EditMssql(t); }) });
            tabs.Items.Add(new TabItem { Header = "离线介质任务", Content = TaskList(_media, () => EditMedia(null), () => { if (_media.SelectedItem is MediaTaskDto t) EditMedia(t); }) });

            var status = new StackPanel { Margin = new Thickness(12) };
            status.Children.Add(new TextBlock { Text = MssqlModule.StatusText() });
            status.Children.Add(new TextBlock { Text = MediaModule.StatusText() });

            var root = new DockPanel();
            DockPanel.SetDock(top, Dock.Top);
            DockPanel.SetDock(status, Dock.Bottom);
            // The tabs are added last because a DockPanel's last child fills the space left
            // between the top and bottom bars.
            root.Children.Add(top);
            root.Children.Add(status);
            root.Children.Add(tabs);
            Content = root;

            RefreshAccount();
            RefreshTasks();
        }

        /// <summary>
        /// False, after a message that points to the backup storage tab, while the saved backup
        /// folder is invalid.
        /// </summary>
        private bool BakPathValid()
        {
            // The settings are read again on each call, so a folder just saved on the settings
            // page counts at once.
            if (AppPaths.HasValidBakPath(SettingsStore.Get(_boot.Db).BakPath)) return true;
            MessageBox.Show("备份目录无效，不能最小化、退出或关闭。请先在「设置 → 备份存储」选择一个已经存在的文件夹。", AppPaths.ProductDisplayName);
            return false;
        }

        protected override void OnStateChanged(EventArgs e)
        {
            base.OnStateChanged(e);
            // A minimise is undone by setting Normal again after the message has been shown.
            if (WindowState == WindowState.Minimized && !BakPathValid()) WindowState = WindowState.Normal;
        }

        /// <summary>
        /// CloseToTray is read here, so a saved change takes effect at once.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);
            // Exit has already checked the folder, so the flag comes before the check.
            if (_exiting) return;
            if (!BakPathValid()) { e.Cancel = true; return; }
            // With CloseToTray off the close goes on, and the window's close ends the client.
            if (!SettingsStore.Get(_boot.Db).CloseToTray) return;
            // Cancelling and hiding keeps the window and its state, so OpenFromTray can show it
            // again.
            e.Cancel = true;
            Hide();
            Tray().Visible = true;
        }

        protected override void OnClosed(EventArgs e)
        {
            if (_tray != null) _tray.Dispose();
            base.OnClosed(e);
        }

        private System.Windows.Forms.NotifyIcon Tray()
        {
            // Built once; later hides reuse the same icon and menu.
            if (_tray != null) return _tray;
            var menu = new System.Windows.Forms.ContextMenuStrip();
            menu.Items.Add("打开", null, delegate { OpenFromTray(); });
            menu.Items.Add("退出", null, delegate
            {
                // Exit refuses in the same way as a close while the backup folder is invalid.
                if (!BakPathValid()) return;
                _exiting = true;
                Close();
            });
            _tray = new System.Windows.Forms.NotifyIcon { Icon = System.Drawing.SystemIcons.Application, Text = AppPaths.ProductDisplayName, ContextMenuStrip = menu };
            _tray.DoubleClick += delegate { OpenFromTray(); };
            return _tray;
        }

        /// <summary>The lock password is asked again each time the window comes back from the tray.</summary>
        private void OpenFromTray()
        {
            // A cancelled prompt leaves the window hidden and the tray icon showing.
            if (!App.Unlock(_boot.Db)) return;
            _tray.Visible = false;
            Show();
            // Normal is set again in case the window was hidden while minimised.
            WindowState = WindowState.Normal;
            Activate();
        }

        private static UIElement TaskList(ListBox list, System.Action add, System.Action edit)
        {
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
            buttons.Children.Add(Button("添加", add));
            buttons.Children.Add(Button("修改", edit));
            var panel = new StackPanel { Margin = new Thickness(8) };
            panel.Children.Add(list);
            panel.Children.Add(buttons);
            return panel;
        }

        private static Button Button(string text, System.Action click)
        {
            var button = new Button { Content = text, Margin = new Thickness(0, 0, 8, 0), Padding = new Thickness(12, 4, 12, 4) };
            button.Click += (s, e) => click();
            return button;
        }

        private void EditMssql(MssqlTaskDto existing)
        {
            // The dialog gets the saved instances, the task being edited (null for a new one) and
            // the enabled cloud providers.
            var dialog = new MssqlTaskDialog(MssqlInstanceStore.List(_boot.Db), existing, CloudAccountStore.EnabledProviders(_boot.Db)) { Owner = this };
            // Anything but true, such as a cancel or a closed dialog, leaves the stores untouched.
            if (dialog.ShowDialog() != true) return;
            // Whether existing is null decides insert or update; the dialog's Task holds the
            // edited values in both cases.
            if (existing == null) MssqlTaskStore.Insert(_boot.Db, dialog.Task);
            else MssqlTaskStore.Update(_boot.Db, dialog.Task);
            RefreshTasks();
        }

        private void EditMedia(MediaTaskDto existing)
        {
            // The saved folder is passed through DisplayBakPath before it reaches the dialog.
            var bak = AppPaths.DisplayBakPath(SettingsStore.Get(_boot.Db).BakPath);
            var dialog = new MediaTaskDialog(bak, MediaStore.List(_boot.Db), existing) { Owner = this };
            if (dialog.ShowDialog() != true) return;
            if (existing == null) MediaTaskStore.Insert(_boot.Db, dialog.Task);
            else MediaTaskStore.Update(_boot.Db, dialog.Task);
            RefreshTasks();
        }

        private void RefreshTasks()
        {
            // Both lists are reloaded, even when only one task changed.
            _mssql.ItemsSource = MssqlTaskStore.List(_boot.Db);
            _media.ItemsSource = MediaTaskStore.List(_boot.Db);
        }

        private void RefreshAccount()
        {
            var session = SiteLogin.Load();
            // The label shows the email only while LoggedIn is set.
            _account.Text = session.LoggedIn ? "已登录：" + session.Email : "未登录";
        }
    }
}
