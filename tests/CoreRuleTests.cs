/*
 * Checks core rules that need no cloud: upgrading an old database schema, protection of stored
 * secrets, schedule and time-window arithmetic, the reuse decision for pending database zips,
 * cleanup of zips that failed channels left, the per-task run lock and the device id kept in a
 * file. Most tests work inside a TestRoot and call the stores' static methods with its Db. The
 * schema test instead builds its own SQLite file in a temporary folder and opens it with SqliteDb.
 * ScheduleCalculator, WindowClock and PendingBackup are called directly with fixed dates.
 */
using System;
using System.Data.SQLite;
using System.IO;
using NorviZo.Contracts.Dto;
using NorviZo.Core;
using NorviZo.Core.Backup;
using NorviZo.Core.Data;
using NorviZo.Core.Device;
using NorviZo.Core.Schedule;
using NorviZo.Core.Store;
using Xunit;

namespace NorviZo.Tests
{
    public class CoreRuleTests
    {
        [Fact]
        public void Opening_a_database_of_the_first_schema_adds_the_missing_columns_once()
        {
            // A GUID in the folder name keeps runs apart, so an earlier run's file never gets in
            // the way.
            var dir = Path.Combine(Path.GetTempPath(), "norvizo-old-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var file = Path.Combine(dir, "old.db");
            using (var c = new SQLiteConnection("Data Source=" + file))
            {
                c.Open();
                using (var cmd = c.CreateCommand())
                {
                    // Only the settings and file_tasks tables exist here, with one row each and
                    // none of the later columns such as pending_json, name flags, zip level or log
                    // retention.
                    cmd.CommandText = @"CREATE TABLE settings (id INTEGER PRIMARY KEY, bak_path TEXT NOT NULL, software_id TEXT NOT NULL,
                        local_retain_days INTEGER NOT NULL DEFAULT 7, purge_time TEXT NOT NULL DEFAULT '00:30', updated_utc TEXT NOT NULL);
                        INSERT INTO settings (id, bak_path, software_id, updated_utc) VALUES (1, '', 'old', '2024-01-01T00:00:00Z');
                        CREATE TABLE file_tasks (id INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT NOT NULL, enabled INTEGER NOT NULL DEFAULT 1,
                        source_kind TEXT NOT NULL DEFAULT 'local', source_path TEXT NOT NULL, retry_minutes INTEGER NOT NULL DEFAULT 5,
                        sort_order INTEGER NOT NULL DEFAULT 0, cycle_kind TEXT NOT NULL DEFAULT 'day', cycle_interval INTEGER NOT NULL DEFAULT 1,
                        next_run_utc TEXT, last_run_utc TEXT, run_count INTEGER NOT NULL DEFAULT 0, do_network INTEGER NOT NULL DEFAULT 0,
                        do_ftp INTEGER NOT NULL DEFAULT 0, do_cloud INTEGER NOT NULL DEFAULT 0, cloud_provider TEXT,
                        do_delete_now INTEGER NOT NULL DEFAULT 0, do_email INTEGER NOT NULL DEFAULT 0, post_program TEXT,
                        run_lock_utc TEXT, created_utc TEXT NOT NULL);
                        INSERT INTO file_tasks (name, source_path, created_utc) VALUES ('old task', 'C:\data', '2024-01-01T00:00:00Z');";
                    cmd.ExecuteNonQuery();
                }
            }
            try
            {
                // The first opening upgrades the file. The second opening runs the upgrade again
                // over columns that now exist, and it must succeed and leave the data as it was.
                using (new SqliteDb(file)) { }
                using (var db = new SqliteDb(file))
                {
                    var s = SettingsStore.Get(db);
                    Assert.Equal("old", s.SoftwareId);
                    // 191, 5 and 30 are the values the added columns give the existing settings
                    // row, while its old software_id survives.
                    Assert.Equal(191, s.NameFlags);
                    Assert.Equal(5, s.ZipLevel);
                    Assert.Equal(30, s.LogRetainDays);
                    Assert.Null(FileTaskStore.List(db)[0].PendingJson);
                    // The media table was absent in the old file, so it must be created, and a new
                    // row reads back with TamperPending false.
                    MediaStore.Insert(db, new MediaRecordDto { SerialNumber = "S1", DiskSignature = "D1", CapacityGb = 64 });
                    Assert.False(MediaStore.List(db)[0].TamperPending);
                }
            }
            finally
            {
                // Releasing pooled SQLite connections closes their handles on the file so the
                // folder can be deleted; a delete that still fails is ignored.
                SQLiteConnection.ClearAllPools();
                try { Directory.Delete(dir, true); } catch (IOException) { }
            }
        }

