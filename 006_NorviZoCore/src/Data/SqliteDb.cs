/*
 * Wraps one open SQLite connection for the local store. The constructor creates the folder if
 * needed and opens the file with foreign keys on and WAL journaling. It then sets a busy timeout,
 * creates any missing tables and indexes, seeds the single-row settings and license records, and
 * hands itself to SchemaMigrate.Apply. After that, Execute, ExecuteScalar and Query each build a
 * short-lived command on the same connection. UtcNowText and ParseUtc fix the text form of the UTC
 * timestamp columns, and Dispose closes the connection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;

namespace NorviZo.Core.Data
{
    /// <summary>本地 SQLite 库连接与简易 DAO（DataTable 模式，兼容 .NET 4.8）。</summary>
    public sealed class SqliteDb : IDisposable
    {
        /// <summary>
        /// The one connection opened in the constructor and kept open until Dispose. Every helper,
        /// and every caller of Connection, shares it, so it must not be disposed from outside.
        /// </summary>
        private readonly SQLiteConnection _connection;
        private bool _disposed;

        public SqliteDb(string filePath)
        {
            // Rejects null or empty. The thrown ArgumentException has only the parameter name as
            // its message.
            if (string.IsNullOrEmpty(filePath)) throw new ArgumentException("filePath");

            var dir = System.IO.Path.GetDirectoryName(filePath);
            // A bare file name has no directory part, so nothing is created and the file opens
            // relative to the current directory.
            if (!string.IsNullOrEmpty(dir)) System.IO.Directory.CreateDirectory(dir);

            // ForeignKeys turns on foreign key enforcement for this connection. WAL journal mode
            // lets readers go on while a writer is active.
            var builder = new SQLiteConnectionStringBuilder
            {
                DataSource = filePath,
                ForeignKeys = true,
                JournalMode = SQLiteJournalModeEnum.Wal
            };

            _connection = new SQLiteConnection(builder.ToString());
            _connection.Open();

            using (var pragma = _connection.CreateCommand())
            {
                // Waits up to 8000 milliseconds for a lock held by another connection or process
                // before a statement fails with a busy error.
                pragma.CommandText = "PRAGMA busy_timeout=8000;";
                pragma.ExecuteNonQuery();
            }

            using (var cmd = _connection.CreateCommand())
            {
                // Every statement uses IF NOT EXISTS, so running it on an existing file changes
                // nothing. Editing a column list here therefore never reaches a database whose
                // table already exists. The settings, license and device_id tables accept only id
                // 1, and timestamps are stored as text.
                cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS settings (
    id INTEGER PRIMARY KEY CHECK (id = 1),
    bak_path TEXT NOT NULL,
    software_id TEXT NOT NULL,
    local_retain_days INTEGER NOT NULL DEFAULT 7,
    network_retain_days INTEGER NOT NULL DEFAULT 7,
    ftp_retain_days INTEGER NOT NULL DEFAULT 7,
    qiniu_retain_days INTEGER NOT NULL DEFAULT 7,
    baidu_retain_days INTEGER NOT NULL DEFAULT 7,
    purge_local INTEGER NOT NULL DEFAULT 0,
    purge_network INTEGER NOT NULL DEFAULT 0,
    purge_ftp INTEGER NOT NULL DEFAULT 0,
    purge_qiniu INTEGER NOT NULL DEFAULT 0,
    purge_baidu INTEGER NOT NULL DEFAULT 0,
    purge_time TEXT NOT NULL DEFAULT '00:30',
    updated_utc TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS license (
    id INTEGER PRIMARY KEY CHECK (id = 1),
    first_run_utc TEXT NOT NULL,
    account TEXT,
    token_protected TEXT,
    last_validated_utc TEXT
);

CREATE TABLE IF NOT EXISTS device_id (
    id INTEGER PRIMARY KEY CHECK (id = 1),
    device_id TEXT NOT NULL,
    created_utc TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS file_tasks (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    name TEXT NOT NULL,
    enabled INTEGER NOT NULL DEFAULT 1,
    source_kind TEXT NOT NULL DEFAULT 'local',
    source_path TEXT NOT NULL,
    retry_minutes INTEGER NOT NULL DEFAULT 5,
    sort_order INTEGER NOT NULL DEFAULT 0,
    cycle_kind TEXT NOT NULL DEFAULT 'day',
    cycle_interval INTEGER NOT NULL DEFAULT 1,
    next_run_utc TEXT,
    last_run_utc TEXT,
    run_count INTEGER NOT NULL DEFAULT 0,
    do_network INTEGER NOT NULL DEFAULT 0,
    do_ftp INTEGER NOT NULL DEFAULT 0,
    do_cloud INTEGER NOT NULL DEFAULT 0,
    cloud_provider TEXT,
    do_delete_now INTEGER NOT NULL DEFAULT 0,
    do_email INTEGER NOT NULL DEFAULT 0,
            post_program TEXT,
            run_lock_utc TEXT,
            created_utc TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS mssql_instances (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    name TEXT NOT NULL,
    server TEXT NOT NULL DEFAULT 'localhost',
    port INTEGER NOT NULL DEFAULT 0,
    auth_kind TEXT NOT NULL DEFAULT 'windows',
    username TEXT,
    password_protected TEXT,
    timeout_seconds INTEGER NOT NULL DEFAULT 30,
    enabled INTEGER NOT NULL DEFAULT 1,
    created_utc TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS mssql_tasks (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    name TEXT NOT NULL,
    instance_id INTEGER NOT NULL,
    enabled INTEGER NOT NULL DEFAULT 1,
    db_scope TEXT NOT NULL DEFAULT 'user',
    selected_dbs TEXT,
    retry_minutes INTEGER NOT NULL DEFAULT 5,
    sort_order INTEGER NOT NULL DEFAULT 0,
    cycle_kind TEXT NOT NULL DEFAULT 'day',
    cycle_interval INTEGER NOT NULL DEFAULT 1,
    next_run_utc TEXT,
    last_run_utc TEXT,
    run_count INTEGER NOT NULL DEFAULT 0,
    do_network INTEGER NOT NULL DEFAULT 0,
    do_ftp INTEGER NOT NULL DEFAULT 0,
    do_cloud INTEGER NOT NULL DEFAULT 0,
    cloud_provider TEXT,
    do_delete_now INTEGER NOT NULL DEFAULT 0,
    do_email INTEGER NOT NULL DEFAULT 0,
    run_lock_utc TEXT,
    created_utc TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS mysql_instances (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    name TEXT NOT NULL,
    server TEXT NOT NULL DEFAULT 'localhost',
    port INTEGER NOT NULL DEFAULT 3306,
    username TEXT,
    password_protected TEXT,
    timeout_seconds INTEGER NOT NULL DEFAULT 30,
    enabled INTEGER NOT NULL DEFAULT 1,
    created_utc TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS mysql_tasks (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    name TEXT NOT NULL,
    instance_id INTEGER NOT NULL,
    enabled INTEGER NOT NULL DEFAULT 1,
    db_scope TEXT NOT NULL DEFAULT 'user',
    selected_dbs TEXT,
    retry_minutes INTEGER NOT NULL DEFAULT 5,
    sort_order INTEGER NOT NULL DEFAULT 0,
    cycle_kind TEXT NOT NULL DEFAULT 'day',
    cycle_interval INTEGER NOT NULL DEFAULT 1,
    next_run_utc TEXT,
    last_run_utc TEXT,
    run_count INTEGER NOT NULL DEFAULT 0,
    do_network INTEGER NOT NULL DEFAULT 0,
    do_ftp INTEGER NOT NULL DEFAULT 0,
    do_cloud INTEGER NOT NULL DEFAULT 0,
    cloud_provider TEXT,
    do_delete_now INTEGER NOT NULL DEFAULT 0,
    do_email INTEGER NOT NULL DEFAULT 0,
    run_lock_utc TEXT,
    created_utc TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS media (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    serial_number TEXT NOT NULL,
    disk_signature TEXT NOT NULL,
    capacity_gb INTEGER NOT NULL,
    volume_guid TEXT,
    registered_utc TEXT NOT NULL,
    last_seen_utc TEXT
);

CREATE TABLE IF NOT EXISTS media_tasks (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    name TEXT NOT NULL,
    media_id INTEGER NOT NULL,
    enabled INTEGER NOT NULL DEFAULT 1,
    source_path TEXT,
    target_folder TEXT NOT NULL DEFAULT '用心云循备',
    window_start TEXT NOT NULL,
    window_end TEXT NOT NULL,
    wait_minutes INTEGER NOT NULL DEFAULT 30,
    retain_versions INTEGER NOT NULL DEFAULT 7,
    retain_days INTEGER NOT NULL DEFAULT 7,
    conflict_mode TEXT NOT NULL DEFAULT 'overwrite',
    isolate_after INTEGER NOT NULL DEFAULT 1,
    isolate_level INTEGER NOT NULL DEFAULT 2,
    use_sha256 INTEGER NOT NULL DEFAULT 0,
    cycle_kind TEXT NOT NULL DEFAULT 'day',
    cycle_interval INTEGER NOT NULL DEFAULT 1,
    next_run_utc TEXT,
    last_run_utc TEXT,
    run_count INTEGER NOT NULL DEFAULT 0,
    created_utc TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS cloud_accounts (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    provider TEXT NOT NULL,
    enabled INTEGER NOT NULL DEFAULT 0,
    fields_protected TEXT,
    created_utc TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS xfer_accounts (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    kind TEXT NOT NULL,
    fields_protected TEXT,
    created_utc TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS logs (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    type TEXT NOT NULL,
    mode TEXT NOT NULL DEFAULT 'auto',
    result TEXT NOT NULL,
    message TEXT,
    task_name TEXT,
    created_utc TEXT NOT NULL
);

CREATE INDEX IF NOT EXISTS ix_logs_created ON logs(created_utc);
CREATE INDEX IF NOT EXISTS ix_file_tasks_next ON file_tasks(next_run_utc);
CREATE INDEX IF NOT EXISTS ix_mssql_tasks_next ON mssql_tasks(next_run_utc);
CREATE INDEX IF NOT EXISTS ix_mysql_tasks_next ON mysql_tasks(next_run_utc);
CREATE INDEX IF NOT EXISTS ix_media_tasks_next ON media_tasks(next_run_utc);
";
                cmd.ExecuteNonQuery();
            }

            // Seeding needs the tables created just above. SchemaMigrate.Apply then gets the
            // opened and seeded instance.
            EnsureSingletonRows();
            SchemaMigrate.Apply(this);
        }

        /// <summary>打开默认库并确保表结构存在。</summary>
        public static SqliteDb OpenDefault()
        {
            // Creates the app directories first, then opens AppPaths.DatabaseFile. The caller owns
            // the returned instance and must dispose it.
            AppPaths.EnsureDirectories();
            return new SqliteDb(AppPaths.DatabaseFile);
        }

        public SQLiteConnection Connection
        {
            get { return _connection; }
        }

        /// <summary>
        /// Returns a command bound to the shared connection that is not yet disposed; the caller
        /// must dispose it.
        /// </summary>
        public SQLiteCommand CreateCommand(string sql)
        {
            var cmd = _connection.CreateCommand();
            cmd.CommandText = sql;
            return cmd;
        }

        public object ExecuteScalar(string sql, params SQLiteParameter[] parameters)
        {
            using (var cmd = CreateCommand(sql))
            {
                // Parameters are added only when the array is non-null. The result is null when
                // the query returns no row.
                if (parameters != null) cmd.Parameters.AddRange(parameters);
                return cmd.ExecuteScalar();
            }
        }

        public int Execute(string sql, params SQLiteParameter[] parameters)
        {
            using (var cmd = CreateCommand(sql))
            {
                if (parameters != null) cmd.Parameters.AddRange(parameters);
                // Returns the count of affected rows that SQLite reports.
                return cmd.ExecuteNonQuery();
            }
        }

        public DataTable Query(string sql, params SQLiteParameter[] parameters)
        {
            using (var cmd = CreateCommand(sql))
            {
                if (parameters != null) cmd.Parameters.AddRange(parameters);
                using (var adapter = new SQLiteDataAdapter(cmd))
                {
                    var table = new DataTable();
                    // The adapter reads every row into memory before returning, so the table stays
                    // usable after the command is disposed, and large results are held in full.
                    adapter.Fill(table);
                    return table;
                }
            }
        }

        public static string UtcNowText()
        {
            // Round-trip format of DateTime.UtcNow. It keeps full precision and ends in Z, so
            // ParseUtc reads it back as UTC.
            return DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
        }

        public static DateTime ParseUtc(string text)
        {
            // RoundtripKind keeps a Z or an offset in the text. Text with neither parses as
            // Unspecified, and ToUniversalTime then treats it as local time. Null text throws
            // ArgumentNullException, and malformed text throws FormatException.
            return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).ToUniversalTime();
        }

        private void EnsureSingletonRows()
        {
            // One timestamp is shared by every row written during this seeding pass.
            var nowUtc = UtcNowText();
            var presetBak = AppPaths.DirectoryExists("D:\\norvizo\\bak") ? "D:\\norvizo\\bak" : "";
            // INSERT OR IGNORE leaves an existing settings row alone, so the preset folder and
            // default software id apply only to a new database. The preset folder is used only if
            // it already exists; otherwise the path is stored empty.
            Execute(
                "INSERT OR IGNORE INTO settings (id, bak_path, software_id, updated_utc) VALUES (1, @bak, @sid, @utc)",
                new SQLiteParameter("@bak", presetBak),
                new SQLiteParameter("@sid", "用心云循备"),
                new SQLiteParameter("@utc", nowUtc));

            if (AppPaths.DirectoryExists("D:\\norvizo\\bak"))
            {
                // 已有旧包预置目录：把默认程序内 bak 改为该路径（仅从默认值起步的库）
                var pathOld = System.IO.Path.Combine(AppPaths.InstallDirectory, "bak");
                // Runs on every open and rewrites the path only while it still equals the install
                // folder's bak subfolder, with or without a trailing separator. Any other path is
                // left alone.
                Execute(
                    "UPDATE settings SET bak_path=@bak, updated_utc=@utc WHERE id=1 AND (bak_path=@old OR bak_path=@oldSlash)",
                    new SQLiteParameter("@bak", "D:\\norvizo\\bak"),
                    new SQLiteParameter("@utc", nowUtc),
                    new SQLiteParameter("@old", pathOld),
                    new SQLiteParameter("@oldSlash", pathOld + System.IO.Path.DirectorySeparatorChar));
            }
            else
            {
                // 无旧包目录 → 清掉把程序目录记成 bak 的旧默认（让它会自动建 bak）
                var cur = ExecuteScalar("SELECT bak_path FROM settings WHERE id=1") as string;
                // This check also repeats on every open, so a stored path that IsDefaultBak
                // recognizes is cleared each time the preset folder is absent.
                if (AppPaths.IsDefaultBak(cur))
                    Execute("UPDATE settings SET bak_path='', updated_utc=@utc WHERE id=1",
                        new SQLiteParameter("@utc", nowUtc));
            }

            // first_run_utc is written only when the license row is first created and is never
            // refreshed on later opens.
            Execute(
                "INSERT OR IGNORE INTO license (id, first_run_utc) VALUES (1, @utc)",
                new SQLiteParameter("@utc", nowUtc));
        }

        public void Dispose()
        {
            // Repeated calls return early, so the connection is disposed only once.
            if (_disposed) return;
            _connection.Dispose();
            _disposed = true;
        }
    }
}
