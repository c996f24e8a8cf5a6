/*
 * Reads task-scheduling summaries from a SQLite database and holds no state of its own.
 * GetUpcoming merges the enabled rows of four task tables into one list, sorted by next run time
 * and capped by a row count. ReadItem turns each result row into a DTO. GetHomeCounts runs one
 * scalar query per figure, and ToInt normalizes each result to an int.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using NorviZo.Contracts.Dto;
using NorviZo.Core.Data;

namespace NorviZo.Core.Store
{
    public static class TaskScheduleStore
    {
        public static IList<ScheduledItemDto> GetUpcoming(SqliteDb db, int take)
        {
            if (db == null) throw new ArgumentNullException(nameof(db));
            // A zero or negative take falls back to 20, so take = 0 produces LIMIT 20.
            if (take <= 0) take = 20;
            // The CASE key sorts rows with a NULL next_run_utc after all scheduled rows. Without
            // it, SQLite would put NULLs first in ascending order.
            const string sql = @"
SELECT kind, id, name, enabled, next_run_utc FROM (
SELECT 'file' AS kind, id, name, enabled, next_run_utc FROM file_tasks WHERE enabled = 1
UNION ALL
SELECT 'mssql' AS kind, id, name, enabled, next_run_utc FROM mssql_tasks WHERE enabled = 1
UNION ALL
SELECT 'mysql' AS kind, id, name, enabled, next_run_utc FROM mysql_tasks WHERE enabled = 1
UNION ALL
SELECT 'media' AS kind, id, name, enabled, next_run_utc FROM media_tasks WHERE enabled = 1
) t
ORDER BY CASE WHEN next_run_utc IS NULL THEN 1 ELSE 0 END, next_run_utc
LIMIT ";
            // At this point take is a positive int formatted with the invariant culture, so only
            // digits are appended after LIMIT.
            var sqlText = sql + take.ToString(CultureInfo.InvariantCulture);

            var dt = db.Query(sqlText);
            var list = new List<ScheduledItemDto>();
            foreach (DataRow row in dt.Rows)
                list.Add(ReadItem(row));
            return list;
        }

        public static HomeCountsDto GetHomeCounts(SqliteDb db)
        {
            if (db == null) throw new ArgumentNullException(nameof(db));
            // The error count starts at midnight UTC of the current day. That bound is passed as a
            // round-trip ("o") string parameter and compared with created_utc.
            var dayStart = DateTime.UtcNow.Date;
            var dayIso = dayStart.ToString("o", CultureInfo.InvariantCulture);

            var dto = new HomeCountsDto();

            dto.FileTaskCount = ToInt(db.ExecuteScalar("SELECT COUNT(*) FROM file_tasks"));
            // SUM over an empty table yields NULL, so COALESCE makes it 0.
            dto.FileExecutedCount = ToInt(db.ExecuteScalar("SELECT COALESCE(SUM(run_count), 0) FROM file_tasks"));

            dto.MssqlTaskCount = ToInt(db.ExecuteScalar("SELECT COUNT(*) FROM mssql_tasks"));
            dto.MssqlExecutedCount = ToInt(db.ExecuteScalar("SELECT COALESCE(SUM(run_count), 0) FROM mssql_tasks"));

            dto.MysqlTaskCount = ToInt(db.ExecuteScalar("SELECT COUNT(*) FROM mysql_tasks"));
            dto.MysqlExecutedCount = ToInt(db.ExecuteScalar("SELECT COALESCE(SUM(run_count), 0) FROM mysql_tasks"));

            dto.TodayErrorCount = ToInt(db.ExecuteScalar(
                "SELECT COUNT(*) FROM logs WHERE result = 'error' AND created_utc >= @d",
                new System.Data.SQLite.SQLiteParameter("@d", dayIso)));

            dto.AutoLogCount = ToInt(db.ExecuteScalar("SELECT COUNT(*) FROM logs WHERE mode = 'auto'"));
            dto.ManualLogCount = ToInt(db.ExecuteScalar("SELECT COUNT(*) FROM logs WHERE mode = 'manual'"));

            return dto;
        }

        private static ScheduledItemDto ReadItem(DataRow row)
        {
            DateTime? next = null;
            // A DBNull or empty next_run_utc leaves NextRunUtc null instead of being parsed.
            var s = row["next_run_utc"] == DBNull.Value ? null : Convert.ToString(row["next_run_utc"]);
            if (!string.IsNullOrEmpty(s))
                next = SqliteDb.ParseUtc(s);

            return new ScheduledItemDto
            {
                Kind = Convert.ToString(row["kind"]),
                Id = Convert.ToInt64(row["id"]),
                Name = Convert.ToString(row["name"]),
                Enabled = Convert.ToInt32(row["enabled"]) != 0,
                NextRunUtc = next
            };
        }

        private static int ToInt(object value)
        {
            // Convert.ToInt32 throws OverflowException if a COUNT or SUM exceeds int.MaxValue.
            if (value == null || value == DBNull.Value) return 0;
            return Convert.ToInt32(value, CultureInfo.InvariantCulture);
        }
    }
}
