/*
 * Checks FileBackupRunner.ExecuteNow on a local folder task. A good source yields a
 * password-protected zip under the backup root, one log row, a run count of one and a next run a
 * day ahead. A missing source instead gives a failure reply and a retry about five minutes out,
 * and leaves the task enabled. AddTask is shared with EngineTests.
 */
using System;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;
using NorviZo.Contracts.Dto;
using NorviZo.Core.Backup;
using NorviZo.Core.Store;
using Xunit;

namespace NorviZo.Tests
{
    public class FileBackupTests
    {
        /// <summary>
        /// Inserts an enabled daily task on a local source with NextRunUtc an hour ahead, so a pass
        /// leaves it alone unless a test moves that time back.
        /// </summary>
        internal static long AddTask(TestRoot t, string name, string source)
        {
            return FileTaskStore.Insert(t.Db, new FileTaskDto
            {
                Name = name,
                Enabled = true,
                SourceKind = "local",
                SourcePath = source,
                CycleKind = "day",
                CycleInterval = 1,
                NextRunUtc = DateTime.UtcNow.AddHours(1)
            });
        }

        [Fact]
        public void ExecuteNow_packs_a_password_zip_named_by_the_settings_logs_and_reschedules()
        {
            using (var t = new TestRoot())
            {
                var source = t.MakeSource("src", "a.txt", "alpha", "sub/b.txt", "beta");
                var settings = SettingsStore.Get(t.Db);
                settings.ZipPassword = "pw1";
                // With the FileTask and DirTask flags the package lands at Bak/docs/docs.zip, as
                // asserted below.
                settings.NameFlags = NameParts.FileTask | NameParts.DirTask;
                SettingsStore.Save(t.Db, settings);
                var id = AddTask(t, "docs", source);

                var reply = FileBackupRunner.ExecuteNow(t.Db, id);

                Assert.StartsWith("执行成功。", reply);
                var zip = Path.Combine(t.Bak, "docs", "docs.zip");
                Assert.True(File.Exists(zip), reply);
                using (var z = new ZipFile(zip))
                {
                    Assert.Equal(2, (int)z.Count);
                    // Entry 0 is encrypted; the password must be set on the ZipFile before an
                    // entry's stream can be read.
                    Assert.True(z[0].IsCrypted);
                    z.Password = "pw1";
                    using (var r = new StreamReader(z.GetInputStream(z.GetEntry("sub/b.txt"))))
                        Assert.Equal("beta", r.ReadToEnd());
                }
                Assert.Single(LogStore.List(t.Db, "file", 10));
                var counts = TaskScheduleStore.GetHomeCounts(t.Db);
                // The array order is task count, executed count, manual log count, auto log count;
                // a run through ExecuteNow counts as manual.
                Assert.Equal(new[] { 1, 1, 1, 0 }, new[] { counts.FileTaskCount, counts.FileExecutedCount, counts.ManualLogCount, counts.AutoLogCount });
                var task = FileTaskStore.GetById(t.Db, id);
                Assert.Equal(1, task.RunCount);
                // CycleKind day with interval 1 moves the next run about 24 hours out, hence the
                // 23-hour lower bound.
                Assert.True(task.NextRunUtc > DateTime.UtcNow.AddHours(23));
            }
        }

        [Fact]
        public void ExecuteNow_with_a_missing_source_fails_with_its_message_and_a_retry_time()
        {
            using (var t = new TestRoot())
            {
                var id = AddTask(t, "gone", Path.Combine(t.Root, "missing"));

                var reply = FileBackupRunner.ExecuteNow(t.Db, id);

                Assert.StartsWith("执行失败。", reply);
                Assert.Contains("源目录不存在。", reply);
                var task = FileTaskStore.GetById(t.Db, id);
                // A failed run is retried about five minutes later; the four-to-six-minute range
                // allows for time passing during the test.
                Assert.InRange(task.NextRunUtc.Value, DateTime.UtcNow.AddMinutes(4), DateTime.UtcNow.AddMinutes(6));
                Assert.True(task.Enabled);
            }
        }
    }
}
