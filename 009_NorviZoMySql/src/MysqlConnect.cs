/*
 * Builds MySQL connection strings from an instance record, opens connections to check the server
 * version and to list non-system databases, and runs the external mysqldump and mysql clients to
 * export or import one database. Empty or missing settings fall back to localhost, port 3306 and a
 * 30-second timeout, and the dump and restore paths repeat the same defaults. The password comes
 * from ResolvePassword. For the client tools it is written to a per-call temporary option file,
 * which a finally block deletes. RestoreDatabase calls EnsureDatabase before it starts mysql, so
 * the target database exists before the script is piped in.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Text;
using MySqlConnector;
using NorviZo.Contracts.Dto;
using NorviZo.Core;
using NorviZo.Core.Security;

namespace NorviZo.MySql
{
    /// <summary>
    /// 连接串、测试连接、枚举用户库，以及用 mysqldump 导出。
    /// </summary>
    public static class MysqlConnect
    {
        /// <summary>
        /// IsSystemDb compares against these names case-insensitively. Backup and restore refuse
        /// them, and database listings drop them.
        /// </summary>
        public static readonly string[] SystemNames =
            { "information_schema", "mysql", "performance_schema", "sys" };

        public static bool IsSystemDb(string name)
        {
            // A null or empty name counts as a system database, so callers reject it instead of
            // dumping or restoring under a blank name.
            if (string.IsNullOrEmpty(name)) return true;
            for (int i = 0; i < SystemNames.Length; i++)
            {
                if (string.Equals(name, SystemNames[i], StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        public static string BuildConnectionString(MysqlInstanceDto instance, string passwordPlain)
        {
            // A null instance yields Server=localhost, Port=3306, an empty user and a 30-second
            // timeout. A Port or TimeoutSeconds of zero or less also takes the default.
            string server = instance == null || string.IsNullOrEmpty(instance.Server)
                ? "localhost" : instance.Server;
            var builder = new MySqlConnectionStringBuilder
            {
                Server = server,
                Port = (uint)(instance == null || instance.Port <= 0 ? 3306 : instance.Port),
                UserID = instance == null ? "" : (instance.Username ?? ""),
                Password = passwordPlain ?? "",
                ConnectionTimeout = (uint)(instance == null || instance.TimeoutSeconds <= 0
                    ? 30 : instance.TimeoutSeconds),
            };
            return builder.ConnectionString;
        }

        /// <summary>解出明文密码。</summary>
        public static string ResolvePassword(MysqlInstanceDto instance)
        {
            if (instance == null) return null;
            // Callers in this class apply ?? "" to this result where they need text, so a null
            // return becomes an empty password.
            return SecretBox.Unprotect(instance.PasswordProtected);
        }

        /// <summary>测试连接，返回可展示的结果说明。</summary>
        public static string Test(MysqlInstanceDto instance)
        {
            // Errors from opening the connection or running the query become a message string
            // instead of an exception, so the caller can show the result directly.
            try
            {
                using (MySqlConnection c = Open(instance))
                using (MySqlCommand cmd = c.CreateCommand())
                {
                    cmd.CommandText = "SELECT VERSION()";
                    // Convert.ToString turns a null or DBNull scalar into an empty string, and
                    // then no version suffix is appended.
                    string ver = Convert.ToString(cmd.ExecuteScalar());
                    return "连接成功。" + (string.IsNullOrEmpty(ver) ? "" : " " + ver.Trim());
                }
            }
            catch (Exception ex)
            {
                return "连接失败：" + ex.Message;
            }
        }

        /// <summary>枚举用户库（排除系统库）。</summary>
        public static IList<string> ListUserDatabases(MysqlInstanceDto instance)
        {
            var list = new List<string>();
            using (MySqlConnection c = Open(instance))
            using (MySqlCommand cmd = c.CreateCommand())
            {
                cmd.CommandText = "SHOW DATABASES";
                using (MySqlDataReader rd = cmd.ExecuteReader())
                {
                    while (rd.Read())
                    {
                        string db = rd.GetString(0);
                        // Only the first column of each row is read, and IsSystemDb filters out
                        // system and empty names.
                        if (!IsSystemDb(db)) list.Add(db);
                    }
                }
            }
            return list;
        }

        /// <summary>对单个库跑 mysqldump，输出到 sqlFile。</summary>
        public static void DumpDatabase(MysqlInstanceDto instance, string dbName, string sqlFile)
        {
            // The system check runs first, so a null or empty name is rejected before any client
            // lookup or temporary file is created.
            if (IsSystemDb(dbName))
                throw new InvalidOperationException("拒绝备份系统库：" + dbName);

            // FindDump returns null when mysqldump.exe is in none of the install directory, the
            // PATH entries or Program Files\MySQL.
            string dump = FindDump();
            if (dump == null)
                throw new InvalidOperationException("未找到 mysqldump.exe。请安装 MySQL 客户端，或把 mysqldump.exe 放到程序目录。");

            string password = ResolvePassword(instance) ?? "";
            string server = instance == null || string.IsNullOrEmpty(instance.Server)
                ? "localhost" : instance.Server;
            int port = instance == null || instance.Port <= 0 ? 3306 : instance.Port;
            string user = instance == null ? "" : (instance.Username ?? "");

            // 密码用临时 cnf 文件传，避免出现在命令行（任务管理器看得到）。
            string cnf = Path.Combine(Path.GetTempPath(),
                "talnonix-mysql-" + Guid.NewGuid().ToString("N") + ".cnf");
            try
            {
                // The option file carries host, port, user and password. CR and LF are stripped
                // from the password so it cannot break onto a new option line.
                File.WriteAllText(cnf,
                    "[client]\r\n" +
                    "host=" + server + "\r\n" +
                    "port=" + port + "\r\n" +
                    "user=" + user + "\r\n" +
                    "password=" + password.Replace("\r", "").Replace("\n", "") + "\r\n",
                    Encoding.ASCII);

                // Double quotes are removed from dbName so it cannot close its quoted argument.
                // --single-transaction takes a consistent snapshot, --routines and --events add
                // stored routines and events, and --result-file makes mysqldump write the file
                // itself instead of standard output.
                string args = "--defaults-extra-file=\"" + cnf + "\" " +
                              "--single-transaction --routines --events " +
                              "\"" + dbName.Replace("\"", "") + "\" " +
                              "--result-file=\"" + sqlFile + "\"";

                var psi = new ProcessStartInfo
                {
                    FileName = dump,
                    Arguments = args,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardError = true,
                };
                using (Process p = Process.Start(psi))
                {
                    // Standard error is read to the end before WaitForExit, so the child cannot
                    // block on a full error pipe while this process waits.
                    string err = p.StandardError.ReadToEnd();
                    p.WaitForExit();
                    // Success requires exit code 0 and a non-empty result file. Otherwise the
                    // trimmed stderr, or a generic message when stderr is blank, becomes the
                    // exception text.
                    if (p.ExitCode != 0 || !File.Exists(sqlFile) || new FileInfo(sqlFile).Length == 0)
                        throw new InvalidOperationException(string.IsNullOrWhiteSpace(err)
                            ? "mysqldump 失败。" : err.Trim());
                }
            }
            finally
            {
                // An IOException while deleting the option file is ignored, so cleanup does not
                // replace the dump's own outcome.
                try { if (File.Exists(cnf)) File.Delete(cnf); }
                catch (IOException) { }
            }
        }

        /// <summary>
        /// The caller owns the returned open connection. Every caller in this class disposes it
        /// with a using block.
        /// </summary>
        public static MySqlConnection Open(MysqlInstanceDto instance)
        {
            var conn = new MySqlConnection(BuildConnectionString(instance, ResolvePassword(instance)));
            conn.Open();
            return conn;
        }

        private static string FindDump()
        {
            return FindClient("mysqldump.exe");
        }

        private static string FindClient(string fileName)
        {
            // The search checks the install directory first, then each PATH entry in order, then a
            // recursive search under Program Files\MySQL, and the first hit wins. For example,
            // with PATH "C:\tools;;C:\mysql\bin", the empty entry is skipped and
            // C:\mysql\bin\mysqldump.exe is returned if it exists.
            string inApp = Path.Combine(AppPaths.InstallDirectory, fileName);
            if (File.Exists(inApp)) return inApp;

            string path = Environment.GetEnvironmentVariable("PATH") ?? "";
            string[] dirs = path.Split(';');
            for (int i = 0; i < dirs.Length; i++)
            {
                if (string.IsNullOrWhiteSpace(dirs[i])) continue;
                string candidate = Path.Combine(dirs[i].Trim(), fileName);
                if (File.Exists(candidate)) return candidate;
            }

            string mysqlRoot = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.ProgramFiles), "MySQL");
            if (!Directory.Exists(mysqlRoot)) return null;
            // When several copies exist under the MySQL folder, the first one GetFiles returns is
            // used. That order is not sorted here.
            string[] hits = Directory.GetFiles(mysqlRoot, fileName, SearchOption.AllDirectories);
            return hits.Length == 0 ? null : hits[0];
        }

        /// <summary>先建空库，再把导出的 .sql 灌进去。</summary>
        public static void RestoreDatabase(MysqlInstanceDto instance, string sqlFile,
                                           string targetDb, bool replaceExisting)
        {
            if (string.IsNullOrWhiteSpace(sqlFile) || !File.Exists(sqlFile))
                throw new FileNotFoundException("找不到 .sql 文件。", sqlFile);
            // The name is trimmed before the empty and system checks, so " mysql " is refused as a
            // system database.
            targetDb = (targetDb ?? "").Trim();
            if (targetDb.Length == 0)
                throw new InvalidOperationException("请填写目标库名。");
            if (IsSystemDb(targetDb))
                throw new InvalidOperationException("拒绝恢复到系统库：" + targetDb);

            string mysql = FindClient("mysql.exe");
            if (mysql == null)
                throw new InvalidOperationException("未找到 mysql.exe。请安装 MySQL 客户端，或把 mysql.exe 放到程序目录。");

            // The database is prepared before the client starts, because mysql is launched with
            // --database and needs that database to exist.
            EnsureDatabase(instance, targetDb, replaceExisting);

            string password = ResolvePassword(instance) ?? "";
            string server = instance == null || string.IsNullOrEmpty(instance.Server)
                ? "localhost" : instance.Server;
            int port = instance == null || instance.Port <= 0 ? 3306 : instance.Port;
            string user = instance == null ? "" : (instance.Username ?? "");

            string cnf = Path.Combine(Path.GetTempPath(),
                "talnonix-mysql-" + Guid.NewGuid().ToString("N") + ".cnf");
            try
            {
                File.WriteAllText(cnf,
                    "[client]\r\n" +
                    "host=" + server + "\r\n" +
                    "port=" + port + "\r\n" +
                    "user=" + user + "\r\n" +
                    "password=" + password.Replace("\r", "").Replace("\n", "") + "\r\n",
                    Encoding.ASCII);

                // Only the target database goes on the command line. The script itself arrives
                // through standard input.
                string args = "--defaults-extra-file=\"" + cnf + "\" " +
                              "--database \"" + targetDb.Replace("\"", "") + "\"";

                var psi = new ProcessStartInfo
                {
                    FileName = mysql,
                    Arguments = args,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardInput = true,
                    RedirectStandardError = true,
                };
                using (Process p = Process.Start(psi))
                {
                    // The whole .sql file is streamed into mysql's standard input. Closing the
                    // input afterwards marks the end of the script so mysql can finish and exit.
                    using (var src = File.OpenRead(sqlFile))
                    {
                        src.CopyTo(p.StandardInput.BaseStream);
                    }
                    p.StandardInput.Close();
                    string err = p.StandardError.ReadToEnd();
                    p.WaitForExit();
                    // Only the exit code decides success here. The trimmed stderr becomes the
                    // message when it is not blank.
                    if (p.ExitCode != 0)
                        throw new InvalidOperationException(string.IsNullOrWhiteSpace(err)
                            ? "mysql 导入失败。" : err.Trim());
                }
            }
            finally
            {
                try { if (File.Exists(cnf)) File.Delete(cnf); }
                catch (IOException) { }
            }
        }

        /// <summary>
        /// With replaceExisting the database is dropped first, so CREATE makes it empty. Without
        /// it, an existing database is kept and the import runs on top of its contents. Backticks
        /// are doubled to quote the identifier, so a`b becomes `a``b`.
        /// </summary>
        private static void EnsureDatabase(MysqlInstanceDto instance, string targetDb, bool replaceExisting)
        {
            using (MySqlConnection c = Open(instance))
            using (MySqlCommand cmd = c.CreateCommand())
            {
                if (replaceExisting)
                {
                    cmd.CommandText = "DROP DATABASE IF EXISTS `" + targetDb.Replace("`", "``") + "`";
                    cmd.ExecuteNonQuery();
                }
                // New databases get utf8mb4 with utf8mb4_general_ci. IF NOT EXISTS leaves an
                // existing database's character set unchanged.
                cmd.CommandText = "CREATE DATABASE IF NOT EXISTS `" + targetDb.Replace("`", "``") +
                                  "` CHARACTER SET utf8mb4 COLLATE utf8mb4_general_ci";
                cmd.ExecuteNonQuery();
            }
        }
    }
}
