using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ICSharpCode.SharpZipLib.Zip;
using NorviZo.Contracts.Dto;
using NorviZo.Core.Store;
using NorviZo.MySql;
using Xunit;

namespace NorviZo.Tests
{
    /// <summary>MySQL jobs against the MariaDB that stubs/mysql/start.sh runs on 127.0.0.1:3306.</summary>
    public class MysqlTests
    {
        /// <summary>
        /// Copies the two client executables into the root only when missing, because File.Copy
        /// throws on an existing file and a test may add several instances. The password goes to
        /// Insert separately from the DTO, and the record is read back so the caller gets its
        /// assigned Id.
        /// </summary>
        private static MysqlInstanceDto AddInstance(TestRoot t, string password, string user = "norvizo")
        {
            // The install folder holds the client programs, as MysqlConnect expects; here the stand-ins built into bin/.
            foreach (var exe in new[] { "mysqldump.exe", "mysql.exe" })
            {
                var dest = Path.Combine(t.Root, exe);
                if (!File.Exists(dest)) File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe), dest);
            }
            var id = MysqlInstanceStore.Insert(t.Db, new MysqlInstanceDto
            {
                Name = "local",
                Server = "127.0.0.1",
                Port = 3306,
                Username = user,
                TimeoutSeconds = 10,
                Enabled = true
            }, password);
            return MysqlInstanceStore.GetById(t.Db, id);
        }

        /// <summary>
        /// Builds a daily task (interval 1) on the given instance. The scope defaults to
        /// "selected", and the selected list is passed through as raw text so tests can feed mixed
        /// separators.
        /// </summary>
        private static long AddTask(TestRoot t, MysqlInstanceDto instance, string selected, DateTime next, string scope = "selected")
        {
            return MysqlTaskStore.Insert(t.Db, new MysqlTaskDto
            {
                Name = "shop-dbs",
                InstanceId = instance.Id,
                Enabled = true,
                DbScope = scope,
                SelectedDbs = selected,
                CycleKind = "day",
                CycleInterval = 1,
                NextRunUtc = next
            });
        }

        /// <summary>
        /// Opens a connection per call, so no session state such as the current database carries
        /// over between calls; MakeDb relies on this one command accepting several statements.
        /// </summary>
        private static void Sql(MysqlInstanceDto instance, string sql)
        {
            using (var c = MysqlConnect.Open(instance))
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = sql;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Reads only the first column of each row, converted to a string, in server order.
        /// </summary>
        private static List<string> Rows(MysqlInstanceDto instance, string sql)
        {
            var list = new List<string>();
            using (var c = MysqlConnect.Open(instance))
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = sql;
                using (var rd = cmd.ExecuteReader())
                    while (rd.Read()) list.Add(Convert.ToString(rd.GetValue(0)));
            }
            return list;
        }

        /// <summary>Makes a database with a table holding the given item, returning its name (unique unless given).</summary>
        private static string MakeDb(MysqlInstanceDto instance, string item, string name = null)
        {
            // Without a name, this yields "nz_" plus 10 hex characters from a new Guid. The item
            // is spliced into a quoted literal unescaped, so callers pass plain words.
            name = name ?? "nz_" + Guid.NewGuid().ToString("N").Substring(0, 10);
            Sql(instance, "CREATE DATABASE `" + name + "`; CREATE TABLE `" + name + "`.goods (id INT PRIMARY KEY, item VARCHAR(40));" +
                          "INSERT INTO `" + name + "`.goods VALUES (1, '" + item + "');");
            return name;
        }

        private static void Drop(MysqlInstanceDto instance, params string[] names)
        {
            // IF EXISTS lets cleanup name databases a test may never have created.
            foreach (var n in names) Sql(instance, "DROP DATABASE IF EXISTS `" + n + "`");
        }

        private static string SqlInside(string zip)
        {
            using (var z = new ZipFile(zip))
            {
                // Each database gets its own zip with exactly one entry. Returning the entry name,
                // a newline and the text lets one StartsWith check both the file name and the
                // dump.
                Assert.Equal(1, (int)z.Count);
                using (var r = new StreamReader(z.GetInputStream(z[0])))
                    return z[0].Name + "\n" + r.ReadToEnd();
            }
        }

        [Fact]
        public void ExecuteNow_dumps_each_selected_user_database_into_its_own_zip_logs_and_reschedules()
        {
            using (var t = new TestRoot())
            {
                var inst = AddInstance(t, "norvizo-test");
                var a = MakeDb(inst, "apple");
                var b = MakeDb(inst, "banana");
                try
                {
                    // The list mixes ", ", a full-width comma and ";" and adds the system
                    // databases mysql and information_schema. Only two zips are expected, so the
                    // runner splits on all these separators and skips system names.
                    var id = AddTask(t, inst, a + ", mysql，" + b + ";information_schema", DateTime.UtcNow.AddHours(1));

                    var reply = MysqlRunner.ExecuteNow(t.Db, id);

                    Assert.StartsWith("执行成功。", reply);
                    // OrderBy puts false before true, so the path not containing b's name (a's
                    // zip) comes first.
                    var zips = Directory.GetFiles(t.Bak, "*.zip", SearchOption.AllDirectories).OrderBy(z => z.Contains(b)).ToArray();
                    Assert.Equal(2, zips.Length);
                    var first = SqlInside(zips[0]);
                    Assert.StartsWith(a + ".sql\n", first);
                    Assert.Contains("'apple'", first);
                    Assert.Contains("'banana'", SqlInside(zips[1]));
                    var log = LogStore.List(t.Db, "mysql", 10).Single();
                    Assert.Equal("ok", log.Result);
                    var task = MysqlTaskStore.GetById(t.Db, id);
                    Assert.Equal(1, task.RunCount);
                    // A one-day cycle moves the next run roughly 24 hours ahead; 23 leaves slack
                    // for run time.
                    Assert.True(task.NextRunUtc > DateTime.UtcNow.AddHours(23));
                    Assert.Null(task.PendingJson);
                    Assert.Contains(TaskScheduleStore.GetUpcoming(t.Db, 5), i => i.Kind == "mysql" && i.Id == id);

                    // A name differing only in case is its own database, dumped into its own zip.
                    MakeDb(inst, "coconut", a.ToUpperInvariant());
                    // Scope "all" with an empty selection dumps every user database. The reply
                    // names each one as " name→", so a and its upper-case twin must both appear.
                    var all = MysqlRunner.ExecuteNow(t.Db, AddTask(t, inst, "", DateTime.UtcNow.AddHours(1), "all"));
                    Assert.Contains(" " + a + "→", all);
                    Assert.Contains(" " + a.ToUpperInvariant() + "→", all);
                }
                finally
                {
                    // Dropping the upper-case name here covers the case where the test fails
                    // before creating it.
                    Drop(inst, a, b, a.ToUpperInvariant());
                }
            }
        }

        [Fact]
        public void A_due_task_whose_login_fails_logs_the_servers_message_and_retries_later()
        {
            using (var t = new TestRoot())
            {
                var inst = AddInstance(t, "wrong");
                // A next run one minute in the past makes the task due immediately.
                var id = AddTask(t, inst, "anything", DateTime.UtcNow.AddMinutes(-1));

                Assert.Equal(1, MysqlRunner.ExecuteDue(t.Db));

                var log = LogStore.List(t.Db, "mysql", 10).Single();
                Assert.Equal("error", log.Result);
                Assert.Contains("Access denied", log.Message);
                var task = MysqlTaskStore.GetById(t.Db, id);
                // After a failure, the task is pushed about five minutes out; the 4–6 minute
                // window absorbs clock drift during the run.
                Assert.InRange(task.NextRunUtc.Value, DateTime.UtcNow.AddMinutes(4), DateTime.UtcNow.AddMinutes(6));
                // The rescheduled task is no longer due, so a second pass runs nothing.
                Assert.Equal(0, MysqlRunner.ExecuteDue(t.Db));
            }
        }

        [Fact]
        public void Restore_from_the_tasks_zip_brings_the_rows_back_replaces_on_request_and_refuses_a_system_target()
        {
            using (var t = new TestRoot())
            {
                var inst = AddInstance(t, "norvizo-test");
                var src = MakeDb(inst, "cherry");
                var target = src + "_r";
                try
                {
                    MysqlRunner.ExecuteNow(t.Db, AddTask(t, inst, src, DateTime.UtcNow.AddHours(1)));
                    var zip = Directory.GetFiles(t.Bak, "*.zip", SearchOption.AllDirectories).Single();

                    // With replace set to false, the restore goes into a new database named src
                    // plus "_r". The reply names the target.
                    Assert.Equal("已恢复到库「" + target + "」。", MysqlRestore.Restore(inst, zip, null, target, false));
                    Assert.Equal(new[] { "cherry" }, Rows(inst, "SELECT item FROM `" + target + "`.goods"));

                    // An extra table in the target shows that restoring with replace set to true
                    // rebuilds the database rather than merging into it.
                    Sql(inst, "CREATE TABLE `" + target + "`.extra (id INT)");
                    MysqlRestore.Restore(inst, zip, null, target, true);
                    Assert.Equal(new[] { "goods" }, Rows(inst, "SHOW TABLES FROM `" + target + "`"));

                    // "MySQL" in mixed case is refused, so the system-name check ignores case. Row
                    // 182 confirms mysql.user survived the attempt.
                    var ex = Assert.Throws<InvalidOperationException>(() => MysqlRestore.Restore(inst, zip, null, "MySQL", true));
                    Assert.Equal("拒绝恢复到系统库：MySQL", ex.Message);
                    Assert.Contains("user", Rows(inst, "SHOW TABLES FROM mysql"));
                }
                finally
                {
                    Drop(inst, src, target);
                }
            }
        }

        [Fact]
        public void Test_reports_the_version_or_the_servers_refusal_and_the_list_leaves_out_system_databases()
        {
            using (var t = new TestRoot())
            {
                var inst = AddInstance(t, "norvizo-test");
                var name = MakeDb(inst, "date");
                try
                {
                    var ok = MysqlConnect.Test(inst);
                    Assert.StartsWith("连接成功。 ", ok);
                    // The reply must carry the server's own VERSION() text.
                    Assert.Contains(Rows(inst, "SELECT VERSION()")[0], ok);

                    var bad = MysqlConnect.Test(AddInstance(t, "wrong"));
                    Assert.StartsWith("连接失败：", bad);
                    Assert.Contains("Access denied for user 'norvizo'", bad);

                    var dbs = MysqlConnect.ListUserDatabases(inst);
                    Assert.Contains(name, dbs);
                    // Names are lowered before the lookup, so SystemNames is compared in lower
                    // case.
                    Assert.DoesNotContain(dbs, d => MysqlConnect.SystemNames.Contains(d.ToLowerInvariant()));

                    // An account with rights on its own database alone still connects.
                    Sql(inst, "CREATE USER 'nz_own'@'127.0.0.1' IDENTIFIED BY 'own-pw'; GRANT ALL ON `" + name + "`.* TO 'nz_own'@'127.0.0.1'");
                    Assert.StartsWith("连接成功。", MysqlConnect.Test(AddInstance(t, "own-pw", "nz_own")));
                }
                finally
                {
                    Drop(inst, name);
                    Sql(inst, "DROP USER IF EXISTS 'nz_own'@'127.0.0.1'");
                }
            }
        }
    }
}
