/*
 * Runs scheduled and manual MySQL backup tasks. ExecuteDue and ExecuteNow claim a task through
 * MysqlTaskStore.TryClaim and then call ExecuteOne. ExecuteOne lists the task's databases and
 * dumps each one to a .sql file in a work folder under the backup root. It packs each dump into
 * its own zip and sends the zips through the enabled network, FTP and cloud channels. Progress is
 * kept in the task's pending JSON, so a later run can reuse zips that were not fully delivered
 * when PendingBackup.DecideDatabase allows it. ExecuteOne catches failures, and its finally block
 * records the result and writes one log entry per run.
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

namespace NorviZo.MySql
{
    /// <summary>执行 MySQL 备份任务：枚举库 → mysqldump → zip → 传输。</summary>
    public static class MysqlRunner
    {
        /// <summary>
        /// Returns how many due tasks this call ran. Tasks whose claim fails are skipped and not
        /// counted.
        /// </summary>
        public static int ExecuteDue(SqliteDb db)
        {
            IList<MysqlTaskDto> due = MysqlTaskStore.GetDue(db, DateTime.UtcNow);
            int n = 0;
            for (int i = 0; i < due.Count; i++)
            {
                // 到点时可能被前台「立即执行」抢先跑了，再被本轮捡到，避免重复跑。
                if (!MysqlTaskStore.TryClaim(db, due[i].Id, DateTime.UtcNow)) continue;
                ExecuteOne(db, due[i], "auto");
                n++;
            }
            return n;
        }

        /// <summary>前端「立即执行」。返回给界面显示的结果说明。</summary>
        public static string ExecuteNow(SqliteDb db, long taskId)
        {
            MysqlTaskDto task = MysqlTaskStore.GetById(db, taskId);
            if (task == null) return "任务不存在。";
            if (!MysqlTaskStore.TryClaim(db, task.Id, DateTime.UtcNow))
                return "该任务正在执行，请稍候。";

            // 本层一律「吞掉异常 + 写日志」，所以返回值只能靠日志判 OK/错。
            ExecuteOne(db, task, "manual");

            // The outcome is read back from the newest mysql log entry for this task name, which
            // ExecuteOne's finally block writes.
            LogEntryDto log = LogStore.LatestForTask(db, "mysql", task.Name);
            if (log == null) return "已提交，但没有写到日志。请到「日志 → 数据库备份」查看。";
            return (log.Result == "ok" ? "执行成功。" : "执行失败。") + " " + log.Message;
        }

        public static void ExecuteOne(SqliteDb db, MysqlTaskDto task, string mode)
        {
            // now is taken once and used for the pending decision, the zip names and the recorded
            // run time, so all zips from one run share one timestamp.
            DateTime now = DateTime.UtcNow;
            var notes = new StringBuilder();
            // ok becomes true only after delivery and Finish succeed. distFailed marks a delivery
            // failure that Finish has already mailed.
            bool ok = false;
            bool distFailed = false;
            var zips = new List<string>();

            try
            {
                MysqlInstanceDto instance = MysqlInstanceStore.GetById(db, task.InstanceId);
                if (instance == null)
                {
                    throw new InvalidOperationException("实例不存在。");
                }

                AppSettingsDto set = SettingsStore.Get(db);
                string bakRoot = AppPaths.BackupDirectoryOrThrow(set.BakPath);
                Directory.CreateDirectory(bakRoot);

                IList<string> dbs = ResolveDatabases(instance, task);
                if (dbs.Count == 0)
                {
                    throw new InvalidOperationException("没有可备份的用户库。");
                }

                notes.Append("库 ").Append(dbs.Count).Append(" 个。");

                // 条件指纹：库名（已排序）+ 压缩级别 + 密码哈希。库一变、设置一变整单重打。
                var keys = new string[dbs.Count];
                for (int i = 0; i < dbs.Count; i++) keys[i] = dbs[i];
                // Ordinal sorting fixes the order of names in the snapshot and the order in which
                // databases are dumped, whatever order the server lists them in.
                Array.Sort(keys, StringComparer.Ordinal);
                string pwHash = SourceFingerprint.PasswordHash(set.ZipPassword);
                var snap = new DatabaseSnapshot
                {
                    InstanceId = task.InstanceId,
                    DbNames = keys,
                    ZipLevel = set.ZipLevel,
                    PasswordSha256 = pwHash,
                };

                PendingRecord record = PendingBackup.Parse(task.PendingJson);
                // The stored record and the current snapshot go to DecideDatabase along with
                // File.Exists. Its result says whether to keep the record, which items to replace
                // and whether to start a new cycle.
                PendingDecision dec = PendingBackup.DecideDatabase(record, snap, now, File.Exists);

                bool needsUpload = task.DoNetwork || task.DoFtp || task.DoCloud;
                if (!dec.Reuse)
                {
                    // If deleting the replaced zips fails, the run stops before those items are
                    // dropped from the record.
                    if (!PendingFiles.DeleteReplacements(dec.Replace, notes))
                        throw new InvalidOperationException("删除未传完的包失败，已中止。");
                    record = PendingBackup.RemoveItems(record, dec.Replace);
                    if (dec.ResetCycle)
                    {
                        record = new PendingRecord
                        {
                            InstanceId = task.InstanceId,
                            DbNames = keys,
                            CycleUntilUtc = PendingBackup.CycleUntil(task.CycleKind, task.CycleInterval, now),
                            Items = new PendingItem[0],
                        };
                    }
                    // Saving here makes the stored record reflect the trimmed or reset state
                    // before any dump begins.
                    string json = PendingBackup.ToJson(record);
                    MysqlTaskStore.SavePending(db, task.Id, json);
                    task.PendingJson = json;
                }

                // 每个库一个 zip；没传完的复用。
                string work = null;
                for (int i = 0; i < keys.Length; i++)
                {
                    string dbName = keys[i];
                    PendingItem existing = FindItem(record, dbName);
                    // A pending item is reused only if its zip is still on disk. Otherwise the
                    // database is dumped again.
                    if (existing != null && File.Exists(existing.ZipPath))
                    {
                        notes.Append(" 沿用未传完的包 ").Append(Path.GetFileName(existing.ZipPath));
                        zips.Add(existing.ZipPath);
                        continue;
                    }

                    // The work folder is created on first need, so a run that reuses every zip
                    // never creates it.
                    if (work == null) work = PrepareWorkDir(bakRoot);

                    string sqlFile = Path.Combine(work, SafeFile(dbName) + ".sql");
                    // A leftover .sql from an earlier run is removed, so DumpDatabase's existence
                    // and size check sees only this run's output.
                    if (File.Exists(sqlFile)) File.Delete(sqlFile);
                    MysqlConnect.DumpDatabase(instance, dbName, sqlFile);

                    // A NameFlags value of 0 falls back to the flag value 191.
                    int flags = set.NameFlags == 0 ? 191 : set.NameFlags;
                    NameParts names = NameParts.FromFlags(flags);
                    string folder = BackupNaming.MssqlFolder(bakRoot, set.SoftwareId,
                        task.Name, instance.Name, names);
                    string packed = Path.Combine(folder,
                        BackupNaming.MssqlZipName(set.SoftwareId, task.Name, dbName, now, names));
                    // A failed Pack deletes the partly written zip and rethrows, so no
                    // half-written archive is recorded for reuse.
                    try
                    {
                        ZipPacker.Pack(new List<SourceFile>
                        {
                            new SourceFile { FullPath = sqlFile, RelativePath = Path.GetFileName(sqlFile) },
                        }, packed, set.ZipPassword, set.ZipLevel);
                    }
                    catch (Exception)
                    {
                        PendingFiles.TryDeleteZip(packed);
                        throw;
                    }
                    zips.Add(packed);
                    // The .sql is deleted only after packing succeeds. A failed dump or pack
                    // leaves it in the work folder.
                    TryDelete(sqlFile);

                    notes.Append(" ").Append(dbName).Append("→").Append(Path.GetFileName(packed));

                    var item = new PendingItem
                    {
                        Key = dbName,
                        ZipPath = packed,
                        Fingerprint = "",
                        ZipLevel = set.ZipLevel,
                        PasswordSha256 = pwHash,
                    };
                    PendingBackup.Upsert(record, item);
                    // Saving after each zip keeps finished zips in the record if a later database
                    // fails.
                    if (needsUpload)
                    {
                        string json = PendingBackup.ToJson(record);
                        MysqlTaskStore.SavePending(db, task.Id, json);
                        task.PendingJson = json;
                    }
                }

                if (!needsUpload)
                {
                    MysqlTaskStore.SavePending(db, task.Id, null);
                    task.PendingJson = null;
                }

                // 传输逐个 zip 处理。单个失败不影响其余；失败的留在 pending 下次重传。
                bool allSent = true;
                if (needsUpload)
                {
                    // Every item in the record is uploaded, including ones reused from an earlier
                    // run. The callback saves the record whenever UploadItem invokes it, so
                    // progress made during the upload is stored.
                    PendingItem[] items = record.Items ?? new PendingItem[0];
                    for (int i = 0; i < items.Length; i++)
                    {
                        bool good = PendingFiles.UploadItem(db, items[i],
                            task.DoNetwork, task.DoFtp, task.DoCloud, task.CloudProvider,
                            "mysql", task.Name, notes,
                            delegate
                            {
                                string j = PendingBackup.ToJson(record);
                                MysqlTaskStore.SavePending(db, task.Id, j);
                                task.PendingJson = j;
                            });
                        if (!good) allSent = false;
                    }
                }

                // Finish mails a failed delivery itself, so the catch below does not mail it again;
                // the notes already hold the details.
                distFailed = !allSent;
                if (!DistChannel.Finish(db, task.DoEmail, task.DoDeleteNow, task.Name, zips,
                                        allSent, notes))
                {
                    throw new InvalidOperationException("已启用的网络/FTP/云/邮件未全部成功。");
                }
                // Pending state is cleared only after Finish succeeds. A failed delivery therefore
                // leaves the record for the next run to retry.
                MysqlTaskStore.SavePending(db, task.Id, null);
                task.PendingJson = null;
                ok = true;
            }
            catch (Exception ex)
            {
                notes.Append(" 失败：").Append(ex.Message);
                // Finish already mailed any delivery failure, so only other failures send a result
                // mail here. The SMTP settings are read again for the send.
                if (!distFailed && MailUtil.ShouldSend(SettingsStore.GetXfer<SmtpSettingsDto>(db, "smtp"),
                        task.DoEmail, false))
                {
                    try
                    {
                        MailUtil.SendResult(SettingsStore.GetXfer<SmtpSettingsDto>(db, "smtp"),
                            task.Name, false, notes.ToString());
                    }
                    catch { /* 邮件失败不影响落日志 */ }
                }
            }
            finally
            {
                // MarkResult and the log entry run on success and failure alike. An empty mode is
                // logged as auto.
                MysqlTaskStore.MarkResult(db, task, ok, now);
                LogStore.Add(db, "mysql", string.IsNullOrEmpty(mode) ? "auto" : mode,
                    ok ? "ok" : "error", task.Name, notes.ToString());
            }
        }

        private static PendingItem FindItem(PendingRecord record, string dbName)
        {
            if (record == null || record.Items == null) return null;
            for (int i = 0; i < record.Items.Length; i++)
            {
                PendingItem it = record.Items[i];
                // Keys match by ordinal comparison, with null treated as an empty string.
                if (it != null && string.Equals(it.Key ?? "", dbName ?? "", StringComparison.Ordinal)) return it;
            }
            return null;
        }

        private static IList<string> ResolveDatabases(MysqlInstanceDto instance, MysqlTaskDto task)
        {
            IList<string> all = MysqlConnect.ListUserDatabases(instance);
            // DatabaseScope.Pick chooses from the listed user databases by the task's scope and
            // selection, with IsSystemDb passed in as the exclusion test.
            return DatabaseScope.Pick(all, task.DbScope, task.SelectedDbs, MysqlConnect.IsSystemDb);
        }

        private static string PrepareWorkDir(string bakRoot)
        {
            // 临时 sql 与备份文件同盘：10GB 库拷到系统盘会跟备份规则争空间，也容易撑爆 C 盘。
            string work = Path.Combine(bakRoot, "_mysql_work");
            Directory.CreateDirectory(work);
            return work;
        }

        private static string SafeFile(string name)
        {
            char[] bad = Path.GetInvalidFileNameChars();
            string s = name ?? "db";
            // Each invalid file-name character becomes an underscore, so "a/b" becomes "a_b". A
            // null name becomes "db".
            for (int i = 0; i < bad.Length; i++) s = s.Replace(bad[i], '_');
            return s;
        }

        private static void TryDelete(string path)
        {
            // Only IOException is ignored, so a leftover .sql does not fail a backup that
            // otherwise completed.
            try { if (!string.IsNullOrEmpty(path) && File.Exists(path)) File.Delete(path); }
            catch (IOException) { }
        }
    }
}
