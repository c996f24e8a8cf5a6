/*
 * Builds a settings page for the desktop client entirely in code. It is a tab control with
 * storage, naming, network share, FTP, mail, purge and general tabs, each a stack of controls held
 * in fields. When the page loads, Load reads the main settings record and three transfer records
 * keyed "unc", "ftp" and "smtp" from _boot.Db and fills the controls, using defaults for empty or
 * non-positive values. Each tab's save re-reads the stored record, overwrites only that tab's
 * fields and writes it back, so tabs save independently. Test buttons save their tab before
 * testing, and a backup-name preview is rebuilt from the current, unsaved control values.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using NorviZo.Client.Dialogs;
using NorviZo.Core;
using NorviZo.Core.Backup;
using NorviZo.Contracts.Dto;
using NorviZo.Core.Runtime;
using NorviZo.Core.Store;
using NorviZo.Core.Transfer;

namespace NorviZo.Client.Pages
{
    /// <summary>
    /// A page with no markup: every control is created in the constructor and kept in a readonly
    /// field, so Load, the Save methods and the Read methods reach the controls directly.
    /// </summary>
    public sealed class SettingsPage : UserControl
    {
        /// <summary>
        /// Only _boot.Db is used here, as the store handle passed to every SettingsStore read and
        /// write.
        /// </summary>
        private readonly HostBootstrap _boot;
        /// <summary>
        /// Holds the folder as AppPaths.DisplayBakPath renders it on load. SaveStorage stores the
        /// trimmed text, and RefreshPreview passes the text through DisplayBakPath again.
        /// </summary>
        private readonly TextBox _bak;
        /// <summary>
        /// Compression level kept as text; SaveStorage stores 5 when the text does not parse as an
        /// integer.
        /// </summary>
        private readonly TextBox _zipLevel;
        private readonly PasswordBox _zipPwd;
        /// <summary>
        /// Receives the naming preview text from RefreshPreview, which returns early while this or
        /// _nameFileSid is still null.
        /// </summary>
        private readonly TextBlock _preview;
        /// <summary>
        /// Feeds both the stored software id in SaveGeneral and the preview, which reads the
        /// unsaved text.
        /// </summary>
        private readonly TextBox _softwareId;
        private readonly CheckBox _startWin;
        private readonly CheckBox _tray;
        /// <summary>
        /// An empty password means no lock; SaveGeneral picks its confirmation text from whether
        /// this is empty.
        /// </summary>
        private readonly PasswordBox _lockPwd;
        /// <summary>
        /// Log retention in days. Load shows 30 for stored values below 1, while SaveGeneral
        /// rejects anything below 1 instead of substituting a value.
        /// </summary>
        private readonly TextBox _logRetain;
        /// <summary>
        /// Items carry their theme value in Tag; SelectTheme and ThemeTag match on the tags, never
        /// on the displayed text.
        /// </summary>
        private readonly ComboBox _theme;

        /// <summary>备份命名 · 文件名。</summary>
        private readonly CheckBox _nameFileSid;

        /// <summary>
        /// Like every naming box, this is made by NameCheck, so toggling it refreshes the preview.
        /// </summary>
        private readonly CheckBox _nameFileTask;
        private readonly CheckBox _nameFileTime;
        private readonly CheckBox _nameFileDb;
        /// <summary>备份命名 · 目录。</summary>
        private readonly CheckBox _nameDirSid;

        /// <summary>
        /// Together with the four file-name boxes, these map one to one onto NameParts properties
        /// in ReadNameFlags and ApplyNameFlags.
        /// </summary>
        private readonly CheckBox _nameDirKind;
        private readonly CheckBox _nameDirInstance;
        private readonly CheckBox _nameDirTask;

        /// <summary>
        /// Network share fields, read by ReadUnc and stored whole under the "unc" key.
        /// </summary>
        private readonly TextBox _uncPath;
        private readonly TextBox _uncDomain;
        private readonly TextBox _uncUser;
        private readonly PasswordBox _uncPwd;
        /// <summary>
        /// FTP fields stored under the "ftp" key. Port is text and falls back to 21 when it does
        /// not parse.
        /// </summary>
        private readonly TextBox _ftpHost;
        private readonly TextBox _ftpPort;
        private readonly TextBox _ftpUser;
        private readonly PasswordBox _ftpPwd;
        private readonly TextBox _ftpDir;
        private readonly CheckBox _ftpPassive;
        /// <summary>
        /// SMTP fields stored under the "smtp" key. Host, sender and recipient also decide whether
        /// the send-after-task options are shown.
        /// </summary>
        private readonly TextBox _smtpHost;
        private readonly TextBox _smtpPort;
        private readonly CheckBox _smtpSsl;
        private readonly TextBox _smtpUser;
        private readonly PasswordBox _smtpPwd;
        private readonly TextBox _smtpFrom;
        private readonly TextBox _smtpTo;
        /// <summary>
        /// Visible only when SyncMailPolicyUi finds host, sender and recipient ready; its value is
        /// still saved while collapsed.
        /// </summary>
        private readonly CheckBox _sendAfterTask;
        /// <summary>邮件标题 / 正文 / 结尾（Email 选项卡）。</summary>
        private readonly TextBox _smtpSubject;
        /// <summary>
        /// Body template. Load restores the default template when the stored body is empty or
        /// whitespace.
        /// </summary>
        private readonly TextBox _smtpBody;
        /// <summary>
        /// The footer is stored exactly as typed and has no default.
        /// </summary>
        private readonly TextBox _smtpFooter;
        /// <summary>
        /// Send condition. Each item's tag is the value stored in SendWhen; the first item, "fail",
        /// is also the fallback.
        /// </summary>
        private readonly ComboBox _sendWhen;
        /// <summary>
        /// Kept as a field, unlike other labels, so SyncMailPolicyUi can hide it together with
        /// _sendWhen.
        /// </summary>
        private readonly TextBlock _sendWhenLabel;

        /// <summary>
        /// One purge flag per channel. SavePurge stores each as true only when IsChecked is exactly
        /// true.
        /// </summary>
        private readonly CheckBox _purgeLocal;
        private readonly CheckBox _purgeNetwork;
        private readonly CheckBox _purgeFtp;
        private readonly CheckBox _purgeQiniu;
        private readonly CheckBox _purgeBaidu;
        /// <summary>
        /// Retention days per channel, as text. A non-positive or non-numeric value becomes 7 on
        /// both load and save.
        /// </summary>
        private readonly TextBox _retainLocal;
        private readonly TextBox _retainNetwork;
        private readonly TextBox _retainFtp;
        private readonly TextBox _retainQiniu;
        private readonly TextBox _retainBaidu;
        /// <summary>
        /// Daily purge time, created by DateTimePick.TimeBox and read and written as a string such
        /// as "00:30" through GetHmm and SetHmm.
        /// </summary>
        private readonly MaterialDesignThemes.Wpf.TimePicker _purgeTime;

        /// <summary>
        /// Creates every control first and builds the tabs afterwards, because each tab builder
        /// adds already-assigned fields to its panel; adding an unassigned field would pass null.
        /// Stored values are filled in later, on Loaded.
        /// </summary>
        public SettingsPage(HostBootstrap boot)
        {
            _boot = boot;
            var tab = new TabControl();
            _bak = new TextBox();
            // These are placeholder values shown until Load overwrites them from storage.
            _zipLevel = new TextBox { Text = "5" };
            _zipPwd = new PasswordBox();
            _preview = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
            _softwareId = new TextBox();
            _startWin = new CheckBox { Content = "开机启动" };
            _tray = new CheckBox { Content = "关闭窗口到托盘" };
            _lockPwd = new PasswordBox();
            _logRetain = new TextBox { Text = "30", Width = 80, HorizontalAlignment = HorizontalAlignment.Left };
            _theme = new ComboBox();
            // The Tag, not the Content, is the theme value that is stored; IsSelected makes the
            // first item the initial choice.
            _theme.Items.Add(new ComboBoxItem { Content = "明亮", Tag = "light", IsSelected = true });
            _theme.Items.Add(new ComboBoxItem { Content = "深色", Tag = "dark" });
            _theme.Items.Add(new ComboBoxItem { Content = "Windows 11", Tag = "win11" });
            _theme.Items.Add(new ComboBoxItem { Content = "Mac", Tag = "mac" });
            _theme.Items.Add(new ComboBoxItem { Content = "brivinia", Tag = "tormedor" });
            _uncPath = new TextBox();
            _uncDomain = new TextBox();
            _uncUser = new TextBox();
            _uncPwd = new PasswordBox();
            _ftpHost = new TextBox();
            _ftpPort = new TextBox { Text = "21" };
            _ftpUser = new TextBox();
            _ftpPwd = new PasswordBox();
            _ftpDir = new TextBox { Text = "/" };
            _ftpPassive = new CheckBox { Content = "被动模式", IsChecked = true };
            _smtpHost = new TextBox();
            _smtpPort = new TextBox { Text = "25" };
            _smtpSsl = new CheckBox { Content = "SSL/TLS" };
            _smtpUser = new TextBox();
            _smtpPwd = new PasswordBox();
            _smtpFrom = new TextBox();
            _smtpTo = new TextBox();
            // Default subject and body templates. Load restores the same literal strings when the
            // stored ones are blank, so both places hold the same text.
            _smtpSubject = new TextBox { Text = "{结果} - {任务}" };
            _smtpBody = new TextBox
            {
                Text = "任务：{任务}\r\n结果：{结果}\r\n时间：{时间}\r\n{详情}",
                AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Height = 96
            };
            _smtpFooter = new TextBox
            {
                AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Height = 64
            };
            _sendAfterTask = new CheckBox { Content = "任务执行后发送邮件", Margin = new Thickness(0, 12, 0, 8) };
            _sendWhenLabel = Label("发送条件");
            _sendWhen = new ComboBox { Width = 200, HorizontalAlignment = HorizontalAlignment.Left };
            _sendWhen.Items.Add(new ComboBoxItem { Content = "失败", Tag = "fail" });
            _sendWhen.Items.Add(new ComboBoxItem { Content = "成功", Tag = "success" });
            _sendWhen.Items.Add(new ComboBoxItem { Content = "所有", Tag = "all" });
            // Index 0 is "fail", matching the fallback used by SelectMailWhen and ReadSmtp.
            _sendWhen.SelectedIndex = 0;
            // Visibility is re-evaluated when the send box toggles and when host, sender or
            // recipient lose focus. Typing alone does not update it until focus moves.
            _sendAfterTask.Checked += (_, __) => SyncMailPolicyUi();
            _sendAfterTask.Unchecked += (_, __) => SyncMailPolicyUi();
            _smtpHost.LostFocus += (_, __) => SyncMailPolicyUi();
            _smtpFrom.LostFocus += (_, __) => SyncMailPolicyUi();
            _smtpTo.LostFocus += (_, __) => SyncMailPolicyUi();

            _purgeLocal = new CheckBox { Content = "删本机 bak 过期 zip" };
            _purgeNetwork = new CheckBox { Content = "删网络共享过期 zip" };
            _purgeFtp = new CheckBox { Content = "删 FTP 过期 zip" };
            _purgeQiniu = new CheckBox { Content = "删七牛本产品过期对象" };
            _purgeBaidu = new CheckBox { Content = "删百度网盘本产品过期对象" };
            _retainLocal = new TextBox { Text = "7" };
            _retainNetwork = new TextBox { Text = "7" };
            _retainFtp = new TextBox { Text = "7" };
            _retainQiniu = new TextBox { Text = "7" };
            _retainBaidu = new TextBox { Text = "7" };
            _purgeTime = Dialogs.DateTimePick.TimeBox();

            // NameCheck hooks each box to RefreshPreview; these boxes are created after _preview
            // and the text boxes that RefreshPreview reads.
            _nameFileSid = NameCheck("客户标识");
            _nameFileTask = NameCheck("任务名");
            _nameFileTime = NameCheck("时间");
            _nameFileDb = NameCheck("库名（仅数据库任务）");
            _nameDirSid = NameCheck("客户标识");
            _nameDirKind = NameCheck("备份类型（文件备份 / 库备份）");
            _nameDirInstance = NameCheck("实例名（仅数据库任务）");
            _nameDirTask = NameCheck("任务名");

            // The tab builders run here, after every field above has been assigned.
            tab.Items.Add(new TabItem { Header = "备份存储", Content = StorageTab() });
            tab.Items.Add(new TabItem { Header = "备份命名", Content = NamingTab() });
            tab.Items.Add(new TabItem { Header = "网络传输", Content = UncTab() });
            tab.Items.Add(new TabItem { Header = "FTP", Content = FtpTab() });
            tab.Items.Add(new TabItem { Header = "EMAIL", Content = MailTab() });
            tab.Items.Add(new TabItem { Header = "自动删除", Content = PurgeTab() });
            tab.Items.Add(new TabItem { Header = "综合设置", Content = GeneralTab() });
            Content = tab;
            // Load runs on each Loaded event. WPF can raise Loaded again when the page is
            // re-attached, and that replaces unsaved edits with stored values.
            Loaded += (_, __) => Load();
        }

        /// <summary>
        /// Builds the folder row, the compression fields and a save button bound to SaveStorage.
        /// </summary>
        private UIElement StorageTab()
        {
            var sp = new StackPanel { Margin = new Thickness(12) };
            sp.Children.Add(Label("备份目录（必填）"));
            var row = new DockPanel();
            var btn = new Button { Content = "选择", Width = 72, Margin = new Thickness(8, 0, 0, 0) };
            DockPanel.SetDock(btn, Dock.Right);
            // Uses the Windows Forms folder dialog. Only an OK result changes _bak and refreshes
            // the preview, so cancelling keeps the current text.
            btn.Click += (_, __) =>
            {
                using (var dlg = new System.Windows.Forms.FolderBrowserDialog())
                {
                    if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        _bak.Text = dlg.SelectedPath;
                        RefreshPreview();
                    }
                }
            };
            // The button is added before _bak so the DockPanel docks it right, and the last child,
            // the text box, fills the remaining width.
            row.Children.Add(btn);
            row.Children.Add(_bak);
            sp.Children.Add(row);
            sp.Children.Add(new TextBlock
            {
                Text = "必填。请选择一个已经存在的文件夹。目录无效时不能最小化、退出或关闭。",
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 8),
                Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["Muted"]
            });
            // The label states 0-9, but SaveStorage only checks that the text parses as an
            // integer.
            sp.Children.Add(Label("压缩等级 0-9（默认 5）"));
            sp.Children.Add(_zipLevel);
            sp.Children.Add(Label("压缩密码（可空；不进日志）"));
            sp.Children.Add(_zipPwd);
            sp.Children.Add(SaveButton(SaveStorage));
            return sp;
        }

        /// <summary>
        /// Lays out the file-name boxes, the directory boxes, the preview and the SaveNaming
        /// button. The preview follows the boxes live, but nothing is stored until SaveNaming.
        /// </summary>
        private UIElement NamingTab()
        {
            var sp = new StackPanel { Margin = new Thickness(12) };
            sp.Children.Add(new TextBlock
            {
                Text = "勾选要写进新任务备份名的部分。扩展名固定 .zip。预览随勾选变化，保存后新任务按此落盘。",
                TextWrapping = TextWrapping.Wrap
            });
            sp.Children.Add(Label("文件名"));
            sp.Children.Add(_nameFileSid);
            sp.Children.Add(_nameFileTask);
            sp.Children.Add(_nameFileTime);
            sp.Children.Add(_nameFileDb);
            sp.Children.Add(Label("目录"));
            sp.Children.Add(_nameDirSid);
            sp.Children.Add(_nameDirKind);
            sp.Children.Add(_nameDirInstance);
            sp.Children.Add(_nameDirTask);
            sp.Children.Add(_preview);
            sp.Children.Add(SaveButton(SaveNaming));
            return sp;
        }

        private UIElement UncTab()
        {
            var sp = new StackPanel { Margin = new Thickness(12) };
            sp.Children.Add(Label("共享路径"));
            sp.Children.Add(_uncPath);
            sp.Children.Add(Label("域（可空）"));
            sp.Children.Add(_uncDomain);
            sp.Children.Add(Label("用户"));
            sp.Children.Add(_uncUser);
            sp.Children.Add(Label("密码"));
            sp.Children.Add(_uncPwd);
            // The test and save buttons share a horizontal row below the share fields.
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
            var test = new Button { Content = "测试", Width = 80, Height = 28, Margin = new Thickness(0, 0, 8, 0) };
            var save = new Button { Content = "保存", Width = 80, Height = 28 };
            // Saves the fields before testing, so a failed connection still leaves the typed
            // values stored. Any exception from UncShare.Test is shown as a warning with its
            // message.
            test.Click += (_, __) =>
            {
                try
                {
                    SaveUnc();
                    UncShare.Test(ReadUnc());
                    MessageBox.Show(Window.GetWindow(this), "连接成功。", "网络传输", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(Window.GetWindow(this), ex.Message, "网络传输", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            };
            // Save stores the fields without testing them.
            save.Click += (_, __) => { SaveUnc(); MessageBox.Show(Window.GetWindow(this), "已保存。", "网络传输"); };
            row.Children.Add(test);
            row.Children.Add(save);
            sp.Children.Add(row);
            return sp;
        }

        private UIElement FtpTab()
        {
            var sp = new StackPanel { Margin = new Thickness(12) };
            sp.Children.Add(Label("主机"));
            sp.Children.Add(_ftpHost);
            sp.Children.Add(Label("端口"));
            sp.Children.Add(_ftpPort);
            sp.Children.Add(Label("用户"));
            sp.Children.Add(_ftpUser);
            sp.Children.Add(Label("密码"));
            sp.Children.Add(_ftpPwd);
            sp.Children.Add(Label("远程目录"));
            sp.Children.Add(_ftpDir);
            sp.Children.Add(_ftpPassive);
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
            var test = new Button { Content = "测试", Width = 80, Height = 28, Margin = new Thickness(0, 0, 8, 0) };
            var save = new Button { Content = "保存", Width = 80, Height = 28 };
            // Same save-then-test order as the share tab; FtpUtil.Test receives the values just
            // read from the controls.
            test.Click += (_, __) =>
            {
                try
                {
                    SaveFtp();
                    FtpUtil.Test(ReadFtp());
                    MessageBox.Show(Window.GetWindow(this), "连接成功。", "FTP", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(Window.GetWindow(this), ex.Message, "FTP", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            };
            // Stores the FTP fields without a connection test.
            save.Click += (_, __) => { SaveFtp(); MessageBox.Show(Window.GetWindow(this), "已保存。", "FTP"); };
            row.Children.Add(test);
            row.Children.Add(save);
            sp.Children.Add(row);
            return sp;
        }

        /// <summary>
        /// Lays out the SMTP fields, the send policy controls, the three templates and the test and
        /// save buttons.
        /// </summary>
        private UIElement MailTab()
        {
            var sp = new StackPanel { Margin = new Thickness(12) };
            sp.Children.Add(Label("SMTP 主机"));
            sp.Children.Add(_smtpHost);
            sp.Children.Add(Label("端口"));
            sp.Children.Add(_smtpPort);
            sp.Children.Add(_smtpSsl);
            sp.Children.Add(Label("用户"));
            sp.Children.Add(_smtpUser);
            sp.Children.Add(Label("密码"));
            sp.Children.Add(_smtpPwd);
            sp.Children.Add(Label("发件人"));
            sp.Children.Add(_smtpFrom);
            sp.Children.Add(Label("收件人"));
            sp.Children.Add(_smtpTo);
            sp.Children.Add(_sendAfterTask);
            sp.Children.Add(_sendWhenLabel);
            sp.Children.Add(_sendWhen);
            sp.Children.Add(Label("邮件标题"));
            sp.Children.Add(_smtpSubject);
            sp.Children.Add(Label("邮件内容"));
            sp.Children.Add(_smtpBody);
            sp.Children.Add(Label("邮件结尾"));
            sp.Children.Add(_smtpFooter);
            sp.Children.Add(new TextBlock
            {
                Text = "可用 {任务}、{结果}、{时间}、{详情}。标题或内容留空时用默认句式。结尾写在正文最后，留空则不附加。",
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 8, 0, 0)
            });
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
            var test = new Button { Content = "测试发送", Width = 88, Height = 28, Margin = new Thickness(0, 0, 8, 0) };
            var save = new Button { Content = "保存", Width = 80, Height = 28 };
            // Saves first, then MailUtil.Test sends using the values just read, including the
            // subject, body and footer templates.
            test.Click += (_, __) =>
            {
                try
                {
                    SaveSmtp();
                    MailUtil.Test(ReadSmtp());
                    MessageBox.Show(Window.GetWindow(this), "已发送。", "邮件", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(Window.GetWindow(this), ex.Message, "邮件", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            };
            save.Click += (_, __) => { SaveSmtp(); MessageBox.Show(Window.GetWindow(this), "已保存。", "邮件"); };
            row.Children.Add(test);
            row.Children.Add(save);
            sp.Children.Add(row);
            // Only this tab is wrapped in a ScrollViewer; the other builders return the bare
            // StackPanel.
            return new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = sp
            };
        }

        /// <summary>
        /// The time picker comes first, then each channel's check box followed by its retention
        /// box; SavePurge stores them all together.
        /// </summary>
        private UIElement PurgeTab()
        {
            var sp = new StackPanel { Margin = new Thickness(12) };
            sp.Children.Add(new TextBlock
            {
                Text = "每天到点执行一次。只删备份包，不删任务、不删离线盘。未勾选的通道不删。",
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 8)
            });
            sp.Children.Add(Label("执行时间"));
            sp.Children.Add(_purgeTime);
            sp.Children.Add(_purgeLocal);
            sp.Children.Add(Label("本机保留天数"));
            sp.Children.Add(_retainLocal);
            sp.Children.Add(_purgeNetwork);
            sp.Children.Add(Label("网络保留天数"));
            sp.Children.Add(_retainNetwork);
            sp.Children.Add(_purgeFtp);
            sp.Children.Add(Label("FTP 保留天数"));
            sp.Children.Add(_retainFtp);
            sp.Children.Add(_purgeQiniu);
            sp.Children.Add(Label("七牛保留天数"));
            sp.Children.Add(_retainQiniu);
            sp.Children.Add(_purgeBaidu);
            sp.Children.Add(Label("百度保留天数"));
            sp.Children.Add(_retainBaidu);
            sp.Children.Add(SaveButton(SavePurge));
            return sp;
        }

        /// <summary>
        /// Gathers theme, software id, startup, tray, lock password and log retention, all stored
        /// by SaveGeneral.
        /// </summary>
        private UIElement GeneralTab()
        {
            var sp = new StackPanel { Margin = new Thickness(12) };
            sp.Children.Add(Label("界面主题"));
            sp.Children.Add(_theme);
            sp.Children.Add(Label("客户标识"));
            sp.Children.Add(_softwareId);
            sp.Children.Add(_startWin);
            sp.Children.Add(_tray);
            sp.Children.Add(Label("本机锁定密码（留空则不锁定）"));
            sp.Children.Add(_lockPwd);
            sp.Children.Add(new TextBlock
            {
                Text = "保存后，下次启动或从托盘打开时必须输入正确密码。本次已打开的窗口不受影响。",
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 8),
                Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["Muted"]
            });
            sp.Children.Add(Label("日志保留天数（最少 1）"));
            sp.Children.Add(_logRetain);
            sp.Children.Add(new TextBlock
            {
                Text = "到自动删除时间后，删除超过该天数的本机日志行。不删备份包、不删百度续传文件。",
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 8),
                Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["Muted"]
            });
            sp.Children.Add(SaveButton(SaveGeneral));
            return sp;
        }

        /// <summary>
        /// Fills every control from storage: the main record first, then the "unc", "ftp" and
        /// "smtp" transfer records, each with its own fallbacks. Nothing is saved, so a fallback
        /// shown here becomes stored only when its tab is saved.
        /// </summary>
        private void Load()
        {
            var s = SettingsStore.Get(_boot.Db);
            _bak.Text = AppPaths.DisplayBakPath(s.BakPath);
            _zipLevel.Text = s.ZipLevel.ToString();
            _zipPwd.Password = s.ZipPassword ?? "";
            _softwareId.Text = s.SoftwareId;
            // A stored NameFlags of 0 is treated as unset and replaced by 191. ApplyNameFlags may
            // refresh the preview per changed box, and the RefreshPreview call at the end of Load
            // gives the settled result.
            ApplyNameFlags(s.NameFlags == 0 ? 191 : s.NameFlags);
            _startWin.IsChecked = s.StartWithWindows;
            _tray.IsChecked = s.CloseToTray;
            _lockPwd.Password = s.LockPassword ?? "";
            // For example, a stored 0 or -5 shows 30, and a stored 14 shows 14.
            _logRetain.Text = (s.LogRetainDays < 1 ? 30 : s.LogRetainDays).ToString();
            SelectTheme(s.Theme);
            // GetXfer is called with the DTO type and its key; the same keys are used by SaveUnc,
            // SaveFtp and SaveSmtp.
            var unc = SettingsStore.GetXfer<UncSettingsDto>(_boot.Db, "unc");
            _uncPath.Text = unc.Path ?? "";
            _uncDomain.Text = unc.Domain ?? "";
            _uncUser.Text = unc.User ?? "";
            _uncPwd.Password = unc.Password ?? "";
            var ftp = SettingsStore.GetXfer<FtpSettingsDto>(_boot.Db, "ftp");
            _ftpHost.Text = ftp.Host ?? "";
            // A port of 0 or below shows the default 21; the SMTP port below uses 25 the same way.
            _ftpPort.Text = ftp.Port <= 0 ? "21" : ftp.Port.ToString();
            _ftpUser.Text = ftp.User ?? "";
            _ftpPwd.Password = ftp.Password ?? "";
            // A null or empty remote directory is shown as "/", the same text the constructor puts
            // in the box.
            _ftpDir.Text = string.IsNullOrEmpty(ftp.RemoteDir) ? "/" : ftp.RemoteDir;
            _ftpPassive.IsChecked = ftp.Passive;
            var smtp = SettingsStore.GetXfer<SmtpSettingsDto>(_boot.Db, "smtp");
            _smtpHost.Text = smtp.Host ?? "";
            _smtpPort.Text = smtp.Port <= 0 ? "25" : smtp.Port.ToString();
            _smtpSsl.IsChecked = smtp.Ssl;
            _smtpUser.Text = smtp.User ?? "";
            _smtpPwd.Password = smtp.Password ?? "";
            _smtpFrom.Text = smtp.From ?? "";
            _smtpTo.Text = smtp.To ?? "";
            // A whitespace-only subject or body is replaced by the constructor's default template;
            // an empty footer stays empty.
            _smtpSubject.Text = string.IsNullOrWhiteSpace(smtp.Subject) ? "{结果} - {任务}" : smtp.Subject;
            _smtpBody.Text = string.IsNullOrWhiteSpace(smtp.Body) ? "任务：{任务}\r\n结果：{结果}\r\n时间：{时间}\r\n{详情}" : smtp.Body;
            _smtpFooter.Text = smtp.Footer ?? "";
            _sendAfterTask.IsChecked = smtp.SendAfterTask;
            // SendWhen is normalized before selection. SyncMailPolicyUi must then run explicitly,
            // because setting the text boxes fires no LostFocus and IsChecked raises no event when
            // its value is unchanged.
            SelectMailWhen(MailUtil.NormalizeWhen(smtp.SendWhen));
            SyncMailPolicyUi();
            _purgeLocal.IsChecked = s.PurgeLocal;
            _purgeNetwork.IsChecked = s.PurgeNetwork;
            _purgeFtp.IsChecked = s.PurgeFtp;
            _purgeQiniu.IsChecked = s.PurgeQiniu;
            _purgeBaidu.IsChecked = s.PurgeBaidu;
            // For example, a stored 0 shows 7, and a stored 30 shows 30.
            _retainLocal.Text = (s.LocalRetainDays <= 0 ? 7 : s.LocalRetainDays).ToString();
            _retainNetwork.Text = (s.NetworkRetainDays <= 0 ? 7 : s.NetworkRetainDays).ToString();
            _retainFtp.Text = (s.FtpRetainDays <= 0 ? 7 : s.FtpRetainDays).ToString();
            _retainQiniu.Text = (s.QiniuRetainDays <= 0 ? 7 : s.QiniuRetainDays).ToString();
            _retainBaidu.Text = (s.BaiduRetainDays <= 0 ? 7 : s.BaiduRetainDays).ToString();
            // An empty stored time shows "00:30", the same default GetHmm uses in SavePurge.
            Dialogs.DateTimePick.SetHmm(_purgeTime, string.IsNullOrEmpty(s.PurgeTime) ? "00:30" : s.PurgeTime);
            RefreshPreview();
        }

        /// <summary>
        /// Requires a non-empty trimmed path that AppPaths.DirectoryExists accepts; otherwise it
        /// warns and stores nothing. On success it re-reads the stored record, replaces the path,
        /// level and zip password, and saves.
        /// </summary>
        private void SaveStorage()
        {
            var bak = (_bak.Text ?? "").Trim();
            if (string.IsNullOrEmpty(bak) || !AppPaths.DirectoryExists(bak))
            {
                MessageBox.Show(Window.GetWindow(this), "备份目录为必填，请选择一个已经存在的文件夹。", "备份存储", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var s = SettingsStore.Get(_boot.Db);
            s.BakPath = bak;
            int level;
            // For example, "7" stores 7, while "" or "x" store 5.
            s.ZipLevel = int.TryParse(_zipLevel.Text, out level) ? level : 5;
            // The zip password is stored as typed; an empty password is allowed.
            s.ZipPassword = _zipPwd.Password;
            SettingsStore.Save(_boot.Db, s);
            RefreshPreview();
            MessageBox.Show(Window.GetWindow(this), "已保存。", "备份存储");
        }

        /// <summary>
        /// Normalizes the stored theme with ThemeService.Normalize and selects the first item whose
        /// Tag matches it, ignoring case. No match selects index 0, the "light" item.
        /// </summary>
        private void SelectTheme(string theme)
        {
            var want = ThemeService.Normalize(theme);
            for (var i = 0; i < _theme.Items.Count; i++)
            {
                var item = _theme.Items[i] as ComboBoxItem;
                if (item != null && item.Tag != null && string.Equals(item.Tag.ToString(), want, StringComparison.OrdinalIgnoreCase))
                {
                    _theme.SelectedIndex = i;
                    return;
                }
            }
            _theme.SelectedIndex = 0;
        }

        /// <summary>
        /// Returns "light" when nothing, or an item without a Tag, is selected; otherwise it
        /// returns the normalized tag, so SaveGeneral stores a normalized value.
        /// </summary>
        private string ThemeTag()
        {
            var item = _theme.SelectedItem as ComboBoxItem;
            if (item == null || item.Tag == null) return "light";
            return ThemeService.Normalize(item.Tag.ToString());
        }

        /// <summary>
        /// Checks log retention first and stores nothing unless it is an integer of at least 1. For
        /// example, "0" and "abc" are rejected, and " 3 " is accepted after trimming. It then
        /// saves, applies theme and startup, refreshes the preview and reports on the lock
        /// password.
        /// </summary>
        private void SaveGeneral()
        {
            int retain;
            if (!int.TryParse((_logRetain.Text ?? "").Trim(), out retain) || retain < 1)
            {
                MessageBox.Show(Window.GetWindow(this), "日志保留天数请填大于等于 1 的整数。", "综合设置");
                return;
            }

            var s = SettingsStore.Get(_boot.Db);
            // A blank id is replaced by a fixed default, the same one RefreshPreview uses.
            s.SoftwareId = string.IsNullOrWhiteSpace(_softwareId.Text) ? "用心云循备" : _softwareId.Text.Trim();
            s.StartWithWindows = _startWin.IsChecked == true;
            s.CloseToTray = _tray.IsChecked == true;
            s.LockPassword = _lockPwd.Password;
            s.Theme = ThemeTag();
            s.LogRetainDays = retain;
            SettingsStore.Save(_boot.Db, s);
            // The theme is applied only after Save returns, so an exception from Save leaves the
            // current theme in place.
            ThemeService.Apply(s.Theme);
            // Startup registration points at the client executable inside
            // AppPaths.InstallDirectory rather than at the running process path.
            var exe = System.IO.Path.Combine(AppPaths.InstallDirectory, "NorviZo.Client.exe");
            StartupHelper.Apply(s.StartWithWindows, exe);
            // Refreshed here because the preview includes the software id, which this save may
            // have changed.
            RefreshPreview();
            var tip = "已保存，主题已切换。";
            if (string.IsNullOrEmpty(s.LockPassword))
                tip += "未设置锁定密码，下次打开可直接进入。";
            else
                tip += "下次启动或从托盘打开时需要输入锁定密码。";
            MessageBox.Show(Window.GetWindow(this), tip, "综合设置");
        }

        /// <summary>
        /// Stores all five purge flags, the five retention values and the purge time in one save.
        /// Unlike SaveStorage and SaveGeneral, it never rejects input.
        /// </summary>
        private void SavePurge()
        {
            var s = SettingsStore.Get(_boot.Db);
            s.PurgeLocal = _purgeLocal.IsChecked == true;
            s.PurgeNetwork = _purgeNetwork.IsChecked == true;
            s.PurgeFtp = _purgeFtp.IsChecked == true;
            s.PurgeQiniu = _purgeQiniu.IsChecked == true;
            s.PurgeBaidu = _purgeBaidu.IsChecked == true;
            int n;
            // For each box, "14" stores 14, while "0", "-3" or "abc" store 7. The shared n is
            // overwritten by each TryParse, so the lines are independent.
            s.LocalRetainDays = int.TryParse(_retainLocal.Text, out n) && n > 0 ? n : 7;
            s.NetworkRetainDays = int.TryParse(_retainNetwork.Text, out n) && n > 0 ? n : 7;
            s.FtpRetainDays = int.TryParse(_retainFtp.Text, out n) && n > 0 ? n : 7;
            s.QiniuRetainDays = int.TryParse(_retainQiniu.Text, out n) && n > 0 ? n : 7;
            s.BaiduRetainDays = int.TryParse(_retainBaidu.Text, out n) && n > 0 ? n : 7;
            // An unreadable picker value yields "00:30", matching Load's default.
            s.PurgeTime = DateTimePick.GetHmm(_purgeTime, "00:30");
            SettingsStore.Save(_boot.Db, s);
            MessageBox.Show(Window.GetWindow(this), "已保存。", "自动删除");
        }

        /// <summary>
        /// Each transfer record is built fresh from the controls by its Read method and stored
        /// whole under its key. Unlike the main record, it is not merged with stored values.
        /// </summary>
        private void SaveUnc()
        {
            SettingsStore.SaveXfer(_boot.Db, "unc", ReadUnc());
        }

        private void SaveFtp()
        {
            SettingsStore.SaveXfer(_boot.Db, "ftp", ReadFtp());
        }

        private void SaveSmtp()
        {
            SettingsStore.SaveXfer(_boot.Db, "smtp", ReadSmtp());
        }
        /// <summary>
        /// Builds a throwaway SmtpSettingsDto with only the trimmed host, sender and recipient for
        /// MailUtil.SmtpReady, so readiness ignores port, credentials and SSL. The send box shows
        /// only when ready; the condition label and combo also need that box checked. Hidden
        /// controls keep their values.
        /// </summary>
        private void SyncMailPolicyUi()
        {
            var ready = MailUtil.SmtpReady(new SmtpSettingsDto
            {
                Host = (_smtpHost.Text ?? "").Trim(),
                From = (_smtpFrom.Text ?? "").Trim(),
                To = (_smtpTo.Text ?? "").Trim()
            });
            var visible = ready ? Visibility.Visible : Visibility.Collapsed;
            _sendAfterTask.Visibility = visible;
            var showWhen = ready && _sendAfterTask.IsChecked == true;
            _sendWhenLabel.Visibility = showWhen ? Visibility.Visible : Visibility.Collapsed;
            _sendWhen.Visibility = showWhen ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Uses the same match rule as SelectTheme against the send-condition tags; an unknown
        /// value selects index 0, "fail".
        /// </summary>
        private void SelectMailWhen(string when)
        {
            var want = MailUtil.NormalizeWhen(when);
            for (var i = 0; i < _sendWhen.Items.Count; i++)
            {
                var item = _sendWhen.Items[i] as ComboBoxItem;
                if (item != null && item.Tag != null && string.Equals(item.Tag.ToString(), want, StringComparison.OrdinalIgnoreCase))
                {
                    _sendWhen.SelectedIndex = i;
                    return;
                }
            }
            _sendWhen.SelectedIndex = 0;
        }

        /// <summary>
        /// Returns the selected item's Tag as a string, or fallback when nothing, or an item
        /// without a Tag, is selected.
        /// </summary>
        private static string TagOf(ComboBox box, string fallback)
        {
            var item = box.SelectedItem as ComboBoxItem;
            if (item == null || item.Tag == null) return fallback;
            return item.Tag.ToString();
        }

        /// <summary>
        /// Trims the text fields but keeps the password exactly as typed, spaces included.
        /// </summary>
        private UncSettingsDto ReadUnc()
        {
            return new UncSettingsDto
            {
                Path = _uncPath.Text.Trim(),
                Domain = _uncDomain.Text.Trim(),
                User = _uncUser.Text.Trim(),
                Password = _uncPwd.Password
            };
        }

        /// <summary>
        /// The port falls back to 21 only when the text does not parse; "0" parses and is stored,
        /// and Load then shows 21 for it. An empty remote directory is stored empty and shown as
        /// "/" on the next load.
        /// </summary>
        private FtpSettingsDto ReadFtp()
        {
            int port;
            return new FtpSettingsDto
            {
                Host = _ftpHost.Text.Trim(),
                Port = int.TryParse(_ftpPort.Text, out port) ? port : 21,
                User = _ftpUser.Text.Trim(),
                Password = _ftpPwd.Password,
                Passive = _ftpPassive.IsChecked == true,
                RemoteDir = _ftpDir.Text.Trim()
            };
        }

        /// <summary>
        /// Subject, body and footer are kept untrimmed. Unparseable port text becomes 25, and
        /// SendWhen is normalized from the selected tag, with "fail" as the fallback.
        /// </summary>
        private SmtpSettingsDto ReadSmtp()
        {
            int port;
            return new SmtpSettingsDto
            {
                Host = _smtpHost.Text.Trim(),
                Port = int.TryParse(_smtpPort.Text, out port) ? port : 25,
                Ssl = _smtpSsl.IsChecked == true,
                User = _smtpUser.Text.Trim(),
                Password = _smtpPwd.Password,
                From = _smtpFrom.Text.Trim(),
                To = _smtpTo.Text.Trim(),
                Subject = _smtpSubject.Text ?? "",
                Body = _smtpBody.Text ?? "",
                Footer = _smtpFooter.Text ?? "",
                SendAfterTask = _sendAfterTask.IsChecked == true,
                SendWhen = MailUtil.NormalizeWhen(TagOf(_sendWhen, "fail"))
            };
        }

        /// <summary>
        /// Reads the flags from the eight boxes and refuses to save when flags &amp; 15 is zero,
        /// warning that at least one file-name part is required. Otherwise it merges the flags into
        /// the stored record and refreshes the preview.
        /// </summary>
        private void SaveNaming()
        {
            var flags = ReadNameFlags();
            if ((flags & 15) == 0)
            {
                MessageBox.Show(Window.GetWindow(this), "文件名至少勾选一项。", "备份命名", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var s = SettingsStore.Get(_boot.Db);
            s.NameFlags = flags;
            SettingsStore.Save(_boot.Db, s);
            RefreshPreview();
            MessageBox.Show(Window.GetWindow(this), "已保存。之后执行的任务按此命名。", "备份命名");
        }

        /// <summary>
        /// Returns early until the preview and naming boxes exist. It uses the unsaved software id,
        /// or the fixed default when blank, and the display form of the current _bak text. When
        /// that display path is empty it shows a prompt instead of calling BackupNaming.Preview.
        /// </summary>
        private void RefreshPreview()
        {
            if (_preview == null || _nameFileSid == null) return;
            var sid = string.IsNullOrWhiteSpace(_softwareId.Text) ? "用心云循备" : _softwareId.Text.Trim();
            var dir = AppPaths.DisplayBakPath(_bak.Text);
            _preview.Text = string.IsNullOrEmpty(dir)
                ? "预览：请先选择备份目录。"
                : "预览：\n" + BackupNaming.Preview(dir, sid, NameParts.FromFlags(ReadNameFlags()));
        }

        /// <summary>
        /// Packs the eight boxes into an int through NameParts.ToFlags. ApplyNameFlags reverses
        /// this with FromFlags, so both must pair the same box with the same property.
        /// </summary>
        private int ReadNameFlags()
        {
            return new NameParts
            {
                UseFileSoftwareId = _nameFileSid.IsChecked == true,
                UseFileTask = _nameFileTask.IsChecked == true,
                UseFileTime = _nameFileTime.IsChecked == true,
                UseFileDb = _nameFileDb.IsChecked == true,
                UseDirSoftwareId = _nameDirSid.IsChecked == true,
                UseDirKind = _nameDirKind.IsChecked == true,
                UseDirInstance = _nameDirInstance.IsChecked == true,
                UseDirTask = _nameDirTask.IsChecked == true
            }.ToFlags();
        }

        /// <summary>
        /// Setting each IsChecked raises Checked or Unchecked only when the value changes, so the
        /// preview can refresh several times with a partly applied set; Load refreshes again
        /// afterwards.
        /// </summary>
        private void ApplyNameFlags(int flags)
        {
            var p = NameParts.FromFlags(flags);
            _nameFileSid.IsChecked = p.UseFileSoftwareId;
            _nameFileTask.IsChecked = p.UseFileTask;
            _nameFileTime.IsChecked = p.UseFileTime;
            _nameFileDb.IsChecked = p.UseFileDb;
            _nameDirSid.IsChecked = p.UseDirSoftwareId;
            _nameDirKind.IsChecked = p.UseDirKind;
            _nameDirInstance.IsChecked = p.UseDirInstance;
            _nameDirTask.IsChecked = p.UseDirTask;
        }

        /// <summary>
        /// Every naming box refreshes the preview on both check and uncheck; an indeterminate state
        /// raises neither event.
        /// </summary>
        private CheckBox NameCheck(string text)
        {
            var cb = new CheckBox { Content = text, Margin = new Thickness(0, 4, 0, 0) };
            cb.Checked += (_, __) => RefreshPreview();
            cb.Unchecked += (_, __) => RefreshPreview();
            return cb;
        }

        /// <summary>
        /// Shared label style: a text block with 8 units above and 4 below.
        /// </summary>
        private static TextBlock Label(string text)
        {
            return new TextBlock { Text = text, Margin = new Thickness(0, 8, 0, 4) };
        }

        /// <summary>
        /// A left-aligned save button shared by the storage, naming, purge and general tabs; its
        /// click calls the given method with no arguments.
        /// </summary>
        private static Button SaveButton(Action action)
        {
            var btn = new Button
            {
                Content = "保存",
                Width = 80,
                Height = 28,
                Margin = new Thickness(0, 12, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Left
            };
            btn.Click += (_, __) => action();
            return btn;
        }

        private static TextBlock Hint(string text)
        {
            return new TextBlock { Text = text, Margin = new Thickness(12), TextWrapping = TextWrapping.Wrap };
        }
    }
}
