/*
 * Reads and writes the single application settings row and the per-kind transfer account records
 * in SQLite. Get falls back to built-in defaults when the settings row is absent and reads each
 * column defensively. Save normalises the same values on the way in, so parallelism and log
 * retention are clamped on both read and write. Passwords and account field bundles pass through
 * SecretBox in both directions. The last purge time is left out of Save and written only by
 * MarkPurged.
 */
using System;
using System.Data;
using System.Data.SQLite;
using NorviZo.Contracts.Dto;
using NorviZo.Core.Data;
using NorviZo.Core.Security;

namespace NorviZo.Core.Store
{
    /// <summary>
    /// 配置读写。
    /// settings 与 xfer_accounts 均为单表，固定 id=1 / 按 kind 查询（无需 JSON 路径包装）。
    /// </summary>
    public static class SettingsStore
    {
        /// <summary>
        /// Settings live in one row with id 1.
        /// </summary>
        public static AppSettingsDto Get(SqliteDb db)
        {
            DataTable table = db.Query("SELECT * FROM settings WHERE id = 1");
            // Without a row, a defaults object is returned, and fields not set here keep the DTO's
            // own initial values.
            if (table.Rows.Count == 0)
            {
                return new AppSettingsDto
                {
                    BakPath = AppPaths.DisplayBakPath(null),
                    SoftwareId = "用心云循备",
                    NameFlags = 191,
                    ZipLevel = 5,
                    Theme = "light",
                    LocalRetainDays = 7,
                    PurgeTime = "00:30",
                    UploadParallel = 1,
                    LogRetainDays = 30
                };
            }

            DataRow row = table.Rows[0];
            // GetInt and GetStr return the fallback when a column is missing from the table or
            // NULL, so a table lacking some of these columns still loads.
            return new AppSettingsDto
            {
                BakPath = Convert.ToString(row["bak_path"]),
                SoftwareId = Convert.ToString(row["software_id"]),
                NameFlags = GetInt(row, "name_flags", 191),
                ZipLevel = GetInt(row, "zip_level", 5),
                UploadMinKbps = GetInt(row, "upload_min_kbps", 0),
                UploadMaxKbps = GetInt(row, "upload_max_kbps", 0),
                UploadParallel = ClampParallel(GetInt(row, "upload_parallel", 1)),
                ZipPassword = SecretBox.Unprotect(GetStr(row, "zip_password_protected")),
                StartWithWindows = GetInt(row, "start_with_windows", 0) != 0,
                CloseToTray = GetInt(row, "close_to_tray", 0) != 0,
                Theme = NormalizeTheme(GetStr(row, "theme")),
                LockPassword = SecretBox.Unprotect(GetStr(row, "lock_password_protected")),
                EngineAdvanced = GetInt(row, "engine_advanced", 0) != 0,
                LocalRetainDays = GetInt(row, "local_retain_days", 7),
                NetworkRetainDays = GetInt(row, "network_retain_days", 7),
                FtpRetainDays = GetInt(row, "ftp_retain_days", 7),
                QiniuRetainDays = GetInt(row, "qiniu_retain_days", 7),
                BaiduRetainDays = GetInt(row, "baidu_retain_days", 7),
                PurgeLocal = GetInt(row, "purge_local", 0) != 0,
                PurgeNetwork = GetInt(row, "purge_network", 0) != 0,
                PurgeFtp = GetInt(row, "purge_ftp", 0) != 0,
                PurgeQiniu = GetInt(row, "purge_qiniu", 0) != 0,
                PurgeBaidu = GetInt(row, "purge_baidu", 0) != 0,
                PurgeTime = GetStr(row, "purge_time") ?? "00:30",
                LastPurgeUtc = ParseTime(GetStr(row, "last_purge_utc")),
                LogRetainDays = ClampLogDays(GetInt(row, "log_retain_days", 30))
            };
        }