        [Fact]
        public void Secrets_are_stored_protected_and_read_back()
        {
            using (var t = new TestRoot())
            {
                var s = SettingsStore.Get(t.Db);
                s.ZipPassword = "zip-secret";
                s.Theme = "tormedor";
                SettingsStore.Save(t.Db, s);
                SettingsStore.SaveXfer(t.Db, "ftp", new FtpSettingsDto { Host = "h", Password = "ftp-secret" });
                CloudAccountStore.Save(t.Db, new CloudAccountDto { Provider = "baidu", RefreshToken = "rt-secret", TokenExpiryUtc = new DateTime(2030, 1, 2, 3, 4, 5, DateTimeKind.Utc) });

                // Joins the raw stored text of the three protected columns. None of it may contain
                // "secret", so the zip password, FTP password and refresh token are not stored as
                // written.
                var raw = Convert.ToString(t.Db.ExecuteScalar("SELECT zip_password_protected FROM settings"))
                    + t.Db.ExecuteScalar("SELECT fields_protected FROM xfer_accounts")
                    + t.Db.ExecuteScalar("SELECT fields_protected FROM cloud_accounts");
                Assert.DoesNotContain("secret", raw);
                var back = SettingsStore.Get(t.Db);
                Assert.Equal("zip-secret", back.ZipPassword);
                // Theme is saved beside the secrets and must come back unchanged, while
                // LockPassword, never set, reads back as null.
                Assert.Equal("tormedor", back.Theme);
                Assert.Null(back.LockPassword);
                Assert.Equal("ftp-secret", SettingsStore.GetXfer<FtpSettingsDto>(t.Db, "ftp").Password);
                var account = CloudAccountStore.Get(t.Db, "baidu");
                Assert.Equal("rt-secret", account.RefreshToken);
                // The expiry is compared after ToUniversalTime, so the check holds whatever
                // DateTimeKind the store returns.
                Assert.Equal(new DateTime(2030, 1, 2, 3, 4, 5, DateTimeKind.Utc), account.TokenExpiryUtc.Value.ToUniversalTime());
            }
        }

        [Fact]
        public void Schedule_rules_step_each_cycle_and_once_disables_after_success()
        {
            var at = new DateTime(2026, 1, 31, 2, 0, 0, DateTimeKind.Utc);
            // From 31 January 02:00: 15 minutes, 2 hours and 3 days add directly, and 2 weeks is
            // 14 days.
            Assert.Equal(at.AddMinutes(15), ScheduleCalculator.NextAfter("minute", 15, at));
            Assert.Equal(at.AddHours(2), ScheduleCalculator.NextAfter("hour", 2, at));
            Assert.Equal(at.AddDays(3), ScheduleCalculator.NextAfter("day", 3, at));
            Assert.Equal(at.AddDays(14), ScheduleCalculator.NextAfter("week", 2, at));
            // One month from 31 January ends on 28 February at the same time of day, because
            // February 2026 has no 31st.
            Assert.Equal(new DateTime(2026, 2, 28, 2, 0, 0, DateTimeKind.Utc), ScheduleCalculator.NextAfter("month", 1, at));
            // A one-time cycle has no next run.
            Assert.Null(ScheduleCalculator.NextAfter("once", 1, at));
            // Validate returns a message for an unknown kind, an interval of 0 and a one-time
            // cycle with no time, and null for a valid one-time cycle.
            Assert.NotNull(ScheduleCalculator.Validate("yearly", 1, at));
            Assert.NotNull(ScheduleCalculator.Validate("day", 0, at));
            Assert.NotNull(ScheduleCalculator.Validate("once", 1, null));
            Assert.Null(ScheduleCalculator.Validate("once", 1, at));

            using (var t = new TestRoot())
            {
                var source = t.MakeSource("src", "a.txt", "a");
                var id = FileBackupTests.AddTask(t, "one", source);
                var task = FileTaskStore.GetById(t.Db, id);
                task.CycleKind = "once";
                FileTaskStore.Update(t.Db, task);

                // After a successful run the one-time task is switched off and has no next run.
                FileBackupRunner.ExecuteNow(t.Db, id);

                task = FileTaskStore.GetById(t.Db, id);
                Assert.False(task.Enabled);
                Assert.Null(task.NextRunUtc);
            }
        }

