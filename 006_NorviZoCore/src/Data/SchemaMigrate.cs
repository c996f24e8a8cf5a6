/*
 * Brings older databases up to the columns the stores use. Each listed column is looked up in its
 * table's column list and added with ALTER TABLE only when missing, so running this again on an
 * up-to-date database changes nothing.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace NorviZo.Core.Data
{
    /// <summary>
    /// Adds the columns that the stores use and the CREATE TABLE batch lacks. Runs on every open:
    /// a column that is already there is left as it is.
    /// </summary>
    public static class SchemaMigrate
    {
        /// <summary>
        /// Each entry is table, column and the definition used after ADD COLUMN; missing columns
        /// are added in this order, and the DEFAULT fills the new column in rows already present.
        /// </summary>
        private static readonly string[][] Columns =
        {
            new[] { "settings", "name_flags", "INTEGER NOT NULL DEFAULT 191" },
            new[] { "settings", "zip_level", "INTEGER NOT NULL DEFAULT 5" },
            new[] { "settings", "upload_min_kbps", "INTEGER NOT NULL DEFAULT 0" },
            new[] { "settings", "upload_max_kbps", "INTEGER NOT NULL DEFAULT 0" },
            new[] { "settings", "upload_parallel", "INTEGER NOT NULL DEFAULT 1" },
            new[] { "settings", "zip_password_protected", "TEXT" },
            new[] { "settings", "start_with_windows", "INTEGER NOT NULL DEFAULT 0" },
            new[] { "settings", "close_to_tray", "INTEGER NOT NULL DEFAULT 0" },
            new[] { "settings", "theme", "TEXT NOT NULL DEFAULT 'light'" },
            new[] { "settings", "lock_password_protected", "TEXT" },
            new[] { "settings", "engine_advanced", "INTEGER NOT NULL DEFAULT 0" },
            new[] { "settings", "log_retain_days", "INTEGER NOT NULL DEFAULT 30" },
            new[] { "settings", "last_purge_utc", "TEXT" },
            new[] { "file_tasks", "pending_json", "TEXT" },
            new[] { "mssql_tasks", "pending_json", "TEXT" },
            new[] { "mysql_tasks", "pending_json", "TEXT" },
            new[] { "media", "registered_device_id", "TEXT" },
            new[] { "media", "tamper_pending", "INTEGER NOT NULL DEFAULT 0" },
            new[] { "media", "auto_held", "INTEGER NOT NULL DEFAULT 0" },
            new[] { "media", "letter_cmd", "TEXT" },
            new[] { "media", "letter_result", "TEXT" },
            new[] { "media_tasks", "waiting_since_utc", "TEXT" }
        };

        public static void Apply(SqliteDb db)
        {
            var known = new Dictionary<string, HashSet<string>>();
            foreach (var column in Columns)
            {
                HashSet<string> names;
                if (!known.TryGetValue(column[0], out names))
                {
                    names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (DataRow row in db.Query("PRAGMA table_info(" + column[0] + ")").Rows)
                        names.Add(Convert.ToString(row["name"]));
                    known[column[0]] = names;
                }
                // Names compare case-insensitively, as SQLite column names do.
                if (names.Contains(column[1])) continue;
                db.Execute("ALTER TABLE " + column[0] + " ADD COLUMN " + column[1] + " " + column[2]);
                // Recording the new column keeps the cached list in step with the table, so a
                // repeated entry is not added twice.
                names.Add(column[1]);
            }
        }
    }
}