        /// <summary>
        /// Only updates the existing row with id 1; no row is inserted, so when that row is absent
        /// the UPDATE matches nothing.
        /// </summary>
        public static void Save(SqliteDb db, AppSettingsDto settings)
        {
            if (settings == null) throw new ArgumentNullException("settings");
            // Defaults mirror Get: a NameFlags of 0 is stored as 191, retention days of 0 or less
            // as 7, an empty purge time as "00:30", negative upload speeds as 0, and parallel
            // uploads are clamped to 1..2. Protected passwords are written as NULL when
            // SecretBox.Protect returns null.
            db.Execute(
                @"UPDATE settings SET bak_path=@bak, software_id=@sid, name_flags=@nf, zip_level=@zl, upload_min_kbps=@umin, upload_max_kbps=@umax, upload_parallel=@upar, zip_password_protected=@zp,
                  start_with_windows=@sw, close_to_tray=@ct, theme=@theme, lock_password_protected=@lp, engine_advanced=@ea,
                  local_retain_days=@rd, network_retain_days=@nrd, ftp_retain_days=@frd, qiniu_retain_days=@qrd, baidu_retain_days=@brd,
                  purge_local=@pl, purge_network=@pn, purge_ftp=@pf, purge_qiniu=@pq, purge_baidu=@pb, purge_time=@pt, log_retain_days=@lrd, updated_utc=@utc WHERE id=1",
                new SQLiteParameter("@bak", settings.BakPath ?? ""),
                new SQLiteParameter("@sid", string.IsNullOrEmpty(settings.SoftwareId) ? "用心云循备" : settings.SoftwareId),
                new SQLiteParameter("@nf", settings.NameFlags == 0 ? 191 : settings.NameFlags),
                new SQLiteParameter("@zl", settings.ZipLevel),
                new SQLiteParameter("@umin", settings.UploadMinKbps < 0 ? 0 : settings.UploadMinKbps),
                new SQLiteParameter("@umax", settings.UploadMaxKbps < 0 ? 0 : settings.UploadMaxKbps),
                new SQLiteParameter("@upar", ClampParallel(settings.UploadParallel)),
                new SQLiteParameter("@zp", (object)SecretBox.Protect(settings.ZipPassword) ?? DBNull.Value),
                new SQLiteParameter("@sw", settings.StartWithWindows ? 1 : 0),
                new SQLiteParameter("@ct", settings.CloseToTray ? 1 : 0),
                new SQLiteParameter("@theme", NormalizeTheme(settings.Theme)),
                new SQLiteParameter("@lp", (object)SecretBox.Protect(settings.LockPassword) ?? DBNull.Value),
                new SQLiteParameter("@ea", settings.EngineAdvanced ? 1 : 0),
                new SQLiteParameter("@rd", settings.LocalRetainDays <= 0 ? 7 : settings.LocalRetainDays),
                new SQLiteParameter("@nrd", settings.NetworkRetainDays <= 0 ? 7 : settings.NetworkRetainDays),
                new SQLiteParameter("@frd", settings.FtpRetainDays <= 0 ? 7 : settings.FtpRetainDays),
                new SQLiteParameter("@qrd", settings.QiniuRetainDays <= 0 ? 7 : settings.QiniuRetainDays),
                new SQLiteParameter("@brd", settings.BaiduRetainDays <= 0 ? 7 : settings.BaiduRetainDays),
                new SQLiteParameter("@pl", settings.PurgeLocal ? 1 : 0),
                new SQLiteParameter("@pn", settings.PurgeNetwork ? 1 : 0),
                new SQLiteParameter("@pf", settings.PurgeFtp ? 1 : 0),
                new SQLiteParameter("@pq", settings.PurgeQiniu ? 1 : 0),
                new SQLiteParameter("@pb", settings.PurgeBaidu ? 1 : 0),
                new SQLiteParameter("@pt", string.IsNullOrEmpty(settings.PurgeTime) ? "00:30" : settings.PurgeTime),
                new SQLiteParameter("@lrd", ClampLogDays(settings.LogRetainDays)),
                new SQLiteParameter("@utc", SqliteDb.UtcNowText()));
        }

