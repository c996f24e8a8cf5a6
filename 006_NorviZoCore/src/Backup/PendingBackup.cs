/*
 * Shapes and pure decisions for zips that were packed but not yet uploaded to every channel. A
 * PendingRecord, stored as JSON on a task, holds the source or database identity and one
 * PendingItem per zip, each with a success flag per channel. DecideFile and DecideDatabase compare
 * the record with a snapshot of the current run. They say whether to reuse the zips, which ones to
 * delete and repack, and, for databases, whether to restart the cycle. RemoveItems and Upsert edit
 * the item list, and ChannelsToSend lists only enabled channels not yet marked done.
 */
using System;
using System.Globalization;
using NorviZo.Core.Security;

namespace NorviZo.Core.Backup
{
    // 三个渠道互相独立。
    public sealed class PendingItem
    {
        /// <summary>
        /// Upsert keeps at most one item per Key. The file runner always uses "file".
        /// </summary>
        public string Key { get; set; }
        public string ZipPath { get; set; }
        public string Fingerprint { get; set; }
        public int ZipLevel { get; set; }
        public string PasswordSha256 { get; set; }
        /// <summary>
        /// These flags are set to true by PendingFiles.UploadItem after each channel succeeds.
        /// Nothing here resets them.
        /// </summary>
        public bool NetworkOk { get; set; }
        public bool FtpOk { get; set; }
        public bool CloudOk { get; set; }
    }

    public sealed class PendingRecord
    {
        public string SourceKind { get; set; }
        public string SourcePath { get; set; }
        /// <summary>
        /// InstanceId and DbNames are compared only by DecideDatabase. SourceKind and SourcePath
        /// are compared only by DecideFile.
        /// </summary>
        public long InstanceId { get; set; }
        public string[] DbNames { get; set; }
        /// <summary>
        /// A round-trip "o" string, as CycleUntil produces it. DecideDatabase parses it, and a
        /// value it cannot parse is ignored.
        /// </summary>
        public string CycleUntilUtc { get; set; }
        public PendingItem[] Items { get; set; }
    }

    public sealed class FileSnapshot
    {
        public string SourceKind { get; set; }
        public string SourcePath { get; set; }
        public string Fingerprint { get; set; }
        public int ZipLevel { get; set; }
        public string PasswordSha256 { get; set; }
    }

    public sealed class DatabaseSnapshot
    {
        public long InstanceId { get; set; }
        public string[] DbNames { get; set; }
        public int ZipLevel { get; set; }
        public string PasswordSha256 { get; set; }
    }

    /// <summary>
    /// When Reuse is true, Keep holds the zips to upload and Replace is empty. Otherwise Replace
    /// lists the items whose zips must be deleted before packing again.
    /// </summary>
    public sealed class PendingDecision
    {
        public bool Reuse { get; set; }
        public bool ResetCycle { get; set; }
        public string Reason { get; set; }
        public PendingItem[] Replace { get; set; }
        public PendingItem[] Keep { get; set; }
    }

