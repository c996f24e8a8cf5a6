/*
 * Runs at most one purge per day, at or after the saved purge time. Each ticked channel's deletion
 * goes through Step, which adds its count or error to a log text and reports success. All results
 * are folded into ok. Old log rows are then deleted, the day is marked in settings, and a single
 * purge log row records ok or error together with the text.
 */
using System;
using System.Text;
using NorviZo.Contracts.Cloud;
using NorviZo.Contracts.Dto;
using NorviZo.Core.Cloud;
using NorviZo.Core.Data;
using NorviZo.Core.Store;
using NorviZo.Core.Transfer;

namespace NorviZo.Core.Backup
{
    /// <summary>
    /// The daily purge: once a day at the purge time, deletes the expired zips of each ticked
    /// channel and the old log rows, then marks the day.
    /// </summary>
    public static class PurgeRunner
    {
        public static bool ExecuteDue(SqliteDb db)
        {
            return ExecuteDue(db, DateTime.Now);
        }

        /// <summary>
        /// Runs when nowLocal has reached today's purge time and the last purge came before it;
        /// one channel's failure does not stop the others.
        /// </summary>
        public static bool ExecuteDue(SqliteDb db, DateTime nowLocal)
        {
            var s = SettingsStore.Get(db);
            TimeSpan at;
            if (!TimeSpan.TryParseExact(s.PurgeTime ?? "", @"hh\:mm", System.Globalization.CultureInfo.InvariantCulture, out at))
                at = new TimeSpan(0, 30, 0);
            var dueLocal = nowLocal.Date.Add(at);
            // With PurgeTime "02:00", a call at 01:59 returns false and a call at 02:05 goes on.
            if (nowLocal < dueLocal) return false;
            // When today's purge ran at 02:01 local time, 02:01 >= 02:00 and a later call returns
            // false until the next day's 02:00.
            if (s.LastPurgeUtc.HasValue && s.LastPurgeUtc.Value.ToLocalTime() >= dueLocal) return false;

            // The retention cutoffs and the purge mark are all taken in UTC.
            var nowUtc = nowLocal.ToUniversalTime();
            var log = new StringBuilder();
            // &= always evaluates its right side, so every ticked channel runs even after an
            // earlier one has failed.
            var ok = true;
            if (s.PurgeLocal)
                ok &= Step(log, "本地", () => LocalPurge.DeleteOldZips(AppPaths.DisplayBakPath(s.BakPath), s.LocalRetainDays, nowUtc));
            if (s.PurgeNetwork)
            {
                var unc = SettingsStore.GetXfer<UncSettingsDto>(db, "unc");
                // A ticked channel with no path or host is skipped without log text and counts as
                // ok.
                if (!string.IsNullOrEmpty(unc.Path))
                    ok &= Step(log, "网络", () => UncShare.DeleteOldZips(unc, s.NetworkRetainDays, nowUtc));
            }
            if (s.PurgeFtp)
            {
                var ftp = SettingsStore.GetXfer<FtpSettingsDto>(db, "ftp");
                if (!string.IsNullOrEmpty(ftp.Host))
                    ok &= Step(log, "FTP", () => FtpUtil.DeleteOldZips(ftp, s.FtpRetainDays, nowUtc));
            }
            if (s.PurgeQiniu) ok &= CloudStep(db, log, "qiniu", "七牛", s.SoftwareId, s.QiniuRetainDays, nowUtc);
            if (s.PurgeBaidu) ok &= CloudStep(db, log, "baidu", "百度网盘", s.SoftwareId, s.BaiduRetainDays, nowUtc);

            // Old log rows are deleted whatever the channels returned.
            var logs = LogStore.DeleteOlderThan(db, nowUtc.AddDays(-s.LogRetainDays));
            log.Append(" 删除旧日志 ").Append(logs).Append(" 条。");
            // The day is marked even when a channel failed, so that channel is next tried at the
            // next day's purge time.
            SettingsStore.MarkPurged(db, nowUtc);
            LogStore.Add(db, "purge", "auto", ok ? "ok" : "error", "自动删除", log.ToString().Trim());
            return true;
        }

        private static bool CloudStep(SqliteDb db, StringBuilder log, string provider, string label, string softwareId, int days, DateTime nowUtc)
        {
            var runtime = CloudRuntime.Handler;
            // A missing cloud handler or a provider that is not ready counts as success and adds
            // nothing to the log.
            if (runtime == null || !runtime.IsReady(db, provider)) return true;
            // Each deleted key passed to the callback is ignored.
            return Step(log, label, () => runtime.DeleteExpired(db, provider, CloudObjectKeys.ProductPrefix(softwareId), nowUtc.AddDays(-days), key => { }));
        }

        private static bool Step(StringBuilder log, string label, Func<int> purge)
        {
            try
            {
                // A channel whose delete throws returns false, and the root message goes into the
                // log text.
                log.Append(" ").Append(label).Append("删除过期包 ").Append(purge()).Append(" 个。");
                return true;
            }
            catch (Exception ex)
            {
                log.Append(" ").Append(label).Append("删除失败：").Append(ExceptionText.RootMessage(ex)).Append("。");
                return false;
            }
        }
    }
}
