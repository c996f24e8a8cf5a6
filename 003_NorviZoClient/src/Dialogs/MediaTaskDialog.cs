/*
 * Collects the settings of an offline-media backup task in a WPF window, either blank for a new
 * task or prefilled from an existing MediaTaskDto, and hands the result back through the Task
 * property. The constructor loads the media list and then either calls Fill or sets default
 * values. BtnOk_OnClick reads every control back, checks the numbers and the next-run time, and
 * runs MediaTaskStore.Validate against the backup path. When the next run falls outside the task
 * window, it asks for confirmation before saving. TagOf and SelectTag map combo boxes to and from
 * the string tags stored on their items.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using NorviZo.Contracts.Dto;
using NorviZo.Core.Schedule;
using NorviZo.Core.Store;
using MdtpTimePicker = MaterialDesignThemes.Wpf.TimePicker;

namespace NorviZo.Client.Dialogs
{
    /// <summary>
    /// 添加/修改「离线介质备份」任务。source→zip包→本地目录→拷贝到介质。
    /// </summary>
    public partial class MediaTaskDialog : Window
    {
        /// <summary>
        /// Backup path that is passed to MediaTaskStore.Validate when OK is pressed; the dialog
        /// itself does nothing else with it.
        /// </summary>
        private readonly string _bakPath;
        private readonly long _editId;   // 0 = 新增

        /// <summary>
        /// Null until BtnOk_OnClick succeeds, so callers should read it only after the dialog has
        /// returned true.
        /// </summary>
        public MediaTaskDto Task { get; private set; }

        public MediaTaskDialog(string bakPath, IList<MediaRecordDto> media)
            : this(bakPath, media, null) { }

        public MediaTaskDialog(string bakPath, IList<MediaRecordDto> media, MediaTaskDto existing)
        {
            _bakPath = bakPath;
            // Copied into the saved DTO's Id, so an edited task keeps its identity.
            _editId = existing == null ? 0L : existing.Id;

            InitializeComponent();
            Title = existing == null ? "添加离线介质任务" : "修改离线介质任务";
            TxtSource.Text = (existing != null && !string.IsNullOrWhiteSpace(existing.SourcePath)) ? existing.SourcePath : "";

            CmbMedia.ItemsSource = media;
            if (existing != null)
            {
                Fill(existing, media);
            }
            else
            {
                // New tasks default to the first medium, a next run two minutes from now and a
                // 22:00–23:00 window. With a null or empty media list no medium is selected, and
                // MediaId is saved as 0.
                if (media != null && media.Count > 0) CmbMedia.SelectedIndex = 0;
                DateTimePick.SetDateTime(DtNext, TmNext, DateTime.Now.AddMinutes(2));
                DateTimePick.SetHmm(TmWinStart, "22:00");
                DateTimePick.SetHmm(TmWinEnd, "23:00");
            }
        }

        #region 数据 读写

        private void Fill(MediaTaskDto existing, IList<MediaRecordDto> media)
        {
            TxtName.Text = existing.Name;
            if (!string.IsNullOrWhiteSpace(existing.SourcePath)) TxtSource.Text = existing.SourcePath;
            // An empty stored folder is shown as the default folder name, so saving without
            // editing writes that name rather than an empty string.
            TxtFolder.Text = string.IsNullOrEmpty(existing.TargetFolder) ? "用心云循备" : existing.TargetFolder;
            DateTimePick.SetHmm(TmWinStart, existing.WindowStart);
            DateTimePick.SetHmm(TmWinEnd, existing.WindowEnd);
            TxtWait.Text = existing.WaitMinutes.ToString(CultureInfo.InvariantCulture);
            TxtM.Text = existing.RetainVersions.ToString(CultureInfo.InvariantCulture);
            TxtD.Text = existing.RetainDays.ToString(CultureInfo.InvariantCulture);
            TxtInterval.Text = existing.CycleInterval.ToString(CultureInfo.InvariantCulture);
            ChkIsolate.IsChecked = existing.IsolateAfter;
            ChkHash.IsChecked = existing.UseSha256;
            ChkEnabled.IsChecked = existing.Enabled;
            SelectTag(CmbConflict, existing.ConflictMode, "overwrite");
            SelectTag(CmbCycle, existing.CycleKind, "day");
            // IsolateLevel is an int on the DTO but is matched as text against the item tags,
            // falling back to the "2" item.
            SelectTag(CmbLevel, existing.IsolateLevel.ToString(CultureInfo.InvariantCulture), "2");
            if (existing.NextRunUtc.HasValue)
            {
                // The stored time is UTC; it is shown here in local time and converted back in
                // BtnOk_OnClick.
                DateTimePick.SetDateTime(DtNext, TmNext, existing.NextRunUtc.Value.ToLocalTime());
            }
            if (media != null)
            {
                // Selects the medium whose Id matches the task; if none matches, the first medium
                // is selected instead.
                for (int i = 0; i < media.Count; i++)
                {
                    if (media[i].Id == existing.MediaId) { CmbMedia.SelectedIndex = i; return; }
                }
                if (media.Count > 0) CmbMedia.SelectedIndex = 0;
            }
        }

        private void BtnOk_OnClick(object sender, RoutedEventArgs e)
        {
            MediaRecordDto m = CmbMedia.SelectedItem as MediaRecordDto;

            DateTime nextLocal;
            if (!DateTimePick.TryGetDateTime(DtNext, TmNext, out nextLocal))
            {
                MessageBox.Show(this, "请选择下次执行的日期和时间。", "校验"); return;
            }
            // Only whether these fields parse as numbers is checked here; any non-numeric field
            // stops the save before a DTO is built.
            int wait, m2, d2, interval;
            if (!int.TryParse(TxtWait.Text, out wait) || !int.TryParse(TxtM.Text, out m2)
                || !int.TryParse(TxtD.Text, out d2) || !int.TryParse(TxtInterval.Text, out interval))
            {
                MessageBox.Show(this, "等待/版本/天数/间隔必须是数字。", "校验"); return;
            }

            MediaTaskDto t = new MediaTaskDto();
            t.Id = _editId;
            t.Name = (TxtName.Text ?? "").Trim();
            t.MediaId = m == null ? 0L : m.Id;
            t.Enabled = ChkEnabled.IsChecked == true;
            t.SourcePath = (TxtSource.Text ?? "").Trim();
            t.TargetFolder = (TxtFolder.Text ?? "").Trim();
            t.WindowStart = DateTimePick.GetHmm(TmWinStart, "22:00");
            t.WindowEnd = DateTimePick.GetHmm(TmWinEnd, "23:00");
            t.WaitMinutes = wait;
            t.RetainVersions = m2;
            t.RetainDays = d2;
            t.ConflictMode = TagOf(CmbConflict, "overwrite");
            t.IsolateAfter = ChkIsolate.IsChecked == true;
            t.IsolateLevel = int.Parse(TagOf(CmbLevel, "2"));
            t.UseSha256 = ChkHash.IsChecked == true;
            t.CycleKind = TagOf(CmbCycle, "day");
            t.CycleInterval = interval;
            // The picked time is treated as local and stored as UTC; for example, 22:30 on a
            // machine at UTC+8 is saved as 14:30 UTC.
            t.NextRunUtc = DateTime.SpecifyKind(nextLocal, DateTimeKind.Local).ToUniversalTime();

            // Validate returns null when the task is acceptable and otherwise returns a message,
            // which is shown while the dialog stays open.
            string err = MediaTaskStore.Validate(t, _bakPath);
            if (err != null) { MessageBox.Show(this, err, "校验"); return; }

            // A next run outside the window is only a warning: Yes still saves, and any other
            // answer keeps the dialog open.
            if (!WindowClock.IsInWindow(nextLocal, t.WindowStart, t.WindowEnd))
            {
                string warn = "下次执行 " + nextLocal.ToString("HH:mm") + " 不在任务开始 " + t.WindowStart
                              + " 与介质离线 " + t.WindowEnd + " 之间。到任务开始时间后才会检查：介质已在线则执行，未在线则先挂载再执行。确定保存？";
                MessageBoxResult r = MessageBox.Show(this, warn, "任务时间", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (r != MessageBoxResult.Yes) return;
            }

            // Task is assigned before DialogResult because setting DialogResult to true closes the
            // window and returns control to the caller.
            Task = t;
            DialogResult = true;
        }

        private void BtnBrowse_OnClick(object sender, RoutedEventArgs e)
        {
            using (System.Windows.Forms.FolderBrowserDialog dlg = new System.Windows.Forms.FolderBrowserDialog())
            {
                dlg.Description = "选择要打包的文件夹。里面的全部文件会打成一个 zip，先写入本地备份目录，再拷到离线盘。";
                // The current text is used as the start folder only if it names an existing
                // directory; Cancel leaves the text unchanged.
                if (!string.IsNullOrWhiteSpace(TxtSource.Text) && Directory.Exists(TxtSource.Text))
                    dlg.SelectedPath = TxtSource.Text.Trim();

                if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    TxtSource.Text = dlg.SelectedPath;
            }
        }

        #endregion

        #region 辅助

        /// <summary>
        /// Returns the selected item's tag as text, or the fallback when nothing is selected or the
        /// item has no tag.
        /// </summary>
        private static string TagOf(ComboBox box, string fallback)
        {
            ComboBoxItem it = box.SelectedItem as ComboBoxItem;
            if (it == null || it.Tag == null) return fallback;
            return it.Tag.ToString();
        }

        private static void SelectTag(ComboBox box, string tag, string fallback)
        {
            // Matching is case-insensitive. An empty tag uses the fallback, and when no item
            // matches, the first item is selected.
            string key = string.IsNullOrEmpty(tag) ? fallback : tag;
            for (int i = 0; i < box.Items.Count; i++)
            {
                ComboBoxItem it = box.Items[i] as ComboBoxItem;
                if (it != null && it.Tag != null && string.Equals(it.Tag.ToString(), key, StringComparison.OrdinalIgnoreCase))
                {
                    box.SelectedIndex = i;
                    return;
                }
            }
            box.SelectedIndex = 0;
        }

        #endregion
    }
}
