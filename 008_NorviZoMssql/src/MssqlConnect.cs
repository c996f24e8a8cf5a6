/*
 * Wraps SQL Server access for one configured instance: it builds a connection string (SQL login
 * with a decrypted password, otherwise Windows integrated security), opens connections to master,
 * and runs a version check, database listing, backups and restores. Each public operation opens
 * its own connection through Open and disposes it before returning, so the stored password is
 * decrypted again on every call. Restores read the backup's file list, choose data and log
 * directories from server properties, and build MOVE clauses so every restored file is named after
 * the target database. IsSystemDb is the single gate that hides system databases from listings and
 * refuses them as backup sources or restore targets. Names and paths go into T-SQL text after
 * bracket-quoting or doubling single quotes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using NorviZo.Contracts.Dto;
using NorviZo.Core.Security;

namespace NorviZo.Mssql
{
    public static class MssqlConnect
    {
        /// <summary>
        /// IsSystemDb compares against these without regard to case, so "MSDB" and "TempDb" match
        /// too.
        /// </summary>
        public static readonly string[] SystemNames = { "master", "model", "msdb", "tempdb", "distribution" };

        public static bool IsSystemDb(string name)
        {
            // A null or empty name counts as a system name, so it is skipped or refused like one;
            // BackupDatabase(null) throws here instead of sending an empty name to the server.
            if (string.IsNullOrEmpty(name)) return true;
            for (int i = 0; i < SystemNames.Length; i++)
            {
                if (string.Equals(name, SystemNames[i], StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        public static string BuildConnectionString(MssqlInstanceDto instance, string passwordPlain)
        {
            string server = instance != null && !string.IsNullOrEmpty(instance.Server) ? instance.Server : "localhost";
            // The port is added in SqlClient's "host,port" form only when the server text has no
            // comma yet: "db01" with Port 1433 becomes "db01,1433", while "db01,1500" stays as it
            // is and Port is ignored.
            if (instance != null && instance.Port > 0 && server.IndexOf(',') < 0)
                server = server + "," + instance.Port.ToString();

            // ConnectTimeout falls back to 30 seconds for any value below 1, including 0, which
            // SqlClient would otherwise read as waiting without limit.
            var b = new SqlConnectionStringBuilder
            {
                DataSource = server,
                InitialCatalog = "master",
                ConnectTimeout = instance != null && instance.TimeoutSeconds >= 1 ? instance.TimeoutSeconds : 30
            };

            // Only the exact lowercase "sql" selects SQL authentication; null, "SQL" or any other
            // value uses integrated security, and the password argument is then not used.
            if (instance != null && instance.AuthKind == "sql")
            {
                b.IntegratedSecurity = false;
                b.UserID = instance.Username ?? "";
                b.Password = passwordPlain ?? "";
            }
            else
            {
                b.IntegratedSecurity = true;
            }
            return b.ConnectionString;
        }

        public static string ResolvePassword(MssqlInstanceDto instance)
        {
            // Returns null for integrated security, which BuildConnectionString ignores on that
            // path; the protected password is decrypted each time it is needed and is not cached.
            if (instance == null || instance.AuthKind != "sql") return null;
            return SecretBox.Unprotect(instance.PasswordProtected);
        }

        public static string Test(MssqlInstanceDto instance)
        {
            try
            {
                using (var conn = Open(instance))
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT @@VERSION";
                    var ver = Convert.ToString(cmd.ExecuteScalar());
                    return "连接成功。" + (string.IsNullOrEmpty(ver) ? "" : " " + FirstLine(ver));
                }
            }
            catch (Exception ex)
            {
                return "连接失败：" + ex.Message;
            }
        }

        public static IList<string> ListUserDatabases(MssqlInstanceDto instance)
        {
            var list = new List<string>();
            using (var conn = Open(instance))
            using (var cmd = conn.CreateCommand())
            {
                // state = 0 keeps only online databases, so offline or restoring ones are never
                // offered; system names are then removed on the client side.
                cmd.CommandText = "SELECT name FROM sys.databases WHERE state = 0 ORDER BY name";
                using (var r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        var name = r.GetString(0);
                        if (!IsSystemDb(name)) list.Add(name);
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// The caller owns the returned, already-open connection and must dispose it; every caller
        /// in this class wraps it in a using block.
        /// </summary>
        public static SqlConnection Open(MssqlInstanceDto instance)
        {
            var conn = new SqlConnection(BuildConnectionString(instance, ResolvePassword(instance)));
            conn.Open();
            return conn;
        }

        public static void BackupDatabase(MssqlInstanceDto instance, string dbName, string bakFile)
        {
            if (IsSystemDb(dbName))
                throw new InvalidOperationException("拒绝备份系统库：" + dbName);
            using (var conn = Open(instance))
            using (var cmd = conn.CreateCommand())
            {
                // A CommandTimeout of 0 removes the client-side limit, since a large backup can
                // run well past the default 30 seconds.
                cmd.CommandTimeout = 0;
                cmd.CommandType = CommandType.Text;
                // INIT overwrites any backup sets already in the target file, and COPY_ONLY keeps
                // this backup out of the server's regular backup sequence.
                cmd.CommandText = "BACKUP DATABASE " + QuoteName(dbName) +
                                  " TO DISK = N'" + (bakFile ?? "").Replace("'", "''") +
                                  "' WITH INIT, COPY_ONLY";
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Doubling ']' keeps the name a single identifier: "a]b" becomes "[a]]b]", and null
        /// becomes "[]".
        /// </summary>
        public static string QuoteName(string name)
        {
            return "[" + (name ?? "").Replace("]", "]]") + "]";
        }

        /// <summary>用备份文件恢复为库。</summary>
        public static void RestoreDatabase(MssqlInstanceDto instance, string bakFile, string targetDb, bool replaceExisting)
        {
            // The file must exist as seen from this machine; the same path text is then passed to
            // the server, which opens it from its own side.
            if (string.IsNullOrWhiteSpace(bakFile) || !File.Exists(bakFile))
                throw new FileNotFoundException("找不到 .bak 文件。", bakFile);
            // The name is trimmed before the checks and the restore, so "  Sales " restores as
            // "Sales".
            targetDb = (targetDb ?? "").Trim();
            if (targetDb.Length == 0)
                throw new InvalidOperationException("请填写目标库名。");
            if (IsSystemDb(targetDb))
                throw new InvalidOperationException("拒绝恢复到系统库：" + targetDb);

            using (var conn = Open(instance))
            {
                // FILELISTONLY lists every logical file in the backup; an empty list stops the
                // restore before anything on the server is changed.
                var files = ListBakFiles(conn, bakFile);
                if (files.Count == 0)
                    throw new InvalidOperationException("无法读取备份文件列表。");

                string dataDir, logDir;
                ReadDefaultPaths(conn, out dataDir, out logDir);
                var move = new System.Text.StringBuilder();
                // Each logical file gets its own MOVE so that physical names come from the target
                // and do not collide with the source database's files. With target "Sales" and
                // file types D, L, D the files become Sales.mdf in the data directory, Sales_1.ldf
                // in the log directory and Sales_2.mdf in the data directory. The index suffix
                // keeps every name unique, and any type other than L is treated as data.
                for (int i = 0; i < files.Count; i++)
                {
                    var file = files[i];
                    var logical = file.LogicalName;
                    var type = file.Type ?? "D";
                    string ext = string.Equals(type, "L", StringComparison.OrdinalIgnoreCase) ? ".ldf" : ".mdf";
                    string dir = string.Equals(type, "L", StringComparison.OrdinalIgnoreCase) ? logDir : dataDir;
                    string physical = Path.Combine(dir, SafeFile(targetDb) + (i == 0 ? "" : "_" + i) + ext);
                    if (move.Length > 0) move.Append(", ");
                    move.Append("MOVE N'").Append(logical.Replace("'", "''")).Append("' TO N'")
                        .Append(physical.Replace("'", "''")).Append("'");
                }

                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandTimeout = 0;
                    // SINGLE_USER with ROLLBACK IMMEDIATE disconnects other sessions so the
                    // replacing restore can get exclusive access; this is skipped when the
                    // database does not exist yet.
                    if (replaceExisting && DatabaseExists(conn, targetDb))
                    {
                        cmd.CommandText = "ALTER DATABASE " + QuoteName(targetDb) + " SET SINGLE_USER WITH ROLLBACK IMMEDIATE";
                        cmd.ExecuteNonQuery();
                    }
                    // RECOVERY brings the restored database online, and REPLACE lets the restore
                    // overwrite an existing database. The MOVE list is never empty at this point,
                    // because an empty file list has already thrown.
                    string with = "RECOVERY, " + (move.Length > 0 ? move.ToString() : "");
                    if (replaceExisting) with = "REPLACE, " + with;
                    cmd.CommandText = "RESTORE DATABASE " + QuoteName(targetDb) + " FROM DISK = N'" +
                                      bakFile.Replace("'", "''") + "' WITH " + with;
                    try
                    {
                        cmd.ExecuteNonQuery();
                    }
                    finally
                    {
                        if (replaceExisting)
                        {
                            // Runs whether or not the restore succeeded, so a failed restore does not
                            // leave the database single-user; a failure here is swallowed so it does
                            // not hide the restore's own outcome.
                            try
                            {
                                cmd.CommandText = "ALTER DATABASE " + QuoteName(targetDb) + " SET MULTI_USER";
                                cmd.ExecuteNonQuery();
                            }
                            catch (SqlException) { }
                        }
                    }
                }
            }
        }

        private static bool DatabaseExists(SqlConnection conn, string dbName)
        {
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT COUNT(1) FROM sys.databases WHERE name = @n";
                cmd.Parameters.AddWithValue("@n", dbName);
                // The parameter matches the name exactly, so names holding brackets or quotes need
                // no escaping here.
                return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
            }
        }

        /// <summary>
        /// The data and log directories are chosen in three steps: the instance default paths, then
        /// the directory of master's primary data file (database_id 1, type 0), and finally a fixed
        /// default path. The log directory follows the data directory when it is still unset.
        /// </summary>
        private static void ReadDefaultPaths(SqlConnection conn, out string dataPath, out string logPath)
        {
            dataPath = null; logPath = null;
            // SQL2012+：实例默认数据 / 日志目录
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT CONVERT(nvarchar(260), SERVERPROPERTY('InstanceDefaultDataPath')), " +
                                  "CONVERT(nvarchar(260), SERVERPROPERTY('InstanceDefaultLogPath'))";
                using (var r = cmd.ExecuteReader())
                {
                    if (r.Read())
                    {
                        dataPath = r.IsDBNull(0) ? null : r.GetString(0);
                        logPath = r.IsDBNull(1) ? null : r.GetString(1);
                    }
                }
            }
            if (string.IsNullOrWhiteSpace(dataPath) || string.IsNullOrWhiteSpace(logPath))
            {
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT TOP 1 physical_name FROM master.sys.master_files WHERE database_id = 1 AND type = 0";
                    var mdf = Convert.ToString(cmd.ExecuteScalar()) ?? "";
                    string dir = Path.GetDirectoryName(mdf);
                    if (string.IsNullOrWhiteSpace(dataPath)) dataPath = dir;
                    if (string.IsNullOrWhiteSpace(logPath)) logPath = dir;
                }
            }
            if (string.IsNullOrWhiteSpace(dataPath))
                dataPath = @"C:\Program Files\Microsoft SQL Server\MSSQL\DATA";
            if (string.IsNullOrWhiteSpace(logPath))
                logPath = dataPath;
        }

        /// <summary>
        /// Holds just the two FILELISTONLY columns that the MOVE builder needs.
        /// </summary>
        private sealed class BakFileRow
        {
            public string LogicalName;
            public string Type;
        }

        private static IList<BakFileRow> ListBakFiles(SqlConnection conn, string bakFile)
        {
            var list = new List<BakFileRow>();
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandTimeout = 0;
                cmd.CommandText = "RESTORE FILELISTONLY FROM DISK = N'" + bakFile.Replace("'", "''") + "'";
                using (var r = cmd.ExecuteReader())
                {
                    // The columns are found by name, so extra columns in the server's result set
                    // do not shift their positions.
                    int iLogical = r.GetOrdinal("LogicalName");
                    int iType = r.GetOrdinal("Type");
                    while (r.Read())
                        list.Add(new BakFileRow { LogicalName = r.GetString(iLogical), Type = r.GetString(iType) });
                }
            }
            return list;
        }

        /// <summary>
        /// Every character that is invalid in a file name becomes '_', so "a:b" becomes "a_b"; null
        /// gives "db".
        /// </summary>
        private static string SafeFile(string name)
        {
            var bad = Path.GetInvalidFileNameChars();
            string s = name ?? "db";
            for (int i = 0; i < bad.Length; i++) s = s.Replace(bad[i], '_');
            return s;
        }

        private static string FirstLine(string text)
        {
            int i = text.IndexOf('\n');
            // Trim also strips the '\r' left before the '\n' when the text has Windows line
            // endings.
            return i < 0 ? text.Trim() : text.Substring(0, i).Trim();
        }
    }
}
