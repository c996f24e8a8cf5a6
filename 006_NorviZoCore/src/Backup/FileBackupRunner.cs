/*
 * Runs file backup tasks, either all due ones or one on demand, skipping any task whose claim
 * fails. A run prepares the source folder, fingerprints its files and asks PendingBackup whether
 * an earlier zip that was not yet uploaded can be reused or a new zip must be packed. The task's
 * PendingJson record is the shared state. It is saved before upload, after each channel that
 * succeeds, and cleared only when the whole run succeeds. Whatever the outcome, the temp folder is
 * removed, the result is marked and a log entry is written.
 */
using System;
using System.IO;
using System.Text;
using NorviZo.Contracts.Dto;
using NorviZo.Core.Data;
using NorviZo.Core.Store;
using NorviZo.Core.Transfer;

namespace NorviZo.Core.Backup
{
    public static class FileBackupRunner
    {
        /// <summary>
        /// Returns how many claimed tasks were run, not how many succeeded. ExecuteOne catches the
        /// errors of the backup itself, so one failing task does not stop the loop.
        /// </summary>
        public static int ExecuteDue(SqliteDb db)
        {
            var due = FileTaskStore.GetDue(db, DateTime.UtcNow);
            var done = 0;
            for (var i = 0; i < due.Count; i++)
            {
                // The claim time is read fresh for each task, because earlier runs in this loop
                // may take a long time.
                if (!FileTaskStore.TryClaim(db, due[i].Id, DateTime.UtcNow)) { continue; }
                ExecuteOne(db, due[i]);
                done++;
            }
            return done;
        }

        /// <summary>
        /// ExecuteOne returns nothing, so the user message is built from the newest log entry it
        /// wrote for this task name. The entry is found by the "file" kind and the task name, the
        /// same values the finally block of ExecuteOne uses.
        /// </summary>
        public static string ExecuteNow(SqliteDb db, long taskId)
        {
            var task = FileTaskStore.GetById(db, taskId);
            if (task == null) { return "任务不存在。"; }
            if (!FileTaskStore.TryClaim(db, task.Id, DateTime.UtcNow)) { return "该任务正在执行，请稍候。"; }
            ExecuteOne(db, task, "manual");
            var log = LogStore.LatestForTask(db, "file", task.Name);
            return log == null ? "已提交，但没有写到日志。请到「日志 → 文件备份」查看。"
                               : (log.Result == "ok" ? "执行成功。" : "执行失败。") + " " + log.Message;
        }

        /// <summary>
        /// Scheduled runs come through this overload, so they are logged with mode "auto".
        /// </summary>
        public static void ExecuteOne(SqliteDb db, FileTaskDto task) { ExecuteOne(db, task, "auto"); }

