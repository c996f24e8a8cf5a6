/*
 * Collects the settings of an MSSQL database backup task in a WPF window, either blank or
 * prefilled from an existing MssqlTaskDto, and returns it through the Task property once OK passes
 * validation. ReloadDbs rebuilds the database list for the chosen instance: it asks MssqlConnect
 * for the instance's user databases and shows each one as a check box. During Fill, the _loading
 * flag stops the instance-change handler from reloading, so the list is loaded once afterwards and
 * then checked against the stored names. Cloud upload can be on only while the ready-provider list
 * has at least one entry, both when filling and when saving.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using NorviZo.Contracts.Dto;
using NorviZo.Contracts.Cloud;
using NorviZo.Core.Store;
using NorviZo.Mssql;
using MdtpTimePicker = MaterialDesignThemes.Wpf.TimePicker;

namespace NorviZo.Client.Dialogs
{
    /// <summary>
    /// 添加/修改「MSSQL 库备份」任务。
    /// </summary>
    public partial class MssqlTaskDialog : Window
    {
        private readonly long _editId;   // 0 = 新增
        /// <summary>
        /// Kept so that Fill can find the task's instance by Id.
        /// </summary>
        private readonly IList<MssqlInstanceDto> _instances;
        private readonly IList<string> _ready;   // 已配置并注册好的云厂商
        /// <summary>
        /// True only inside Fill, while the controls are being set from the stored task.
        /// </summary>
        private bool _loading;

        public MssqlTaskDto Task { get; private set; }

        public MssqlTaskDialog(IList<MssqlInstanceDto> instances)
            : this(instances, null, null) { }

        public MssqlTaskDialog(IList<MssqlInstanceDto> instances, MssqlTaskDto existing)
            : this(instances, existing, null) { }

        public MssqlTaskDialog(IList<MssqlInstanceDto> instances, MssqlTaskDto existing, IList<string> readyProviders)
        {
            _instances = instances;
            // A null list becomes an empty one, which keeps cloud upload off in both Fill and
            // BtnOk_OnClick.
            _ready = readyProviders ?? new List<string>();
            _editId = existing == null ? 0L : existing.Id;

            InitializeComponent();
            Title = existing == null ? "添加 MSSQL 库任务" : "修改 MSSQL 库任务";
            CloudPickerUi.Bind(ChkCloud, CmbCloud, _ready);

            CmbInstance.ItemsSource = instances;
            if (existing != null)
            {
                Fill(existing);
            }
            else
            {
                // New tasks default to the first instance and a next run two minutes ahead.
                // ReloadDbs clears the list before adding, so calling it here after the
                // selection-change handler may already have run does not duplicate entries.
                if (instances != null && instances.Count > 0) CmbInstance.SelectedIndex = 0;
                DateTimePick.SetDateTime(DtNext, TmNext, DateTime.Now.AddMinutes(2));  // 默认 2 分钟后
                ReloadDbs();
            }
        }

        #region 数据 读写

        private void Fill(MssqlTaskDto existing)
        {
            _loading = true;
            try
            {
                TxtName.Text = existing.Name;
                TxtRetry.Text = existing.RetryMinutes.ToString(CultureInfo.InvariantCulture);
                TxtInterval.Text = existing.CycleInterval.ToString(CultureInfo.InvariantCulture);
                ChkEnabled.IsChecked = existing.Enabled;
                ChkNetwork.IsChecked = existing.DoNetwork;
                ChkFtp.IsChecked = existing.DoFtp;
                // A stored cloud flag is dropped when no provider is ready.
                ChkCloud.IsChecked = existing.DoCloud && _ready.Count > 0;
                ChkDelete.IsChecked = existing.DoDeleteNow;
                ChkEmail.IsChecked = existing.DoEmail;
                SelectTag(CmbCycle, existing.CycleKind, "day");
                SelectTag(CmbScope, existing.DbScope, "user");
                // With no stored provider, the first ready one is preferred, then the "qiniu" tag;
                // a tag that matches no item leaves the combo box as it is.
                SelectTag(CmbCloud, existing.CloudProvider, _ready.Count > 0 ? _ready[0] : "qiniu");
                if (existing.NextRunUtc.HasValue)
                {
                    DateTimePick.SetDateTime(DtNext, TmNext, existing.NextRunUtc.Value.ToLocalTime());
                }

                if (_instances != null)
                {
                    for (int i = 0; i < _instances.Count; i++)
                    {
                        // If no instance matches the stored InstanceId, the combo box keeps its
                        // current selection, and ReloadDbs lists databases for that selection.
                        if (_instances[i].Id == existing.InstanceId) { CmbInstance.SelectedIndex = i; break; }
                    }
                }
            }
            finally
            {
                _loading = false;
            }
            // Reloading after _loading is cleared and before ApplySelected matters, because the
            // check boxes must exist before stored names can be ticked.
            ReloadDbs();
            ApplySelected(existing.SelectedDbs);
        }

        private void CmbInstance_OnChanged(object sender, SelectionChangedEventArgs e)
        {
            // The null check covers the handler running before LstDbs exists; _loading skips the
            // reload while Fill is setting the instance.
            if (_loading || LstDbs == null) return;
            ReloadDbs();
        }

        private void CmbScope_OnChanged(object sender, SelectionChangedEventArgs e)
        {
            if (LstDbs == null) return;
            // The list is enabled only for the "selected" scope; its ticks stay as they are and
            // are still saved by CollectSelected.
            LstDbs.IsEnabled = TagOf(CmbScope, "user") == "selected";
        }

        private void ReloadDbs()
        {
            LstDbs.Items.Clear();
            MssqlInstanceDto inst = CmbInstance.SelectedItem as MssqlInstanceDto;
            if (inst == null) return;
            try
            {
                // Any exception while listing is shown as a text row in the list instead of being
                // thrown. That row is not a CheckBox, so ApplySelected and CollectSelected skip
                // it.
                IList<string> dbs = MssqlConnect.ListUserDatabases(inst);
                for (int i = 0; i < dbs.Count; i++)
                {
                    LstDbs.Items.Add(new CheckBox { Content = dbs[i], IsChecked = false, Margin = new Thickness(0, 2, 0, 2) });
                }
            }
            catch (Exception ex)
            {
                LstDbs.Items.Add(new TextBlock { Text = "列库失败：" + ex.Message, TextWrapping = TextWrapping.Wrap });
            }

            // Applied again because the list was rebuilt, keeping it enabled only for the
            // "selected" scope.
            LstDbs.IsEnabled = TagOf(CmbScope, "user") == "selected";
        }

        private void ApplySelected(string selected)
        {
            if (string.IsNullOrEmpty(selected)) return;
            // Names may be separated by commas or semicolons and are compared trimmed and
            // case-insensitively. For example, "Sales; hr" ticks Sales and HR, and names not in
            // the list are ignored.
            string[] names = selected.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < LstDbs.Items.Count; i++)
            {
                CheckBox box = LstDbs.Items[i] as CheckBox;
                if (box == null) continue;
                string content = Convert.ToString(box.Content);
                for (int j = 0; j < names.Length; j++)
                {
                    if (string.Equals(content, names[j].Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        box.IsChecked = true;
                        break;
                    }
                }
            }
        }

        private void BtnOk_OnClick(object sender, RoutedEventArgs e)
        {
            MssqlInstanceDto inst = CmbInstance.SelectedItem as MssqlInstanceDto;

            DateTime nextLocal;
            if (!DateTimePick.TryGetDateTime(DtNext, TmNext, out nextLocal))
            {
                MessageBox.Show(this, "请选择下次执行的日期和时间。", "校验");
                return;
            }
            int retry, interval;
            // Only whether the two fields parse is checked here; MssqlTaskStore.Validate applies
            // the other rules.
            if (!int.TryParse(TxtRetry.Text, out retry) || !int.TryParse(TxtInterval.Text, out interval))
            {
                MessageBox.Show(this, "重计时/间隔必须是数字。", "校验");
                return;
            }

            MssqlTaskDto t = new MssqlTaskDto();
            t.Id = _editId;
            t.Name = (TxtName.Text ?? "").Trim();
            t.InstanceId = inst == null ? 0L : inst.Id;
            t.Enabled = ChkEnabled.IsChecked == true;
            t.DbScope = TagOf(CmbScope, "user");
            t.SelectedDbs = CollectSelected();
            t.RetryMinutes = retry;
            t.CycleKind = TagOf(CmbCycle, "day");
            t.CycleInterval = interval;
            // The local pick is stored as UTC, matching the ToLocalTime conversion in Fill.
            t.NextRunUtc = DateTime.SpecifyKind(nextLocal, DateTimeKind.Local).ToUniversalTime();
            t.DoNetwork = ChkNetwork.IsChecked == true;
            t.DoFtp = ChkFtp.IsChecked == true;
            bool wantCloud = ChkCloud.IsChecked == true;
            // Cloud is saved as on only when the box is ticked and a provider is ready.
            // CloudChoice.Resolve gets the ready list, that wish and the combo tag, which falls
            // back to the first ready provider or "qiniu".
            t.DoCloud = _ready.Count > 0 && wantCloud;
            t.CloudProvider = CloudChoice.Resolve(_ready, wantCloud, TagOf(CmbCloud, _ready.Count > 0 ? _ready[0] : "qiniu"));
            t.DoDeleteNow = ChkDelete.IsChecked == true;
            t.DoEmail = ChkEmail.IsChecked == true;

            // A non-null result is an error message; the dialog then stays open with the user's
            // input.
            string err = MssqlTaskStore.Validate(t);
            if (err != null) { MessageBox.Show(this, err, "校验"); return; }

            // Task is set before DialogResult, since a true DialogResult closes the window.
            Task = t;
            DialogResult = true;
        }

        private string CollectSelected()
        {
            List<string> names = new List<string>();
            for (int i = 0; i < LstDbs.Items.Count; i++)
            {
                CheckBox box = LstDbs.Items[i] as CheckBox;
                if (box != null && box.IsChecked == true) names.Add(Convert.ToString(box.Content));
            }
            // Names are joined by commas, a form that ApplySelected reads back; with nothing
            // ticked, the result is an empty string.
            return string.Join(",", names.ToArray());
        }

        #endregion

        #region 辅助

        /// <summary>
        /// Returns the selected item's tag as text, or the fallback when nothing is selected or the
        /// item carries no tag.
        /// </summary>
        private static string TagOf(ComboBox box, string fallback)
        {
            ComboBoxItem it = box.SelectedItem as ComboBoxItem;
            if (it == null || it.Tag == null) return fallback;
            return it.Tag.ToString();
        }

        private static void SelectTag(ComboBox box, string tag, string fallback)
        {
            // Matching is case-insensitive. An empty tag uses the fallback, and if no item
            // matches, the current selection is kept.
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
        }

        #endregion
    }
}
