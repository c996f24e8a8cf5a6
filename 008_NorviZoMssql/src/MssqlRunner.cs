/*
 * Runs scheduled and manual MSSQL backup tasks. Each run lists the instance's user databases,
 * backs each one up to a .bak in a work folder, zips it into the backup folder, and then hands the
 * zips to network, FTP, cloud and mail delivery. A pending record, stored as JSON on the task,
 * tracks zips that have not been fully delivered, so a later run in the same cycle can reuse them
 * instead of backing up again. A run starts only after MssqlTaskStore.TryClaim succeeds, and
 * ExecuteOne records the result and a log entry in its finally block, whatever went wrong.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using NorviZo.Contracts.Dto;
using NorviZo.Core;
using NorviZo.Core.Backup;
using NorviZo.Core.Data;
using NorviZo.Core.Store;
using NorviZo.Core.Transfer;

namespace NorviZo.Mssql
{
    public static class MssqlRunner
    {
        public static int ExecuteDue(SqliteDb db)
        {
            // A task that cannot be claimed is skipped and not counted, so the return value is the
            // number of runs started, not the number that succeeded.
            var due = MssqlTaskStore.GetDue(db, DateTime.UtcNow);
            int ran = 0;
            for (int i = 0; i < due.Count; i++)
            {
                if (!MssqlTaskStore.TryClaim(db, due[i].Id, DateTime.UtcNow)) continue;
                ExecuteOne(db, due[i], "auto");
                ran++;
            }
            return ran;
        }

        /// <summary>
        /// ExecuteOne returns nothing, so the manual result is read back from the newest log entry
        /// for the task's name.
        /// </summary>
        public static string ExecuteNow(SqliteDb db, long taskId)
        {
            var task = MssqlTaskStore.GetById(db, taskId);
            if (task == null) return "任务不存在。";
            if (!MssqlTaskStore.TryClaim(db, task.Id, DateTime.UtcNow))
                return "该任务正在执行，请稍候。";
            ExecuteOne(db, task, "manual");
            var entry = LogStore.LatestForTask(db, "mssql", task.Name);
            if (entry == null) return "已提交，但没有写到日志。请到「日志 → 数据库备份」查看。";
            return (entry.Result == "ok" ? "执行成功。" : "执行失败。") + " " + entry.Message;
        }

        public static void ExecuteOne(SqliteDb db, MssqlTaskDto task, string mode)
        {
            // One timestamp serves the whole run: zip names, the pending decision, the cycle end
            // and MarkResult all use it.
            DateTime now = DateTime.UtcNow;
            var log = new StringBuilder();
            bool ok = false;
            bool distFailed = false;
            var zips = new List<string>();

            try
            {
                var inst = MssqlInstanceStore.GetById(db, task.InstanceId);
                if (inst == null) throw new InvalidOperationException("实例不存在。");
                var settings = SettingsStore.Get(db);
                string bakRoot = AppPaths.BackupDirectoryOrThrow(settings.BakPath);
                Directory.CreateDirectory(bakRoot);

                var dbs = ResolveDatabases(inst, task);
                if (dbs.Count == 0) throw new InvalidOperationException("没有可备份的用户库。");
                log.Append("库 ").Append(dbs.Count).Append(" 个。");

                // Sorting with an ordinal comparer fixes the order of the snapshot and the backup
                // loop across runs, whatever order the server returns; DecideDatabase compares
                // this snapshot with the stored pending record.
                string[] dbSorted = new string[dbs.Count];
                for (int i = 0; i < dbs.Count; i++) dbSorted[i] = dbs[i];
                Array.Sort(dbSorted, StringComparer.Ordinal);
                string passHash = SourceFingerprint.PasswordHash(settings.ZipPassword);
                var snap = new DatabaseSnapshot
                {
                    InstanceId = task.InstanceId,
                    DbNames = dbSorted,
                    ZipLevel = settings.ZipLevel,
                    PasswordSha256 = passHash
                };
                var pending = PendingBackup.Parse(task.PendingJson);
                PendingDecision decision = PendingBackup.DecideDatabase(pending, snap, now, File.Exists);
                bool pendingTransfer = task.DoNetwork || task.DoFtp || task.DoCloud;

                // When the old zips cannot be reused, the ones being replaced are deleted first,
                // and the run stops if that fails. A cycle reset starts an empty record for the
                // new cycle, and the record is saved before any backup starts.
                if (!decision.Reuse)
                {
                    if (!PendingFiles.DeleteReplacements(decision.Replace, log))
                        throw new InvalidOperationException("删除未传完的包失败，已中止。");
                    pending = PendingBackup.RemoveItems(pending, decision.Replace);
                    if (decision.ResetCycle)
                    {
                        pending = new PendingRecord
                        {
                            InstanceId = task.InstanceId,
                            DbNames = dbSorted,
                            CycleUntilUtc = PendingBackup.CycleUntil(task.CycleKind, task.CycleInterval, now),
                            Items = new PendingItem[0]
                        };
                    }

                    string json = PendingBackup.ToJson(pending);
                    MssqlTaskStore.SavePending(db, task.Id, json);
                    task.PendingJson = json;
                }

                string workDir = null;
                for (int i = 0; i < dbSorted.Length; i++)
                {
                    var dbName = dbSorted[i];
                    var item = FindItem(pending, dbName);
                    // A recorded zip is reused only while the file still exists; if it is gone,
                    // that database is backed up again.
                    if (item != null && File.Exists(item.ZipPath))
                    {
                        log.Append(" 沿用未传完的包 ").Append(Path.GetFileName(item.ZipPath));
                        zips.Add(item.ZipPath);
                        continue;
                    }

                    // The work folder is found only when a database actually needs a new backup,
                    // so a run that only reuses zips never creates it.
                    if (workDir == null)
                    {
                        string workRoot = PrepareWorkDir(bakRoot);
                        workDir = workRoot;
                    }
                    string bak = Path.Combine(workDir, SafeFile(dbName) + ".bak");
                    if (File.Exists(bak))
                    {
                        File.Delete(bak);
                    }

                    MssqlConnect.BackupDatabase(inst, dbName, bak);

                    int flags = settings.NameFlags == 0 ? 191 : settings.NameFlags;
                    var names = NameParts.FromFlags(flags);

                    string dest = BackupNaming.MssqlFolder(
                        bakRoot, settings.SoftwareId, task.Name, inst.Name, names);
                    string zip = Path.Combine(dest, BackupNaming.MssqlZipName(
                        settings.SoftwareId, task.Name, dbName, now, names));

                    var sources = new List<SourceFile>
                    {
                        new SourceFile { FullPath = bak, RelativePath = Path.GetFileName(bak) }
                    };
                    try
                    {
                        // If packing fails, the partly written zip is deleted before rethrowing,
                        // so a later run does not find a broken package.
                        ZipPacker.Pack(sources, zip, settings.ZipPassword, settings.ZipLevel);
                    }
                    catch (Exception)
                    {
                        PendingFiles.TryDeleteZip(zip);
                        throw;
                    }

                    zips.Add(zip);
                    // The .bak is removed once it has been zipped; a failure to delete it is
                    // ignored.
                    TryDelete(bak);

                    log.Append(" ").Append(dbName).Append("→").Append(Path.GetFileName(zip));
                    log.Append(string.IsNullOrEmpty(settings.ZipPassword) ? "。" : "，已用压缩密码。");

                    var newItem = new PendingItem
                    {
                        Key = dbName,
                        ZipPath = zip,
                        Fingerprint = "",
                        ZipLevel = settings.ZipLevel,
                        PasswordSha256 = passHash
                    };
                    PendingBackup.Upsert(pending, newItem);

                    // With a transfer enabled, the record is saved after every database, so zips
                    // made before a failure stay recorded for the next run; with no transfer, the
                    // record is cleared after the loop.
                    if (pendingTransfer)
                    {
                        string json = PendingBackup.ToJson(pending);
                        MssqlTaskStore.SavePending(db, task.Id, json);
                        task.PendingJson = json;
                    }
                }

                if (!pendingTransfer)
                {
                    MssqlTaskStore.SavePending(db, task.Id, null);
                    task.PendingJson = null;
                }

                // allSent stays true when no transfer is enabled. Each upload can save progress on
                // the pending record through the callback it receives.
                bool allSent = true;
                if (pendingTransfer)
                {
                    var items = pending.Items ?? new PendingItem[0];
                    for (int i = 0; i < items.Length; i++)
                    {
                        if (!PendingFiles.UploadItem(db, items[i], task.DoNetwork, task.DoFtp, task.DoCloud, task.CloudProvider,
                                "mssql", task.Name, log, () =>
                                {
                                    string json = PendingBackup.ToJson(pending);
                                    MssqlTaskStore.SavePending(db, task.Id, json);
                                    task.PendingJson = json;
                                }))
                            allSent = false;
                    }
                }

                // Finish mails a failed delivery itself, so the catch below does not mail it again;
                // the log already holds the details.
                distFailed = !allSent;
                if (!DistChannel.Finish(db, task.DoEmail, task.DoDeleteNow, task.Name, zips, allSent, log))
                    throw new InvalidOperationException("已启用的网络/FTP/云/邮件未全部成功。");

                // The pending record is cleared only after delivery fully succeeds; on failure it
                // stays on the task so the next run can resume.
                MssqlTaskStore.SavePending(db, task.Id, null);
                task.PendingJson = null;
                ok = true;
            }
            catch (Exception ex)
            {
                log.Append(" 失败：").Append(ex.Message);
                var smtpErr = SettingsStore.GetXfer<SmtpSettingsDto>(db, "smtp");
                // No failure mail is sent when delivery itself failed, and any error while sending
                // the mail is swallowed so that the log and result are still written.
                if (!distFailed && MailUtil.ShouldSend(smtpErr, task.DoEmail, false))
                {
                    try { MailUtil.SendResult(SettingsStore.GetXfer<SmtpSettingsDto>(db, "smtp"), task.Name, false, log.ToString()); } catch { }
                }
            }
            finally
            {
                // Runs even when the catch block fails, so every run marks the task's result and
                // adds a log entry; an empty mode is logged as "auto".
                MssqlTaskStore.MarkResult(db, task, ok, now);
                LogStore.Add(db, "mssql",
                    string.IsNullOrEmpty(mode) ? "auto" : mode,
                    ok ? "ok" : "error", task.Name, log.ToString());
            }
        }

        private static PendingItem FindItem(PendingRecord record, string dbName)
        {
            if (record == null || record.Items == null) return null;
            for (int i = 0; i < record.Items.Length; i++)
            {
                var it = record.Items[i];
                // Matched exactly, since a case-sensitive server can hold names that differ only in case.
                if (it != null && string.Equals(it.Key ?? "", dbName ?? "", StringComparison.Ordinal))
                    return it;
            }
            return null;
        }

        private static IList<string> ResolveDatabases(MssqlInstanceDto instance, MssqlTaskDto task)
        {
            // All user databases are passed to DatabaseScope.Pick together with IsSystemDb, so the
            // task's scope and selection pick from the same list that IsSystemDb screens.
            return DatabaseScope.Pick(MssqlConnect.ListUserDatabases(instance), task.DbScope, task.SelectedDbs,
                MssqlConnect.IsSystemDb);
        }

        /// <summary>
        /// The common application data folder is tried first, then a folder inside the backup root.
        /// Each one is proven writable by writing and deleting a probe file, and if neither works
        /// the last error is reported.
        /// </summary>
        private static string PrepareWorkDir(string bakRoot)
        {
            var candidates = new[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "用心云循备", "mssql-work"),
                Path.Combine(bakRoot, "_mssql_work")
            };
            Exception last = null;
            for (int i = 0; i < candidates.Length; i++)
            {
                try
                {
                    Directory.CreateDirectory(candidates[i]);
                    string probe = Path.Combine(candidates[i], "probe.tmp");
                    File.WriteAllText(probe, "ok");
                    File.Delete(probe);
                    return candidates[i];
                }
                catch (Exception ex)
                {
                    last = ex;
                }
            }
            throw new InvalidOperationException("无法创建 MSSQL 工作目录：" + (last == null ? "" : last.Message));
        }

        /// <summary>
        /// Every character that is invalid in a file name becomes '_', so database "a:b" is backed
        /// up to "a_b.bak"; null gives "db".
        /// </summary>
        private static string SafeFile(string name)
        {
            var bad = Path.GetInvalidFileNameChars();
            string s = name ?? "db";
            for (int i = 0; i < bad.Length; i++) s = s.Replace(bad[i], '_');
            return s;
        }

        /// <summary>
        /// Only I/O errors are swallowed; a leftover .bak is deleted before the next backup to the
        /// same path anyway.
        /// </summary>
        private static void TryDelete(string path)
        {
            try
            {
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                    File.Delete(path);
            }
            catch (IOException) { }
        }
    }
}