        /// <summary>
        /// Failures inside the try never escape. They are appended to the log and may be mailed,
        /// and the finally always records the result. ok becomes true only after the pending record
        /// has been cleared on the success path.
        /// </summary>
        public static void ExecuteOne(SqliteDb db, FileTaskDto task, string mode)
        {
            var startUtc = DateTime.UtcNow;
            var log = new StringBuilder();
            var ok = false;
            // Set just before Finish, so the catch can tell that Finish already mailed a failed
            // upload.
            var distFailed = false;
            var zipPath = (string)null;
            // Stays null unless the source is FTP. It is deleted in the finally, or earlier when
            // an old zip is reused.
            var tempRoot = (string)null;
            try
            {
                var info = SettingsStore.Get(db);
                var backupRoot = AppPaths.BackupDirectoryOrThrow(info.BakPath);
                Directory.CreateDirectory(backupRoot);

                var invalid = FileTaskValidator.Validate(task, backupRoot);
                // A validation message stops the run only for local sources. For unc and ftp
                // sources the message is ignored and the run goes on to PrepareSource.
                if (invalid != null && task.SourceKind == "local")
                {
                    throw new InvalidOperationException(invalid);
                }

                var sourceRoot = PrepareSource(db, task, log, out tempRoot);
                // The loop is checked again on the prepared root, because a unc validation error
                // does not stop the run above.
                if (BackupNaming.IsLoop(sourceRoot, backupRoot))
                {
                    throw new InvalidOperationException("源路径不能回环到备份目录。");
                }
                var skipped = new System.Collections.Generic.List<string>();
                // skipped only adds to the count in the log.
                var files = SourceWalker.WalkLocal(sourceRoot, skipped);
                log.Append("文件 ").Append(files.Count).Append("，跳过 ").Append(skipped.Count).Append("。");

                // The fingerprint gets only the relative path, the length and the last-write ticks
                // of each file, so it can only change when one of these changes.
                var fingerprintFiles = new System.Collections.Generic.List<FingerprintFile>();
                for (var i = 0; i < files.Count; i++)
                {
                    var file = files[i];
                    var fileInfo = new FileInfo(file.FullPath);
                    fingerprintFiles.Add(new FingerprintFile
                    {
                        RelativePath = file.RelativePath,
                        Length = fileInfo.Length,
                        LastWriteUtcTicks = File.GetLastWriteTimeUtc(file.FullPath).Ticks
                    });
                }
                // Only a hash of the zip password goes into the record, yet a password change
                // still forces a repack.
                var passwordHash = SourceFingerprint.PasswordHash(info.ZipPassword);
                var fingerprint = SourceFingerprint.Compute(fingerprintFiles);
                var record = PendingBackup.Parse(task.PendingJson);
                // File.Exists is the existence check, so a pending zip that was removed from disk
                // leads to a repack.
                var decision = PendingBackup.DecideFile(record, new FileSnapshot
                {
                    SourceKind = task.SourceKind ?? "local",
                    SourcePath = task.SourcePath ?? "",
                    Fingerprint = fingerprint,
                    ZipLevel = info.ZipLevel,
                    PasswordSha256 = passwordHash
                }, File.Exists);

                // Mail does not count as distribution here. It is handled later by Finish.
                var doDist = task.DoNetwork || task.DoFtp || task.DoCloud;
                if (decision.Reuse)
                {
                    // A reused zip needs no fresh source, so the downloaded FTP copy is deleted
                    // now and tempRoot is cleared.
                    TryDeleteDir(tempRoot);
                    tempRoot = null;
                    zipPath = decision.Keep[0].ZipPath;
                    log.Append(" 沿用未传完的包 ").Append(zipPath);
                }
                else
                {
                    // Old zips must be deleted before packing, so that no stale package is left
                    // behind. The pruned record is then saved at once, so the stored state matches
                    // the disk even if packing fails later.
                    if (!PendingFiles.DeleteReplacements(decision.Replace, log))
                    {
                        throw new InvalidOperationException("删除未传完的包失败，已中止。");
                    }
                    record = PendingBackup.RemoveItems(record, decision.Replace);
                    var remaining = PendingBackup.ToJson(record);
                    FileTaskStore.SavePending(db, task.Id, remaining);
                    task.PendingJson = remaining;

                    // A zero NameFlags setting falls back to a fixed default flag set.
                    var nameFlags = info.NameFlags == 0 ? 191 : info.NameFlags;
                    var nameParts = NameParts.FromFlags(nameFlags);
                    var outDir = BackupNaming.FileFolder(backupRoot, info.SoftwareId, task.Name, nameParts);
                    zipPath = Path.Combine(outDir, BackupNaming.FileZipName(info.SoftwareId, task.Name, startUtc, nameParts));
                    try
                    {
                        ZipPacker.Pack(files, zipPath, info.ZipPassword, info.ZipLevel);
                    }
                    catch (Exception)
                    {
                        // A partly written zip is removed, and then the exception is rethrown to
                        // the outer catch.
                        PendingFiles.TryDeleteZip(zipPath);
                        throw;
                    }
                    log.Append(" 产出 ").Append(zipPath);
                    log.Append(string.IsNullOrEmpty(info.ZipPassword) ? "。": "，已用压缩密码。");
                    if (decision.Replace != null && decision.Replace.Length != 0)
                    {
                        log.Append(" 重新打包：").Append(decision.Reason);
                    }

                    // Every channel flag of a new item starts false, so each enabled channel will
                    // be sent.
                    var item = new PendingItem
                    {
                        Key = "file",
                        ZipPath = zipPath,
                        Fingerprint = fingerprint,
                        ZipLevel = info.ZipLevel,
                        PasswordSha256 = passwordHash
                    };
                    if (record == null)
                    {
                        record = new PendingRecord();
                    }
                    record.SourceKind = task.SourceKind ?? "local";
                    record.SourcePath = task.SourcePath ?? "";
                    // File tasks keep no cycle deadline, and DecideFile never reads one.
                    record.CycleUntilUtc = null;
                    record.Items = new[] { item };
                    // With no upload channel there is nothing left to resume, so the zip is not
                    // tracked.
                    if (doDist)
                    {
                        var pendingJson = PendingBackup.ToJson(record);
                        FileTaskStore.SavePending(db, task.Id, pendingJson);
                        task.PendingJson = pendingJson;
                    }
                    else
                    {
                        FileTaskStore.SavePending(db, task.Id, null);
                        task.PendingJson = null;
                    }
                }

                var uploadOk = true;
                if (doDist)
                {
                    // This is the same object that sits in record.Items, so the Ok flags that
                    // UploadItem sets appear in the JSON that the persist callback saves.
                    var uploadItem = decision.Reuse ? decision.Keep[0] : record.Items[0];
                    // persist runs after each channel that succeeds. If a later channel fails, or
                    // the process stops, the next run sends only the channels still missing.
                    uploadOk = PendingFiles.UploadItem(db, uploadItem, task.DoNetwork, task.DoFtp, task.DoCloud,
                        task.CloudProvider, "file", task.Name, log, () =>
                        {
                            var progressJson = PendingBackup.ToJson(record);
                            FileTaskStore.SavePending(db, task.Id, progressJson);
                            task.PendingJson = progressJson;
                        });
                }

                // Finish receives uploadOk and decides on mail and immediate deletion; a false
                // return fails the whole run, whose details the log already holds. Finish mails a
                // failed upload itself, so the catch below does not mail it again.
                distFailed = !uploadOk;
                if (!DistChannel.Finish(db, task.DoEmail, task.DoDeleteNow, task.Name,
                    new System.Collections.Generic.List<string> { zipPath }, uploadOk, log))
                {
                    throw new InvalidOperationException("已启用的网络/FTP/云/邮件未全部成功。");
                }

                // The program runs only after Finish succeeds and only if its file exists. It is
                // started and not waited for.
                if (!string.IsNullOrEmpty(task.PostProgram) && File.Exists(task.PostProgram))
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(task.PostProgram) { UseShellExecute = true });
                    log.Append(" 已运行后续程序。");
                }