        [Fact]
        public void Window_rules_cross_midnight()
        {
            var day = new DateTime(2026, 3, 10);
            // The window 22:00–06:00 crosses midnight: 23:00 and 05:00 are inside, while 06:00
            // itself is outside, so the end is exclusive.
            Assert.True(WindowClock.IsInWindow(day.AddHours(23), "22:00", "06:00"));
            Assert.True(WindowClock.IsInWindow(day.AddHours(5), "22:00", "06:00"));
            Assert.False(WindowClock.IsInWindow(day.AddHours(6), "22:00", "06:00"));
            Assert.False(WindowClock.IsInWindow(day.AddHours(23), "08:00", "18:00"));
            // From 23:00 the window ends at 06:00 the next day. From 07:00, outside the window,
            // the result is 06:00 that same morning, the end of the window that started the
            // evening before.
            Assert.Equal(day.AddDays(1).AddHours(6), WindowClock.WindowEndLocal(day.AddHours(23), "22:00", "06:00"));
            Assert.Equal(day.AddHours(6), WindowClock.WindowEndLocal(day.AddHours(7), "22:00", "06:00"));
            // From 07:00 the next start is 22:00 the same day. From 23:00, already inside, it is
            // 22:00 the next day.
            Assert.Equal(day.AddHours(22), WindowClock.NextWindowStartLocal(day.AddHours(7), "22:00", "06:00"));
            Assert.Equal(day.AddDays(1).AddHours(22), WindowClock.NextWindowStartLocal(day.AddHours(23), "22:00", "06:00"));
            // A window whose start equals its end and an hour of 25 are both rejected with a
            // message.
            Assert.NotNull(WindowClock.Validate("22:00", "22:00"));
            Assert.NotNull(WindowClock.Validate("25:00", "06:00"));
            Assert.Null(WindowClock.Validate("22:00", "06:00"));
        }

        [Fact]
        public void Database_decision_keeps_the_zips_still_there_and_replaces_the_missing()
        {
            var now = new DateTime(2026, 5, 1, 0, 0, 0, DateTimeKind.Utc);
            // The record lists its databases as "b", "a" and the snapshot as "a", "b"; the reuse
            // result below shows that order does not matter.
            var record = new PendingRecord
            {
                InstanceId = 3,
                DbNames = new[] { "b", "a" },
                CycleUntilUtc = PendingBackup.CycleUntil("day", 1, now),
                Items = new[]
                {
                    new PendingItem { Key = "a", ZipPath = "/x/a.zip", ZipLevel = 5, PasswordSha256 = "" },
                    new PendingItem { Key = "b", ZipPath = "/x/b.zip", ZipLevel = 5, PasswordSha256 = "" }
                }
            };
            var snap = new DatabaseSnapshot { InstanceId = 3, DbNames = new[] { "a", "b" }, ZipLevel = 5, PasswordSha256 = "" };

            // Only /x/a.zip still exists, so item a is kept, item b is replaced and the record as
            // a whole is not reused.
            var partial = PendingBackup.DecideDatabase(record, snap, now.AddHours(1), p => p == "/x/a.zip");
            Assert.False(partial.Reuse);
            Assert.Equal("a", partial.Keep[0].Key);
            Assert.Equal("b", partial.Replace[0].Key);

            // With every zip present and the time still inside the one-day cycle, the record is
            // reused whole.
            Assert.True(PendingBackup.DecideDatabase(record, snap, now.AddHours(1), p => true).Reuse);
            // Two days later the cycle that CycleUntil set has ended, so the cycle resets and both
            // items are replaced.
            var late = PendingBackup.DecideDatabase(record, snap, now.AddDays(2), p => true);
            Assert.True(late.ResetCycle);
            Assert.Equal(2, late.Replace.Length);
            // A snapshot with a different zip level matches no item, so nothing is kept.
            snap.ZipLevel = 9;
            Assert.Empty(PendingBackup.DecideDatabase(record, snap, now, p => true).Keep);

            // A name differing from another only in case is its own database, with its own item.
            PendingBackup.Upsert(record, new PendingItem { Key = "A", ZipPath = "/x/A.zip" });
            Assert.Equal(3, record.Items.Length);
        }

        [Fact]
        public void A_changed_source_repacks_and_deletes_the_zip_a_failed_channel_left()
        {
            using (var t = new TestRoot())
            {
                // The task turns on FTP, and its first run fails with the packed zip left in the
                // pending record.
                var source = t.MakeSource("src", "a.txt", "one");
                var id = FileBackupTests.AddTask(t, "ftp task", source);
                var task = FileTaskStore.GetById(t.Db, id);
                task.DoFtp = true;
                FileTaskStore.Update(t.Db, task);

                Assert.StartsWith("执行失败。", FileBackupRunner.ExecuteNow(t.Db, id));
                var first = PendingBackup.Parse(FileTaskStore.GetById(t.Db, id).PendingJson).Items[0].ZipPath;
                Assert.True(File.Exists(first));

                // Changing the source makes the second run delete that leftover zip and pack
                // again, and the reply reports both.
                File.WriteAllText(Path.Combine(source, "a.txt"), "changed content");
                var repacked = FileBackupRunner.ExecuteNow(t.Db, id);
                Assert.Contains("已删除未传完的包：" + first, repacked);
                Assert.Contains("源或压缩设置已变", repacked);
            }
        }

