/*
 * Checks the scheduler pass and the daily purge against a throwaway TestRoot database and folder
 * tree. The first test moves one of two file tasks into the past, calls EngineService.Pass once,
 * and reads back run counts and log rows. The second saves purge settings, plants zip files with
 * back-dated write times and an aged log row, and then calls PurgeRunner.ExecuteDue at chosen
 * local clock times to check its once-a-day gate.
 */
using System;
using System.Data.SQLite;
using System.IO;
using NorviZo.Contracts.Dto;
using NorviZo.Core.Backup;
using NorviZo.Core.Store;
using NorviZo.Engine;
using Xunit;

namespace NorviZo.Tests
{
    public class EngineTests
    {
        [Fact]
        public void A_pass_runs_the_due_file_task_and_leaves_the_one_not_yet_due()
        {
            using (var t = new TestRoot())
            {
                var source = t.MakeSource("src", "a.txt", "a");
                // Both tasks come from FileBackupTests.AddTask, which schedules them an hour
                // ahead, so only the task edited below becomes due.
                var due = FileBackupTests.AddTask(t, "due", source);
                var later = FileBackupTests.AddTask(t, "later", source);
                var task = FileTaskStore.GetById(t.Db, due);
                task.NextRunUtc = DateTime.UtcNow.AddMinutes(-1);
                FileTaskStore.Update(t.Db, task);

                EngineService.Pass(t.Db);

                Assert.Equal(1, FileTaskStore.GetById(t.Db, due).RunCount);
                Assert.Equal(0, FileTaskStore.GetById(t.Db, later).RunCount);
                var log = LogStore.LatestForTask(t.Db, "file", "due");
                Assert.Equal("ok", log.Result);
                // The task that never ran has no log row, so LatestForTask returns null for it.
                Assert.Null(LogStore.LatestForTask(t.Db, "file", "later"));
            }
        }

        /// <summary>
        /// Writes a small file and back-dates its last write time by daysOld days. With
        /// LocalRetainDays 7 below, a 10-day file is removed and a 1-day file kept.
        /// </summary>
        private static string Zip(string dir, string name, int daysOld)
        {
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, name);
            File.WriteAllText(path, "zip");
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddDays(-daysOld));
            return path;
        }

        [Fact]
        public void The_purge_runs_once_a_day_at_its_time_on_the_ticked_channels_only()
        {
            using (var t = new TestRoot())
            {
                var s = SettingsStore.Get(t.Db);
                s.PurgeLocal = true;
                s.LocalRetainDays = 7;
                // PurgeNetwork is off, so the 10-day zip on the saved unc share must survive the
                // purge.
                s.PurgeNetwork = false;
                s.PurgeTime = "02:00";
                s.LogRetainDays = 30;
                SettingsStore.Save(t.Db, s);
                var share = Path.Combine(t.Root, "share");
                SettingsStore.SaveXfer(t.Db, "unc", new UncSettingsDto { Path = share });
                var oldLocal = Zip(Path.Combine(t.Bak, "task"), "old.zip", 10);
                var newLocal = Zip(Path.Combine(t.Bak, "task"), "new.zip", 1);
                var oldShare = Zip(share, "old.zip", 10);
                LogStore.Add(t.Db, "file", "auto", "ok", "old", "old row");
                // Back-dates every log row to 40 days, past LogRetainDays 30, so the purge deletes
                // it.
                t.Db.Execute("UPDATE logs SET created_utc=@u", new SQLiteParameter("@u", DateTime.UtcNow.AddDays(-40).ToString("o")));
                var today = DateTime.Today;

                // 01:00 today is before PurgeTime 02:00, so nothing runs and the old zip stays.
                Assert.False(PurgeRunner.ExecuteDue(t.Db, today.AddHours(1)));
                Assert.True(File.Exists(oldLocal));

                Assert.True(PurgeRunner.ExecuteDue(t.Db, today.AddHours(3)));
                Assert.False(File.Exists(oldLocal));
                Assert.True(File.Exists(newLocal));
                Assert.True(File.Exists(oldShare));
                Assert.Null(LogStore.LatestForTask(t.Db, "file", "old"));
                Assert.Contains("本地删除过期包 1 个。", LogStore.List(t.Db, "purge", 1)[0].Message);
                Assert.True(SettingsStore.Get(t.Db).LastPurgeUtc.HasValue);

                Zip(Path.Combine(t.Bak, "task"), "again.zip", 10);
                // The purge already ran today, so 05:00 returns false even with a new 10-day zip
                // waiting; 03:00 on the next day runs again.
                Assert.False(PurgeRunner.ExecuteDue(t.Db, today.AddHours(5)));
                Assert.True(PurgeRunner.ExecuteDue(t.Db, today.AddDays(1).AddHours(3)));
            }
        }
    }
}