                // The record is cleared only here. Every failure before this point keeps it, so
                // the next run can resume.
                FileTaskStore.SavePending(db, task.Id, null);
                task.PendingJson = null;
                ok = true;
            }
            catch (Exception exception)
            {
                // No mail is sent if the failure was an upload that Finish already mailed.
                // ShouldSend gets false because the run failed.
                log.Append(" 失败：").Append(exception.Message);
                if (!distFailed && NorviZo.Core.Transfer.MailUtil.ShouldSend(NorviZo.Core.Store.SettingsStore.GetXfer<NorviZo.Contracts.Dto.SmtpSettingsDto>(db, "smtp"), task.DoEmail, false))
                {
                    try
                    {
                        NorviZo.Core.Transfer.MailUtil.SendResult(NorviZo.Core.Store.SettingsStore.GetXfer<NorviZo.Contracts.Dto.SmtpSettingsDto>(db, "smtp"),
                            task.Name, false, log.ToString());
                    }
                    catch
                    {
                        // 发信失败不应盖掉真正的错误。
                    }
                }
            }
            finally
            {
                // These steps run on every outcome, including early throws from validation or
                // PrepareSource.
                TryDeleteDir(tempRoot);
                FileTaskStore.MarkResult(db, task, ok, startUtc);
                // An empty mode is logged as "auto".
                LogStore.Add(db, "file", string.IsNullOrEmpty(mode) ? "auto" : mode, ok ? "ok" : "error", task.Name, log.ToString());
            }
        }

        /// <summary>
        /// Returns the folder to walk. For unc, the stored UNC settings are tested with the task
        /// path, and that path is walked directly. For ftp, the remote folder is downloaded into a
        /// new unique temp folder at a speed from CloudSpeed. Any other kind returns SourcePath
        /// unchanged.
        /// </summary>
        private static string PrepareSource(SqliteDb db, FileTaskDto task, StringBuilder log, out string tempRoot)
        {
            tempRoot = null;
            var bak = task.SourceKind ?? "local";
            if (bak == "unc")
            {
                var unc = SettingsStore.GetXfer<UncSettingsDto>(db, "unc");
                unc.Path = task.SourcePath;
                UncShare.Test(unc);
                return task.SourcePath;
            }
            if (bak == "ftp")
            {
                var ftp = SettingsStore.GetXfer<FtpSettingsDto>(db, "ftp");
                ftp.RemoteDir = task.SourcePath;
                // tempRoot is an out parameter and is assigned before the download starts. If
                // DownloadTree throws, the caller's finally still deletes the partly downloaded
                // folder.
                tempRoot = Path.Combine(Path.GetTempPath(), "talnonix-ftp-" + Guid.NewGuid().ToString("N"));
                var info = SettingsStore.Get(db);
                var kbps = CloudSpeed.DownloadKbps(info.UploadMinKbps, info.UploadMaxKbps);
                FtpUtil.DownloadTree(ftp, task.SourcePath, tempRoot, kbps);
                log.Append("已下载 FTP 源。");
                return tempRoot;
            }
            return task.SourcePath;
        }

        /// <summary>
        /// A null path or a missing folder does nothing. Only IOException is swallowed.
        /// </summary>
        private static void TryDeleteDir(string path)
        {
            if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
            {
                return;
            }
            try
            {
                Directory.Delete(path, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