        [Fact]
        public void Deleting_a_task_first_deletes_the_zips_a_channel_still_waits_for()
        {
            using (var t = new TestRoot())
            {
                var zip = Path.Combine(t.Bak, "waiting.zip");
                File.WriteAllText(zip, "zip");
                // A ".yxypart" file next to the unsent zip must be deleted along with it.
                File.WriteAllText(zip + ".yxypart", "part");
                var sent = Path.Combine(t.Bak, "sent.zip");
                File.WriteAllText(sent, "zip");
                // Item a has not reached FTP; item b has, as FtpOk marks.
                var id = MssqlTaskStore.Insert(t.Db, new MssqlTaskDto { Name = "db", InstanceId = 1, CycleKind = "day", CycleInterval = 1, DoFtp = true });
                MssqlTaskStore.SavePending(t.Db, id, PendingBackup.ToJson(new PendingRecord
                {
                    Items = new[] { new PendingItem { Key = "a", ZipPath = zip }, new PendingItem { Key = "b", ZipPath = sent, FtpOk = true } }
                }));

                // Delete returns null here. It removes the unsent zip and its part file, leaves
                // the sent zip in place and removes the task row.
                Assert.Null(MssqlTaskStore.Delete(t.Db, id));

                Assert.False(File.Exists(zip));
                Assert.False(File.Exists(zip + ".yxypart"));
                Assert.True(File.Exists(sent));
                Assert.Null(MssqlTaskStore.GetById(t.Db, id));
            }
        }

        [Fact]
        public void The_run_lock_lets_one_claimant_win_until_the_result_or_a_stale_lock()
        {
            using (var t = new TestRoot())
            {
                var id = FileBackupTests.AddTask(t, "locked", t.MakeSource("src", "a.txt", "a"));
                var now = DateTime.UtcNow;

                // The first claim wins. A second claim at the same time fails, a manual run
                // reports the task busy, and GetDue lists nothing even a day later.
                Assert.True(FileTaskStore.TryClaim(t.Db, id, now));
                Assert.False(FileTaskStore.TryClaim(t.Db, id, now));
                Assert.Equal("该任务正在执行，请稍候。", FileBackupRunner.ExecuteNow(t.Db, id));
                Assert.Empty(FileTaskStore.GetDue(t.Db, now.AddDays(1)));
                // After TaskRunLock.StaleHours + 1 hours the lock counts as stale and a new claim
                // succeeds.
                Assert.True(FileTaskStore.TryClaim(t.Db, id, now.AddHours(TaskRunLock.StaleHours + 1)));

                // Recording a result releases the lock, so a claim at the original time succeeds
                // again.
                FileTaskStore.MarkResult(t.Db, FileTaskStore.GetById(t.Db, id), true, now);
                Assert.True(FileTaskStore.TryClaim(t.Db, id, now));
            }
        }

        [Fact]
        public void A_missing_device_id_file_makes_a_new_id_and_otherwise_the_row_follows_the_file()
        {
            using (var t = new TestRoot())
            {
                bool created;
                // The first call creates an id, and a repeat call returns the same one with
                // created false.
                var first = DeviceIdStore.GetOrCreate(t.Db, out created).DeviceId;
                Assert.True(created);
                Assert.Equal(first, DeviceIdStore.GetOrCreate(t.Db, out created).DeviceId);
                Assert.False(created);

                // Once the file is gone, a new and different id is created and written back to the
                // file.
                File.Delete(AppPaths.DeviceIdFile);
                var second = DeviceIdStore.GetOrCreate(t.Db, out created).DeviceId;
                Assert.True(created);
                Assert.NotEqual(first, second);
                Assert.Equal(second, File.ReadAllText(AppPaths.DeviceIdFile));

                // When the file holds another value, that value wins, the call reports nothing
                // created and the database row is updated to match the file.
                File.WriteAllText(AppPaths.DeviceIdFile, "from-file");
                Assert.Equal("from-file", DeviceIdStore.GetOrCreate(t.Db, out created).DeviceId);
                Assert.False(created);
                Assert.Equal("from-file", t.Db.ExecuteScalar("SELECT device_id FROM device_id WHERE id=1"));
            }
        }
    }
}
