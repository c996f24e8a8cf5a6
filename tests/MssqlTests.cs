/*
 * Tests the SQL Server backup, restore and connection code against MssqlStub, a local server
 * holding three user databases. Setup owns both the TestRoot and the server and disposes the
 * server first. Each test adds tasks or instances through Setup, runs MssqlRunner, MssqlRestore or
 * MssqlConnect, and then checks the zips under the backup root, the task state, the pending-upload
 * JSON and the server's data folder.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using ICSharpCode.SharpZipLib.Zip;
using NorviZo.Contracts.Dto;
using NorviZo.Core.Backup;
using NorviZo.Core.Store;
using NorviZo.Mssql;
using Stubs.Mssql;
using Xunit;

namespace NorviZo.Tests
{
    public class MssqlTests
    {
        /// <summary>A fresh install folder, a SQL Server stand-in holding Sales, Hr and Ops, and an instance on it.</summary>
        private sealed class Setup : IDisposable
        {
            public readonly TestRoot T = new TestRoot();
            public readonly MssqlStub Server;
            public readonly MssqlInstanceDto Instance;

            public Setup()
            {
                // Port 0 is passed in and the port actually used is read back from Server.Port in
                // AddInstance. The sa login and its password here are what instances must use to
                // connect.
                Server = new MssqlStub(0, Path.Combine(T.Root, "mssql"), "sa", "Pw-1");
                Server.Start();
                foreach (var db in new[] { "Sales", "Hr", "Ops" }) Server.AddDatabase(db);
                Instance = AddInstance("inst1", "Pw-1");
            }

            public MssqlInstanceDto AddInstance(string name, string password)
            {
                // The password is passed as a separate argument apart from the DTO, and the
                // instance is read back by id so callers hold the stored values.
                var id = MssqlInstanceStore.Insert(T.Db, new MssqlInstanceDto
                {
                    Name = name, Server = "127.0.0.1", Port = Server.Port, AuthKind = "sql", Username = "sa", TimeoutSeconds = 5, Enabled = true
                }, password);
                return MssqlInstanceStore.GetById(T.Db, id);
            }

            /// <summary>
            /// scope is the DbScope value, "selected" or "user" in these tests, and selected is the
            /// raw text of the database list.
            /// </summary>
            public long AddTask(string name, string scope, string selected, bool doFtp = false)
            {
                return MssqlTaskStore.Insert(T.Db, new MssqlTaskDto
                {
                    Name = name, InstanceId = Instance.Id, Enabled = true, DbScope = scope, SelectedDbs = selected,
                    CycleKind = "day", CycleInterval = 1, NextRunUtc = DateTime.UtcNow.AddHours(1), DoFtp = doFtp
                });
            }

            /// <summary>
            /// Stops the server before the test root is removed, since the server's data folder
            /// lives under that root.
            /// </summary>
            public void Dispose()
            {
                Server.Dispose();
                T.Dispose();
            }
        }

        [Fact]
        public void Selected_scope_zips_each_chosen_user_database_into_the_instance_folder_and_all_scope_takes_every_one()
        {
            using (var s = new Setup())
            {
                var settings = SettingsStore.Get(s.T.Db);
                settings.NameFlags = NameParts.FileTask | NameParts.DirInstance | NameParts.DirTask;
                SettingsStore.Save(s.T.Db, settings);
                // The list mixes a full-width comma, a semicolon, a space and lower case. The run
                // still finds Sales and Hr and leaves out master, giving two zips.
                var id = s.AddTask("nightly", "selected", "sales，master; Hr");

                var reply = MssqlRunner.ExecuteNow(s.T.Db, id);

                Assert.StartsWith("执行成功。", reply);
                var dir = Path.Combine(s.T.Bak, "inst1", "nightly");
                // With DirInstance and DirTask the files go in Bak/inst1/nightly, each named
                // task_database.zip; the listing is sorted so that file order does not matter.
                Assert.Equal(new[] { "nightly_Hr.zip", "nightly_Sales.zip" }, Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(n => n));
                using (var z = new ZipFile(Path.Combine(dir, "nightly_Sales.zip")))
                    Assert.Equal("Sales.bak", z[0].Name);
                Assert.Single(LogStore.List(s.T.Db, "mssql", 10));
                var task = MssqlTaskStore.GetById(s.T.Db, id);
                Assert.Equal(1, task.RunCount);
                Assert.True(task.NextRunUtc > DateTime.UtcNow.AddHours(23));
                // A run with nothing left to send keeps no pending upload.
                Assert.Null(task.PendingJson);

                // Scope user takes all three user databases.
                Assert.StartsWith("执行成功。", MssqlRunner.ExecuteNow(s.T.Db, s.AddTask("all", "user", null)));
                Assert.Equal(3, Directory.GetFiles(Path.Combine(s.T.Bak, "inst1", "all")).Length);
                // Choosing only system databases leaves nothing to back up, so the run fails.
                var onlySystem = MssqlRunner.ExecuteNow(s.T.Db, s.AddTask("sys", "selected", "master,msdb"));
                Assert.StartsWith("执行失败。", onlySystem);
                Assert.EndsWith("失败：没有可备份的用户库。", onlySystem);
            }
        }

        [Fact]
        public void A_failed_ftp_send_keeps_the_zip_pending_and_the_next_run_sends_it_without_backing_up_again()
        {
            using (var s = new Setup())
            {
                var id = s.AddTask("ship", "selected", "Sales", doFtp: true);

                // No FTP settings are saved, so the send fails and the zip is kept as a pending
                // item on the task.
                var first = MssqlRunner.ExecuteNow(s.T.Db, id);

                Assert.StartsWith("执行失败。", first);
                Assert.Contains("FTP 失败：未配置 FTP。", first);
                var zip = PendingBackup.Parse(MssqlTaskStore.GetById(s.T.Db, id).PendingJson).Items.Single().ZipPath;
                Assert.True(File.Exists(zip));
                // Without its data file the stand-in can no longer back Sales up, so only a reused zip gets past.
                File.Delete(Path.Combine(s.Server.DataDir, "Sales.mdf"));

                var second = MssqlRunner.ExecuteNow(s.T.Db, id);

                // The second run reuses the pending zip, named in its reply, instead of backing up
                // again. It fails FTP again and keeps the same path pending; each run adds a log
                // row.
                Assert.Contains("沿用未传完的包 " + Path.GetFileName(zip), second);
                Assert.Contains("FTP 失败：未配置 FTP。", second);
                Assert.Equal(zip, PendingBackup.Parse(MssqlTaskStore.GetById(s.T.Db, id).PendingJson).Items.Single().ZipPath);
                Assert.Equal(2, LogStore.List(s.T.Db, "mssql", 10).Count);
            }
        }

        [Fact]
        public void Restore_from_a_backup_zip_makes_a_new_database_and_refuses_system_existing_and_unreadable_sources()
        {
            using (var s = new Setup())
            {
                Assert.StartsWith("执行成功。", MssqlRunner.ExecuteNow(s.T.Db, s.AddTask("nightly", "selected", "Sales")));
                var zip = Directory.GetFiles(s.T.Bak, "*.zip", SearchOption.AllDirectories).Single();

                // Restoring under a new name creates Sales2 with the same data file content as
                // Sales.
                Assert.Equal("已恢复到库「Sales2」。", MssqlRestore.Restore(s.Instance, zip, null, "Sales2", false));

                Assert.Contains("Sales2", MssqlConnect.ListUserDatabases(s.Instance));
                var mdf = File.ReadAllText(Path.Combine(s.Server.DataDir, "Sales.mdf"));
                Assert.Equal(mdf, File.ReadAllText(Path.Combine(s.Server.DataDir, "Sales2.mdf")));
                // System databases are refused before anything reaches the server.
                var system = Assert.Throws<InvalidOperationException>(() => MssqlRestore.Restore(s.Instance, zip, null, "msdb", false));
                Assert.Equal("拒绝恢复到系统库：msdb", system.Message);
                // Restoring over an existing database throws unless the last argument is true,
                // which then replaces Hr.
                var taken = Assert.Throws<SqlException>(() => MssqlRestore.Restore(s.Instance, zip, null, "Hr", false));
                Assert.Contains("existing 'Hr' database", taken.Message);
                Assert.Equal("已恢复到库「Hr」。", MssqlRestore.Restore(s.Instance, zip, null, "Hr", true));
                Assert.Equal(mdf, File.ReadAllText(Path.Combine(s.Server.DataDir, "Hr.mdf")));
                // A directory at Ops_1.ldf in the data folder makes the restore of Ops throw. The
                // test then checks that Ops is not left in the server's SingleUser set.
                Directory.CreateDirectory(Path.Combine(s.Server.DataDir, "Ops_1.ldf"));
                Assert.Throws<SqlException>(() => MssqlRestore.Restore(s.Instance, zip, null, "Ops", true));
                Assert.DoesNotContain("Ops", s.Server.SingleUser);
                var bad = Path.Combine(s.T.Root, "bad.bak");
                File.WriteAllText(bad, "not a backup");
                // A file that is not a backup is refused with an SQL error from the server.
                var unreadable = Assert.Throws<SqlException>(() => MssqlRestore.Restore(s.Instance, bad, null, null, false));
                Assert.Contains("incorrectly formed", unreadable.Message);
            }
        }

        [Fact]
        public void Test_reports_the_server_version_or_the_servers_login_failure()
        {
            using (var s = new Setup())
            {
                // A good login replies with the success prefix followed by the server's version
                // text.
                Assert.StartsWith("连接成功。 SQL Server stand-in", MssqlConnect.Test(s.Instance));

                // A second instance with a wrong password gets the server's login failure message
                // in its reply.
                var reply = MssqlConnect.Test(s.AddInstance("wrong", "nope"));

                Assert.StartsWith("连接失败：", reply);
                Assert.Contains("Login failed for user 'sa'.", reply);
            }
        }
    }
}
