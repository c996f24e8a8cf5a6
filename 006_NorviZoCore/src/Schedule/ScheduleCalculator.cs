using System;

namespace NorviZo.Core.Schedule
{
    /// <summary>
    /// Cycle rules shared by every task kind: minute, hour, day, week, month and once. "once" has
    /// no next time, which the stores read as "disable after success".
    /// </summary>
    public static class ScheduleCalculator
    {
        public static DateTime? NextAfter(string kind, int interval, DateTime utc)
        {
            var n = interval < 1 ? 1 : interval;
            switch (kind)
            {
                case "minute": return utc.AddMinutes(n);
                case "hour": return utc.AddHours(n);
                case "day": return utc.AddDays(n);
                case "week": return utc.AddDays(7 * n);
                case "month": return utc.AddMonths(n);
                default: return null;
            }
        }

        /// <summary>Returns the first error message, or null when the schedule is valid.</summary>
        public static string Validate(string kind, int interval, DateTime? nextRunUtc)
        {
            if (kind != "once" && NextAfter(kind, 1, DateTime.UtcNow) == null) return "请选择执行周期。";
            if (interval < 1) return "周期间隔最小为 1。";
            if (!nextRunUtc.HasValue) return "请设置下次执行时间。";
            return null;
        }
    }
}