        /// <summary>
        /// Stores the purge time as "o" text; Save never writes this column, so saving settings
        /// does not reset it.
        /// </summary>
        public static void MarkPurged(SqliteDb db, DateTime utc)
        {
            db.Execute("UPDATE settings SET last_purge_utc=@p WHERE id=1", new SQLiteParameter("@p", utc.ToString("o")));
        }

        /// <summary>读取某类传输账户（FTP/Qiniu/Baidu）的字段包。</summary>
        public static T GetXfer<T>(SqliteDb db, string kind) where T : class, new()
        {
            // The "as string" cast yields null when no row exists for the kind or the column is
            // NULL.
            string protectedBlob = db.ExecuteScalar(
                "SELECT fields_protected FROM xfer_accounts WHERE kind=@k LIMIT 1",
                new SQLiteParameter("@k", kind)) as string;
            string json = SecretBox.Unprotect(protectedBlob);
            // When parsing yields null, a fresh T is returned, so callers get an object rather
            // than null.
            T parsed = JsonUtil.FromJson<T>(json);
            return parsed ?? new T();
        }

        /// <summary>写入（upsert）某类传输账户的字段包。</summary>
        public static void SaveXfer(SqliteDb db, string kind, object fields)
        {
            string json = JsonUtil.ToJson(fields);
            string protectedBlob = SecretBox.Protect(json);
            // The upsert is a lookup followed by INSERT or UPDATE, keyed on kind.
            object exists = db.ExecuteScalar(
                "SELECT id FROM xfer_accounts WHERE kind=@k LIMIT 1",
                new SQLiteParameter("@k", kind));
            if (exists == null || exists == DBNull.Value)
            {
                db.Execute("INSERT INTO xfer_accounts (kind, fields_protected, created_utc) VALUES (@k,@f,@u)",
                    new SQLiteParameter("@k", kind),
                    new SQLiteParameter("@f", (object)protectedBlob ?? DBNull.Value),
                    new SQLiteParameter("@u", SqliteDb.UtcNowText()));
            }
            else
            {
                // Rewrites the protected fields of every row with this kind.
                db.Execute("UPDATE xfer_accounts SET fields_protected=@f WHERE kind=@k",
                    new SQLiteParameter("@f", (object)protectedBlob ?? DBNull.Value),
                    new SQLiteParameter("@k", kind));
            }
        }

        /// <summary>
        /// Upload parallelism is limited to 1 or 2, so 0 becomes 1 and 5 becomes 2.
        /// </summary>
        private static int ClampParallel(int v)
        {
            if (v < 1) return 1;
            if (v > 2) return 2;
            return v;
        }

        /// <summary>
        /// Log retention is at least one day, so 0 or a negative value becomes 1.
        /// </summary>
        private static int ClampLogDays(int v)
        {
            return v < 1 ? 1 : v;
        }

        /// <summary>
        /// Checks both a missing column and NULL before converting.
        /// </summary>
        private static int GetInt(DataRow row, string col, int fallback)
        {
            if (!row.Table.Columns.Contains(col) || row[col] == DBNull.Value) return fallback;
            return Convert.ToInt32(row[col]);
        }

        private static string GetStr(DataRow row, string col)
        {
            if (!row.Table.Columns.Contains(col) || row[col] == DBNull.Value) return null;
            return Convert.ToString(row[col]);
        }

        /// <summary>
        /// Matches known theme names case-insensitively and returns the lowercase form, so "Dark"
        /// becomes "dark"; null or any unknown name becomes "light".
        /// </summary>
        private static string NormalizeTheme(string theme)
        {
            if (string.Equals(theme, "dark", StringComparison.OrdinalIgnoreCase)) return "dark";
            if (string.Equals(theme, "win11", StringComparison.OrdinalIgnoreCase)) return "win11";
            if (string.Equals(theme, "mac", StringComparison.OrdinalIgnoreCase)) return "mac";
            if (string.Equals(theme, "tormedor", StringComparison.OrdinalIgnoreCase)) return "tormedor";
            return "light";
        }

        /// <summary>
        /// Empty or null text means no purge has been recorded.
        /// </summary>
        private static DateTime? ParseTime(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            return SqliteDb.ParseUtc(text);
        }
    }
}
