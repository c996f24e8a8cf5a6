using System;
using System.Globalization;
using System.Windows.Controls;
using MdtpTimePicker = MaterialDesignThemes.Wpf.TimePicker;

namespace NorviZo.Client.Dialogs
{
    /// <summary>Date and 24-hour time pickers read and written as local times and "HH:mm" text.</summary>
    public static class DateTimePick
    {
        public static MdtpTimePicker TimeBox()
        {
            return new MdtpTimePicker { Is24Hours = true, Width = 100 };
        }

        /// <summary>Text that is not "HH:mm" leaves the picker as it is.</summary>
        public static void SetHmm(MdtpTimePicker picker, string hmm)
        {
            TimeSpan time;
            if (TimeSpan.TryParseExact((hmm ?? "").Trim(), @"hh\:mm", CultureInfo.InvariantCulture, out time))
                picker.SelectedTime = DateTime.Today.Add(time);
        }

        public static string GetHmm(MdtpTimePicker picker, string fallback)
        {
            return picker.SelectedTime.HasValue ? picker.SelectedTime.Value.ToString("HH:mm", CultureInfo.InvariantCulture) : fallback;
        }

        public static void SetDateTime(DatePicker date, MdtpTimePicker time, DateTime local)
        {
            date.SelectedDate = local.Date;
            time.SelectedTime = local;
        }

        /// <summary>False while either the date or the time is empty; seconds are dropped.</summary>
        public static bool TryGetDateTime(DatePicker date, MdtpTimePicker time, out DateTime local)
        {
            local = DateTime.MinValue;
            if (!date.SelectedDate.HasValue || !time.SelectedTime.HasValue) return false;
            var t = time.SelectedTime.Value;
            local = date.SelectedDate.Value.Date.Add(new TimeSpan(t.Hour, t.Minute, 0));
            return true;
        }
    }
}