    public static class PendingBackup
    {
        /// <summary>
        /// Empty text, text that cannot be parsed, and a record without Items all return null,
        /// which callers treat as nothing pending.
        /// </summary>
        public static PendingRecord Parse(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }
            try
            {
                var record = JsonUtil.FromJson<PendingRecord>(json);
                return record == null || record.Items == null ? null : record;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static string ToJson(PendingRecord record)
        {
            return record == null ? null : JsonUtil.ToJson(record);
        }

        /// <summary>
        /// Packing is allowed only when deleting the old zip succeeded.
        /// </summary>
        public static bool AllowPack(bool zipDeleted) { return zipDeleted; }

        // 下一轮计划的时间。
        public static string CycleUntil(string cycleKind, int cycleInterval, DateTime packUtc)
        {
            var next = NorviZo.Core.Schedule.ScheduleCalculator.NextAfter(cycleKind, cycleInterval, packUtc);
            return next == null ? null : next.Value.ToString("o");
        }

        // 哪些渠道还没成功。
        public static string[] ChannelsToSend(PendingItem item, bool doNetwork, bool doFtp, bool doCloud)
        {
            var list = new System.Collections.Generic.List<string>();
            if (doNetwork && (item == null || !item.NetworkOk)) { list.Add("network"); }
            if (doFtp && (item == null || !item.FtpOk)) { list.Add("ftp"); }
            if (doCloud && (item == null || !item.CloudOk)) { list.Add("cloud"); }
            return list.ToArray();
        }

        public static bool NeedsUpload(PendingItem item, bool doNetwork, bool doFtp, bool doCloud)
        {
            return ChannelsToSend(item, doNetwork, doFtp, doCloud).Length != 0;
        }

        /// <summary>
        /// Only the first item is considered. Source kind and path are compared case-insensitively,
        /// while fingerprint and password hash are compared ordinally. On a mismatch or a missing
        /// zip, every item is put in Replace. The reason names a missing zip only when all settings
        /// matched.
        /// </summary>
        public static PendingDecision DecideFile(PendingRecord pending, FileSnapshot now, Func<string, bool> zipExists)
        {
            var items = ItemsOf(pending);
            if (items.Length == 0)
            {
                return Repack("没有未传完的包", new PendingItem[0], false);
            }
            var item = items[0];
            var same = string.Equals(pending.SourceKind ?? "", now.SourceKind ?? "", System.StringComparison.OrdinalIgnoreCase)
                && string.Equals(pending.SourcePath ?? "", now.SourcePath ?? "", System.StringComparison.OrdinalIgnoreCase)
                && string.Equals(item.Fingerprint ?? "", now.Fingerprint ?? "", System.StringComparison.Ordinal)
                && item.ZipLevel == now.ZipLevel
                && string.Equals(item.PasswordSha256 ?? "", now.PasswordSha256 ?? "", System.StringComparison.Ordinal);
            if (!same || !ZipStillThere(item, zipExists))
            {
                return Repack(same ? "本地包不在" : "源或压缩设置已变", items, false);
            }
            return new PendingDecision { Reuse = true, ResetCycle = false, Reason = "沿用未传完的包", Replace = new PendingItem[0], Keep = new[] { item } };
        }

        /// <summary>
        /// The checks run in this order: a changed instance, database list or zip settings; then a
        /// reached cycle deadline, both of which repack everything and restart the cycle; then any
        /// missing zips. If some zips are missing, only those are put in Replace, the rest go in
        /// Keep, and the cycle is kept.
        /// </summary>
        public static PendingDecision DecideDatabase(PendingRecord pending, DatabaseSnapshot now, DateTime utcNow, Func<string, bool> zipExists)
        {
            var items = ItemsOf(pending);
            if (items.Length == 0)
            {
                return Repack("没有未传完的包", new PendingItem[0], true);
            }
            if (pending.InstanceId != now.InstanceId || !SameNames(pending.DbNames, now.DbNames) || !SameZipSettings(items, now))
            {
                return Repack("实例、库列表或压缩设置已变", items, true);
            }
            if (!string.IsNullOrEmpty(pending.CycleUntilUtc)
                && DateTime.TryParse(pending.CycleUntilUtc, System.Globalization.CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var until)
                && utcNow >= until)
            {
                return Repack("到了下一轮计划时间", items, true);
            }

            var replace = new System.Collections.Generic.List<PendingItem>();
            var keep = new System.Collections.Generic.List<PendingItem>();
            for (var i = 0; i < items.Length; i++)
            {
                if (ZipStillThere(items[i], zipExists)) { keep.Add(items[i]); } else { replace.Add(items[i]); }
            }
            if (replace.Count == 0)
            {
                return new PendingDecision { Reuse = true, ResetCycle = false, Reason = "沿用未传完的包", Replace = new PendingItem[0], Keep = keep.ToArray() };
            }
            return new PendingDecision { Reuse = false, ResetCycle = false, Reason = "缺少本地包", Replace = replace.ToArray(), Keep = keep.ToArray() };
        }

        /// <summary>
        /// Items are matched to remove by ZipPath, case-insensitively. The same record is changed
        /// and returned. A null record gives a new empty record with no source identity.
        /// </summary>
        public static PendingRecord RemoveItems(PendingRecord record, PendingItem[] remove)
        {
            if (record == null) { return new PendingRecord { Items = new PendingItem[0] }; }
            var left = new System.Collections.Generic.List<PendingItem>();
            var items = record.Items ?? new PendingItem[0];
            for (var i = 0; i < items.Length; i++)
            {
                if (!Listed(remove, items[i])) { left.Add(items[i]); }
            }
            record.Items = left.ToArray();
            return record;
        }

        // 同一个 Key 只登记一条。
        public static void Upsert(PendingRecord record, PendingItem item)
        {
            var list = new System.Collections.Generic.List<PendingItem>();
            var items = record.Items ?? new PendingItem[0];
            for (var i = 0; i < items.Length; i++)
            {
                if (!string.Equals(items[i].Key ?? "", item.Key ?? "", System.StringComparison.Ordinal)) { list.Add(items[i]); }
            }
            list.Add(item);
            record.Items = list.ToArray();
        }

        /// <summary>
        /// Keep is always empty here. A repack rebuilds everything that is not reused.
        /// </summary>
        private static PendingDecision Repack(string reason, PendingItem[] replace, bool resetCycle)
        {
            return new PendingDecision { Reuse = false, ResetCycle = resetCycle, Reason = reason, Replace = replace ?? new PendingItem[0], Keep = new PendingItem[0] };
        }

        private static PendingItem[] ItemsOf(PendingRecord pending)
        {
            return pending == null || pending.Items == null ? new PendingItem[0] : pending.Items;
        }

        private static bool ZipStillThere(PendingItem item, Func<string, bool> zipExists)
        {
            return item != null && !string.IsNullOrEmpty(item.ZipPath) && zipExists != null && zipExists(item.ZipPath);
        }

        private static bool SameZipSettings(PendingItem[] items, DatabaseSnapshot now)
        {
            for (var i = 0; i < items.Length; i++)
            {
                if (items[i].ZipLevel != now.ZipLevel || !string.Equals(items[i].PasswordSha256 ?? "", now.PasswordSha256 ?? "", System.StringComparison.Ordinal))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The comparison ignores order, and a null list equals an empty one. Example: ["b","a"]
        /// matches ["a","b"], but ["a","a"] does not match ["a"].
        /// </summary>
        private static bool SameNames(string[] left, string[] right)
        {
            var a = SortCopy(left);
            var b = SortCopy(right);
            if (a.Length != b.Length) { return false; }
            for (var i = 0; i < a.Length; i++)
            {
                if (!string.Equals(a[i], b[i], System.StringComparison.Ordinal)) { return false; }
            }
            return true;
        }

        private static string[] SortCopy(string[] names)
        {
            // The array is sorted as a clone, so the caller's array keeps its order.
            var copy = names == null ? new string[0] : (string[])names.Clone();
            System.Array.Sort(copy, System.StringComparer.Ordinal);
            return copy;
        }

        private static bool Listed(PendingItem[] remove, PendingItem item)
        {
            if (remove == null || item == null) { return false; }
            for (var i = 0; i < remove.Length; i++)
            {
                if (string.Equals(remove[i].ZipPath ?? "", item.ZipPath ?? "", System.StringComparison.OrdinalIgnoreCase)) { return true; }
            }
            return false;
        }
    }
}
