using System;
using System.Globalization;

namespace NorviZo.Core.Schedule
{
    /// <summary>
    /// Local "HH:mm" windows of media tasks, from the task start to the medium's offline time. A
    /// window whose end is not after its start crosses midnight, e.g. 22:00–06:00.
    /// </summary>
    public static class WindowClock
    {
        public static string Validate(string start, string end)
        {
            TimeSpan s, e;
            if (!TryParse(start, out s) || !TryParse(end, out e)) return "任务开始与介质离线时间请填写 HH:mm。";
            if (s == e) return "任务开始与介质离线时间不能相同。";
            return null;
        }

        public static bool IsInWindow(DateTime local, string start, string end)
        {
            TimeSpan s, e;
            if (!TryParse(start, out s) || !TryParse(end, out e)) return false;
            var t = local.TimeOfDay;
            return s < e ? t >= s && t < e : t >= s || t < e;
        }

        /// <summary>The first window start after nowLocal.</summary>
        public static DateTime NextWindowStartLocal(DateTime nowLocal, string start, string end)
        {
            TimeSpan s;
            if (!TryParse(start, out s)) return nowLocal;
            var at = nowLocal.Date.Add(s);
            return at > nowLocal ? at : at.AddDays(1);
        }

        /// <summary>The end of the window that started last at or before nowLocal.</summary>
        public static DateTime WindowEndLocal(DateTime nowLocal, string start, string end)
        {
            TimeSpan s, e;
            if (!TryParse(start, out s) || !TryParse(end, out e)) return nowLocal;
            var began = nowLocal.Date.Add(s);
            if (began > nowLocal) began = began.AddDays(-1);
            var ends = began.Date.Add(e);
            return e > s ? ends : ends.AddDays(1);
        }

        private static bool TryParse(string text, out TimeSpan time)
        {
            return TimeSpan.TryParseExact((text ?? "").Trim(), @"hh\:mm", CultureInfo.InvariantCulture, out time);
        }
    }
}
