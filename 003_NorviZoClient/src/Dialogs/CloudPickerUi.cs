using System.Collections.Generic;
using System.Windows.Controls;
using NorviZo.Contracts.Cloud;

namespace NorviZo.Client.Dialogs
{
    /// <summary>Fills a task dialog's cloud box with the ready providers.</summary>
    public static class CloudPickerUi
    {
        /// <summary>
        /// Items carry the provider key as Tag and CloudChoice.Label as text; with no provider
        /// ready the cloud box cannot be ticked.
        /// </summary>
        public static void Bind(CheckBox check, ComboBox box, IList<string> ready)
        {
            box.Items.Clear();
            foreach (var key in ready)
                box.Items.Add(new ComboBoxItem { Content = CloudChoice.Label(key), Tag = key });
            if (box.Items.Count > 0) box.SelectedIndex = 0;
            var any = ready.Count > 0;
            if (!any) check.IsChecked = false;
            check.IsEnabled = any;
            box.IsEnabled = any;
        }
    }
}
