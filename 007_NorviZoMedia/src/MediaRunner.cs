/*
 * Runs backup copies onto registered offline disks, either from the periodic sweep (ExecuteDue) or
 * on demand (ExecuteNow). Each sweep first applies pending drive-letter commands, then takes held
 * media offline once their windows close, then lets every enabled task decide whether to mount its
 * disk and copy. RunCopy does the real work: it packs the source folder, copies the package to the
 * disk, writes a version manifest, purges old versions and may isolate the disk. The static Gate
 * lock guards Busy, so at most one copy runs per disk across both entry points. The AutoHeld flag
 * in the store marks a disk kept online on purpose, and SyncOfflineDeadline later takes such a
 * disk offline and clears the flag.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using NorviZo.Contracts.Dto;
using NorviZo.Core;
using NorviZo.Core.Data;
using NorviZo.Core.Schedule;
using NorviZo.Core.Security;
using NorviZo.Core.Store;
using NorviZo.Media.Disks;
using NorviZo.Media.Sync;

namespace NorviZo.Media {
    public static class MediaRunner {
        private static readonly object Gate = new object();
        /// <summary>
        /// Holds "serial|signature" keys, compared case-insensitively; a key is present only while
        /// RunCopy is working on that disk.
        /// </summary>
        private static readonly HashSet<string> Busy = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Media record ids whose mount failure has already been logged, so a disk that keeps
        /// failing during a wait logs one error, not one per sweep.
        /// </summary>
        private static readonly HashSet<long> MountFailLogged = new HashSet<long>();

        /// <summary>
        /// The count includes every task Process handled (skips, reschedules and failures as well
        /// as copies), not only tasks that copied. Letter commands run first; SyncOfflineDeadline
        /// then skips any record whose LetterCmd is still set.
        /// </summary>
        public static int ExecuteDue(SqliteDb db) {
            ApplyLetterCommands(db);
            SyncOfflineDeadline(db);
            IList<MediaTaskDto> tasks = MediaTaskStore.ListEnabled(db);
            int ran = 0;
            for (int i = 0; i < tasks.Count; i++) {
                if (Process(db, tasks[i])) ran++;
            }
            return ran;
        }

        /// <summary>
        /// Ignores the due time and the window, and runs in "manual" mode. The reply is built from
        /// the newest "media" log entry for the task name, because RunCopy reports its outcome only
        /// through the log.
        /// </summary>
        public static string ExecuteNow(SqliteDb db, long taskId) {
            MediaTaskDto task = MediaTaskStore.GetById(db, taskId);
            if (task == null) return "任务不存在。";
            DateTime now = DateTime.UtcNow;
            MediaRecordDto record = MediaStore.GetById(db, task.MediaId);
            if (record == null) return "登记介质已不存在。";
            LiveDiskDto live = ResolveLive(record);
            if (live == null) return "盘未接入，无法立即执行。";
            // A false result from RunCopy means another copy already holds this disk's key;
            // nothing was logged for this call.
            if (!RunCopy(db, task, record, live, now, "manual")) return "该介质正在复制，请稍后再试。";
            LogEntryDto last = LogStore.LatestForTask(db, "media", task.Name);
            if (last == null) return "已提交，但没有写到日志。请到「日志 → 离线介质」查看。";
            // An entry with Result "ok" gives the success heading; any other result gives the
            // failure heading.
            string head = last.Result == "ok" ? "执行成功。" : "执行失败。";
            return head + " " + last.Message
                + "\n\n也可在「日志 → 离线介质」查看。隔离只是摘盘符/离线，不会格式化。若 Windows 提示格式化，点取消。";
        }

        // Earliest time to check on the next window day: the planned time of day if that is still
        // inside the window, otherwise that day's window start.
        private static DateTime NextOpenLocal(DateTime nowLocal, MediaTaskDto task) {
            DateTime ws = WindowClock.NextWindowStartLocal(nowLocal, task.WindowStart, task.WindowEnd);
            if (!task.NextRunUtc.HasValue) return ws;
            // A Utc value is converted to local time, and a Local or Unspecified value is used as
            // it stands.
            DateTime nxt = task.NextRunUtc.Value.Kind == DateTimeKind.Utc ? task.NextRunUtc.Value.ToLocalTime() : task.NextRunUtc.Value;
            if (!WindowClock.IsInWindow(nxt, task.WindowStart, task.WindowEnd)) return ws;
            // For example, if ws is 20:00 on some day and the planned time is 21:30, cand becomes
            // 21:30 that day and is returned if it is still ahead of now and inside the window.
            DateTime cand = ws.Date.Add(nxt.TimeOfDay);
            if (cand < nowLocal) cand = cand.AddDays(1);
            return WindowClock.IsInWindow(cand, task.WindowStart, task.WindowEnd) ? cand : ws;
        }

        // Auto mode: the task only checks whether the medium is plugged in while inside its window.
        // Outside the window the next check is moved to the next window.
        private static bool Process(SqliteDb db, MediaTaskDto task) {
            DateTime now = DateTime.UtcNow, nowLocal = now.ToLocalTime();
            // A task that is already waiting for its disk counts as due on every sweep, whatever
            // NextRunUtc says, so the wait is checked again each time.
            bool due = !task.NextRunUtc.HasValue || task.NextRunUtc.Value <= now || task.WaitingSinceUtc.HasValue;
            if (!due) return false;
            MediaRecordDto record = MediaStore.GetById(db, task.MediaId);
            // A missing record fails the task, and the method returns true, so the sweep counts it
            // as handled.
            if (record == null) { FinishFail(db, task, now, "登记介质已不存在。"); return true; }

            // Do not mount or copy outside the task's window. A task that was waiting for the
            // medium gives up once the window has passed.
            if (!WindowClock.IsInWindow(nowLocal, task.WindowStart, task.WindowEnd)) {
                if (task.WaitingSinceUtc.HasValue) {
                    FinishSkip(db, task, now, "到介质离线时间仍未就位，跳过本次。");
                    return true;
                }
                DateTime next = NextOpenLocal(nowLocal, task);
                // next is local wall time, so it is marked Local before being converted to UTC for
                // storage.
                MediaTaskStore.SetNextRun(db, task.Id, DateTime.SpecifyKind(next, DateTimeKind.Local).ToUniversalTime());
                LogStore.Add(db, "media", "auto", "ok", task.Name,
                    "未到任务开始时间，已改到 " + next.ToString("HH:mm", CultureInfo.InvariantCulture) + " 再检查介质。");
                return true;
            }

            // The disk is matched by serial number, disk signature and capacity together.
            LiveDiskDto live = DiskEnumerator.Find(record.SerialNumber, record.DiskSignature, record.CapacityGb);
            if (!HasLetter(live)) {
                // The medium is offline: it must be mounted so there is a real letter to write to.
                string letter;
                string err = MediaService.ShowLetter(record, out letter);
                if (err != null) {
                    // HashSet.Add returns true only when the id was not already present, so only
                    // the first failure in a series is logged.
                    bool first = MountFailLogged.Add(record.Id);
                    if (first) LogStore.Add(db, "media", "auto", "error", task.Name, "任务开始后介质未在线，挂载未成功：" + err + " 将继续等待。");
                    return WaitOrSkip(db, task, now, nowLocal);
                }
                // A successful mount clears the id, so a later failure is logged again.
                MountFailLogged.Remove(record.Id);
                LogStore.Add(db, "media", "auto", "ok", task.Name,
                    "任务开始后介质未在线，已挂载 " + letter + "，开始执行。");
                // ResolveLive runs again after the mount so that live has the new letter; it also
                // tries BringOnline if there is still no letter.
                live = ResolveLive(record);
            } else {
                MountFailLogged.Remove(record.Id);
                LogStore.Add(db, "media", "auto", "ok", task.Name, "任务开始后介质已在线，开始执行。");
            }
            // If a letter is still not usable, the task waits or is skipped instead of copying.
            if (!HasLetter(live)) return WaitOrSkip(db, task, now, nowLocal);
            MediaStore.SetAutoHeld(db, record.Id, true);
            // The result of RunCopy is not used: if the disk is busy, this task is still counted
            // as handled and its result is not marked.
            RunCopy(db, task, record, live, now, "auto");
            return true;
        }

        /// <summary>
        /// Runs each record's pending command whatever the task windows are, and stores the report
        /// text through FinishLetter.
        /// </summary>
        private static void ApplyLetterCommands(SqliteDb db) {
            IList<MediaRecordDto> all = MediaStore.List(db);
            for (int i = 0; i < all.Count; i++) {
                MediaRecordDto one = all[i];
                if (string.IsNullOrEmpty(one.LetterCmd)) continue;
                string report = RunLetterCommand(one);
                MediaStore.FinishLetter(db, one.Id, report);
            }
        }

        /// <summary>
        /// "hide" (in any letter case) hides the disk; any other non-empty command brings it online
        /// with a letter. Every path, including an exception, returns a report string, never null.
        /// </summary>
        private static string RunLetterCommand(MediaRecordDto record) {
            LiveDiskDto live = DiskEnumerator.Find(record.SerialNumber, record.DiskSignature, record.CapacityGb);
            if (live == null) return "盘未接入，无法切换。";
            try {
                if (string.Equals(record.LetterCmd, "hide", StringComparison.OrdinalIgnoreCase)) {
                    string was = live.DriveLetter;
                    DiskIsolate.HideFromExplorer(live);
                    // Re-read once Windows has processed the removal, to report the real state.
                    System.Threading.Thread.Sleep(1200);
                    LiveDiskDto after = DiskEnumerator.Find(record.SerialNumber, record.DiskSignature, record.CapacityGb);
                    if (after != null && !string.IsNullOrEmpty(after.DriveLetter) &&
                        Directory.Exists(after.DriveLetter.TrimEnd('\\') + "\\")) {
                        return "盘符 " + after.DriveLetter + " 仍可用，离线没有生效。";
                    }
                    // The report names the removed letter only if the disk had one before hiding.
                    return "已卷离线" + (string.IsNullOrEmpty(was) ? "。" : "，已去掉 " + was + "。资源管理器里不应再显示，卷也不能被打开。");
                }
                string letter;
                string error = MediaService.ShowLetter(record, out letter);
                return error ?? "已在线，盘符 " + letter + "。";
            } catch (Exception ex) {
                return "切换失败：" + ex.Message;
            }
        }

        /// <summary>
        /// A disk is left alone while any enabled task for it is inside its window, while it is not
        /// AutoHeld, while it has a pending letter command, or while a copy holds it. Window checks
        /// use local time from DateTime.Now.
        /// </summary>
        private static void SyncOfflineDeadline(SqliteDb db) {
            IList<MediaTaskDto> all = MediaTaskStore.ListEnabled(db);
            DateTime local = DateTime.Now;
            var open = new HashSet<long>();
            for (int i = 0; i < all.Count; i++) {
                if (WindowClock.IsInWindow(local, all[i].WindowStart, all[i].WindowEnd)) open.Add(all[i].MediaId);
            }
            IList<MediaRecordDto> records = MediaStore.List(db);
            for (int i = 0; i < records.Count; i++) {
                MediaRecordDto r = records[i];
                if (open.Contains(r.Id) || !r.AutoHeld || !string.IsNullOrEmpty(r.LetterCmd)) continue;
                if (IsCopyBusy(r)) continue;
                // The offline level is the highest level among the enabled tasks for this disk.
                int level = OfflineLevelFor(all, r.Id);
                LiveDiskDto live = DiskEnumerator.Find(r.SerialNumber, r.DiskSignature, r.CapacityGb);
                if (HasLetter(live)) {
                    try {
                        // AutoHeld is cleared only after isolation succeeds or the letter is gone.
                        // On failure it stays set, so the next sweep tries again.
                        DiskIsolate.Isolate(live, level);
                        LogStore.Add(db, "media", "auto", "ok", "介质" + r.Id.ToString(), "介质离线时间到，介质仍在线，已再离线 L" + level + "。");
                        MediaStore.SetAutoHeld(db, r.Id, false);
                    } catch (Exception ex) {
                        // Could not take the volume; at least remove the drive letter.
                        MediaService.HideLetter(r);
                        LiveDiskDto still = DiskEnumerator.Find(r.SerialNumber, r.DiskSignature, r.CapacityGb);
                        if (!HasLetter(still)) {
                            MediaStore.SetAutoHeld(db, r.Id, false);
                            LogStore.Add(db, "media", "auto", "ok", "介质" + r.Id.ToString(), "介质离线时间到，隔离未完成，已去掉盘符。");
                        } else {
                            LogStore.Add(db, "media", "auto", "error", "介质" + r.Id.ToString(), "介质离线时间到，离线失败：" + ex.Message);
                        }
                    }
                } else {
                    // The disk is already offline or unplugged, so only the hold flag is cleared.
                    LogStore.Add(db, "media", "auto", "ok", "介质" + r.Id.ToString(), "介质离线时间到，介质已不在线。");
                    MediaStore.SetAutoHeld(db, r.Id, false);
                }
            }
        }

        // Called after a run has failed, to make sure the letter is not left held open.
        private static void ForceOffline(SqliteDb db, MediaRecordDto record, int level, string reason) {
            if (record == null) return;
            // A level below 1 becomes 2, the same default that OfflineLevelFor and RunCopy use.
            if (level < 1) level = 2;
            LiveDiskDto live = DiskEnumerator.Find(record.SerialNumber, record.DiskSignature, record.CapacityGb);
            if (!HasLetter(live)) { MediaStore.SetAutoHeld(db, record.Id, false); LogStore.Add(db, "media", "auto", "ok", "介质" + record.Id.ToString(), reason + "介质已不在线。"); return; }
            try {
                DiskIsolate.Isolate(live, level);
                MediaStore.SetAutoHeld(db, record.Id, false);
                LogStore.Add(db, "media", "auto", "ok", "介质" + record.Id.ToString(), reason + "已离线 L" + level + "。");
            } catch (Exception ex) {
                // Fallback when isolation throws: hide the letter, then check again so that
                // AutoHeld is cleared only if the letter is really gone.
                MediaService.HideLetter(record);
                LiveDiskDto still = DiskEnumerator.Find(record.SerialNumber, record.DiskSignature, record.CapacityGb);
                if (!HasLetter(still)) {
                    MediaStore.SetAutoHeld(db, record.Id, false);
                    LogStore.Add(db, "media", "auto", "ok", "介质" + record.Id.ToString(), reason + "隔离未完成，已去掉盘符。");
                } else {
                    LogStore.Add(db, "media", "auto", "error", "介质" + record.Id.ToString(), reason + "离线失败：" + ex.Message);
                }
            }
        }

        /// <summary>
        /// Example: tasks for this disk with levels 0 and 3 give 3; if there are no matching tasks,
        /// or all of them have 0, the result is 2.
        /// </summary>
        private static int OfflineLevelFor(IList<MediaTaskDto> tasks, long mediaId) {
            int level = 0;
            for (int i = 0; i < tasks.Count; i++) {
                if (tasks[i].MediaId == mediaId && tasks[i].IsolateLevel > level) level = tasks[i].IsolateLevel;
            }
            return level < 1 ? 2 : level;
        }

        private static bool IsCopyBusy(MediaRecordDto record) {
            // The key is built the same way as in RunCopy; the two must match for this check to
            // see a running copy.
            string key = record.SerialNumber + "|" + record.DiskSignature;
            lock (Gate) return Busy.Contains(key);
        }

        // The drive may be online with no letter, or offline: try to bring it online.
        private static LiveDiskDto ResolveLive(MediaRecordDto record) {
            LiveDiskDto live = DiskEnumerator.Find(record.SerialNumber, record.DiskSignature, record.CapacityGb);
            if (live == null) return null;
            if (HasLetter(live)) return live;
            try {
                // Only InvalidOperationException is swallowed; any other exception from
                // BringOnline reaches the caller.
                DiskIsolate.BringOnline(live, record.VolumeGuid);
            } catch (InvalidOperationException) {
                // try again on the next sweep
            }
            // Gives Windows time to assign a letter before the disk is looked up again. If the
            // disk has disappeared by then, the earlier live object is kept.
            Thread.Sleep(1500);
            LiveDiskDto again = DiskEnumerator.Find(record.SerialNumber, record.DiskSignature, record.CapacityGb);
            if (again != null) live = again;
            // Fills a missing VolumeGuid from the record. The returned disk may still have no
            // letter, so callers check HasLetter.
            if (string.IsNullOrEmpty(live.VolumeGuid) && !string.IsNullOrEmpty(record.VolumeGuid)) {
                live.VolumeGuid = record.VolumeGuid;
            }
            return live;
        }

        private static bool HasLetter(LiveDiskDto live) {
            // "E:" and "E:\" both become "E:\" before the directory check.
            return live != null && !string.IsNullOrEmpty(live.DriveLetter)
                && Directory.Exists(live.DriveLetter.TrimEnd('\\') + "\\");
        }

        /// <summary>
        /// Returns true when the task is finished as a skip and false while it is still waiting.
        /// Order matters: a wait of zero skips at once, the first miss only records the start of
        /// the wait, then the window end and then the timeout are checked. Example: WaitMinutes 30
        /// with a wait that began 30 minutes ago gives 30 &gt;= 30, so the task is skipped.
        /// </summary>
        private static bool WaitOrSkip(SqliteDb db, MediaTaskDto task, DateTime nowUtc, DateTime nowLocal) {
            if (task.WaitMinutes <= 0) { FinishSkip(db, task, nowUtc, "介质未就位（不等待），跳过本次。"); return true; }
            if (!task.WaitingSinceUtc.HasValue) { MediaTaskStore.SetWaiting(db, task.Id, nowUtc); return false; }
            if (nowLocal >= WindowClock.WindowEndLocal(nowLocal, task.WindowStart, task.WindowEnd)) { FinishSkip(db, task, nowUtc, "到介质离线时间仍未就位，跳过本次。"); return true; }
            if ((nowUtc - task.WaitingSinceUtc.Value).TotalMinutes >= task.WaitMinutes) { FinishSkip(db, task, nowUtc, "等待就位超时，跳过本次。"); return true; }
            return false;
        }

        /// <summary>
        /// Only one copy runs per disk at a time, keyed by serial number and disk signature; a
        /// second caller for the same disk returns false at once without logging or marking a result.
        /// The key is always released in the finally block, even when packing or copying throws.
        /// </summary>
        private static bool RunCopy(SqliteDb db, MediaTaskDto task, MediaRecordDto record, LiveDiskDto live, DateTime nowUtc, string mode) {
            string key = record.SerialNumber + "|" + record.DiskSignature;
            // Checking and adding inside one lock means two callers can never both pass for the
            // same disk.
            lock (Gate) {
                if (Busy.Contains(key)) return false;
                Busy.Add(key);
            }
            StringBuilder log = new StringBuilder();
            AppSettingsDto settings = SettingsStore.Get(db);
            string sourcePath = (task.SourcePath ?? "").Trim();
            string bakPath = AppPaths.DisplayBakPath(settings.BakPath);
            try {
                try {
                    // This throw, like every other failure below, ends in the inner catch, which
                    // logs the failure and marks the task failed.
                    if (string.IsNullOrEmpty(bakPath)) {
                        throw new InvalidOperationException("未设置备份目录。请先在「设置 → 备份存储」选择一个已有磁盘上的文件夹。");
                    }
                    // A non-null RefuseWrite result is the reason for refusing; it is logged under
                    // "security" as well as in the task's failure entry.
                    string refuse = MediaSafety.RefuseWrite(live, bakPath);
                    if (refuse != null) {
                        LogStore.Add(db, "security", "auto", "error", task.Name, refuse);
                        throw new InvalidOperationException(refuse);
                    }
                    string letter = DiskMount.EnsureLetter(live);
                    string root = string.IsNullOrEmpty(letter) ? null : letter.TrimEnd('\\') + "\\";
                    if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) {
                        throw new InvalidOperationException("没有可用盘符，本次不写入。");
                    }
                    // The disk is marked held before anything is written, so the offline sweep
                    // treats it as deliberately online; that sweep also skips it while this key is
                    // in Busy.
                    MediaStore.SetAutoHeld(db, record.Id, true);
                    log.Append("任务开始 ").Append(task.WindowStart).Append("，介质离线 ").Append(task.WindowEnd);
                    log.Append("，序列号 ").Append(record.SerialNumber);
                    log.Append("，挂载 ").Append(letter).Append("，打包文件夹 ").Append(sourcePath).Append("。");
                    // Nothing is written unless the volume root has a marker whose serial matches
                    // the registered serial, ignoring letter case.
                    VolumeMarker marker = VolumeMarkerStore.Read(root);
                    if (marker == null) throw new InvalidOperationException("标记缺失，拒绝写入。");
                    if (!string.Equals(marker.Serial, record.SerialNumber, StringComparison.OrdinalIgnoreCase)) {
                        throw new InvalidOperationException("序列号不符，拒绝写入。");
                    }
                    MediaStore.Touch(db, record.Id, live.VolumeGuid);
                    // If TargetFolder is empty, the fixed default folder name is used under the
                    // disk root.
                    string dataRoot = Path.Combine(root, string.IsNullOrEmpty(task.TargetFolder) ? "用心云循备" : task.TargetFolder);
                    string files = Path.Combine(dataRoot, "files");
                    string versions = Path.Combine(dataRoot, "versions");
                    Directory.CreateDirectory(files);
                    Directory.CreateDirectory(versions);
                    // The tamper check runs before this run adds files. The record is then read
                    // again so that TamperPending includes a flag set just now or left from
                    // earlier.
                    bool preTamper = Inspection.LooksTampered(files, versions, task.UseSha256);
                    if (preTamper) {
                        MediaStore.SetTamper(db, record.Id, true);
                        log.Append(" 疑似篡改，暂停清理。");
                    }
                    record = MediaStore.GetById(db, record.Id);
                    // A NameFlags value of zero in settings falls back to flag set 191.
                    int flags = settings.NameFlags == 0 ? 191 : settings.NameFlags;
                    string created = MediaPack.PackToBak(sourcePath, bakPath, settings.SoftwareId, task.Name, settings.ZipPassword, settings.ZipLevel, nowUtc, NameParts.FromFlags(flags));
                    log.Append(" 已打包 ").Append(created).Append("。");
                    // The list holds only the new package, but the loop handles any number of
                    // sources, each mapped to the same relative path under files.
                    List<string> sources = new List<string> { created };
                    string bakBase = bakPath;
                    int copied = 0, skipped = 0; long bytes = 0;
                    List<FileStamp> fileStamps = new List<FileStamp>();
                    bool live2 = false;
                    for (int i = 0; i < sources.Count; i++) {
                        string rel = PackageSync.RelFromBak(bakBase, sources[i]);
                        string dest = Path.Combine(files, rel);
                        FileStamp src = PackageSync.Stamp(sources[i], rel, task.UseSha256);
                        FileStamp existing = null;
                        if (File.Exists(dest)) existing = PackageSync.Stamp(dest, rel, task.UseSha256);
                        // An identical copy already on the disk is kept and counted as skipped. It
                        // still sets live2, so the local package may be removed.
                        if (existing != null && PackageSync.Same(src, existing, task.UseSha256)) {
                            skipped++; live2 = true; fileStamps.Add(existing);
                        } else {
                            PackageSync.CopyPart(sources[i], dest, task.ConflictMode);
                            FileStamp written = PackageSync.Stamp(dest, rel, task.UseSha256);
                            // Only the size is compared after copying. A mismatch throws before
                            // RemoveLocalAfterCopy, so the local package stays.
                            if (written.Size != src.Size) throw new InvalidOperationException("离线盘上的压缩包大小与本地不一致，本地压缩包保留。");
                            live2 = true; fileStamps.Add(written); copied++; bytes += written.Size;
                        }
                    }
                    log.Append(" 复制 ").Append(copied).Append("，跳过 ").Append(skipped).Append("，字节 ").Append(bytes).Append("。");
                    if (MediaPack.RemoveLocalAfterCopy(created, live2)) log.Append(" 已删除本地压缩包。");
                    // The manifest name uses local time in yyyyMMdd-HHmmss form, so sorting the
                    // names also sorts the manifests by time.
                    string stamp = nowUtc.ToLocalTime().ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
                    VersionManifest manifest = new VersionManifest { Time = stamp, Files = fileStamps, Copied = copied, Skipped = skipped, Bytes = bytes };
                    File.WriteAllText(Path.Combine(versions, stamp + ".json"), JsonUtil.ToJson(manifest));
                    int removedVersions = 0;
                    // While a tamper flag is pending, no versions are purged; otherwise
                    // VersionPurge applies the task's RetainVersions and RetainDays limits.
                    if (record.TamperPending) log.Append(" 因疑似篡改未清理。");
                    else {
                        removedVersions = VersionPurge.Apply(files, versions, task.RetainVersions, task.RetainDays, true);
                        log.Append(" 删除版本 ").Append(removedVersions).Append("。");
                    }
                    // The window is checked against the run's start time (nowUtc), not the time at
                    // which copying finished.
                    bool inWindow = WindowClock.IsInWindow(nowUtc.ToLocalTime(), task.WindowStart, task.WindowEnd);
                    if (inWindow) MediaStore.SetAutoHeld(db, record.Id, true);
                    // A flush failure is only noted in the log. An exception thrown by Isolate
                    // goes to the catch, so the run is marked failed even though the copy
                    // finished.
                    if (task.IsolateAfter) {
                        // Flush buffers and release the volume before offlining.
                        try { DiskIsolate.FlushLockDismount(letter); }
                        catch (Exception fe) { log.Append(" 刷新未完成：").Append(fe.Message).Append("。"); }
                        string isoRefuse = MediaSafety.RefuseIsolate(live, bakPath, true);
                        if (isoRefuse != null) {
                            LogStore.Add(db, "security", mode, "error", task.Name, isoRefuse);
                            log.Append(" 未隔离：").Append(isoRefuse);
                        } else {
                            // A level below 1 becomes 2.
                            int level = task.IsolateLevel < 1 ? 2 : task.IsolateLevel;
                            DiskIsolate.Isolate(live, level);
                            // Take the volume offline now rather than waiting for the offline time.
                            log.Append(" 任务完成，已立即离线。");
                        }
                    } else if (inWindow) {
                        // Keep the letter until the offline time; the offline sweep isolates the drive then.
                        log.Append(" 未勾选完成后立即离线，留到介质离线时间再离线。");
                    }
                    LogStore.Add(db, "media", mode, "ok", task.Name, log.ToString());
                    MediaTaskStore.MarkResult(db, task, true, nowUtc);
                } catch (Exception ex) {
                    // The error entry keeps everything logged so far, so it shows how far the run
                    // got.
                    log.Append(" 失败：").Append(ex.Message);
                    LogStore.Add(db, "media", mode, "error", task.Name, log.ToString());
                    MediaTaskStore.MarkResult(db, task, false, nowUtc);
                    // If the offline time has already passed, take the medium offline now so the
                    // letter is not left held open.
                    if (!WindowClock.IsInWindow(DateTime.Now, task.WindowStart, task.WindowEnd)) {
                        ForceOffline(db, record, task.IsolateLevel, "任务失败且已到介质离线时间，");
                    }
                }
            } finally {
                // Releasing the key in finally frees the disk even when logging or ForceOffline
                // throws.
                lock (Gate) Busy.Remove(key);
            }
            // True means this call held the disk's key, whether the copy succeeded or failed.
            return true;
        }

        /// <summary>
        /// A skip is logged as "ok" and marked as a successful result.
        /// </summary>
        private static void FinishSkip(SqliteDb db, MediaTaskDto task, DateTime nowUtc, string message) {
            LogStore.Add(db, "media", "auto", "ok", task.Name, message);
            MediaTaskStore.MarkResult(db, task, true, nowUtc);
        }

        /// <summary>
        /// Logs an "error" entry and marks the task's result as failed.
        /// </summary>
        private static void FinishFail(SqliteDb db, MediaTaskDto task, DateTime nowUtc, string message) {
            LogStore.Add(db, "media", "auto", "error", task.Name, message);
            MediaTaskStore.MarkResult(db, task, false, nowUtc);
        }
    }
}
