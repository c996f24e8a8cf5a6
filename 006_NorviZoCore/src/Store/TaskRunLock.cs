/*
 * Provides a per-task run lock stored in each task table's run_lock_utc column; a lock older than
 * StaleHours counts as free, so an unreleased claim stops blocking after a day.
 */
using System;
using System.Data.SQLite;
using NorviZo.Core.Data;

namespace NorviZo.Core.Store
{
    /// <summary>
    /// UI 立即备份与守护补跑锁，防止同进程内并发备份同一任务。
    /// 只按任务 id 抢锁；不同任务可并发（如 MySQL 实例A 与连接B）。
    /// </summary>
    public static class TaskRunLock
    {
        public const int StaleHours = 24;

        public static bool TryClaim(SqliteDb db, string table, long id, DateTime utcNow)
        {
            // The table name is limited to the three task tables before it is concatenated into
            // SQL.
            if (!IsKnownTable(table) || id <= 0) return false;
            string now = utcNow.ToString("o");
            string stale = utcNow.AddHours(-StaleHours).ToString("o");
            // The row count shows whether this call won: 1 when the task is enabled and its lock
            // was free or stale, 0 otherwise.
            int n = db.Execute(
                "UPDATE " + table + " SET run_lock_utc=@now WHERE id=@id AND enabled=1 AND (run_lock_utc IS NULL OR run_lock_utc<@stale)",
                new SQLiteParameter("@now", now),
                new SQLiteParameter("@stale", stale),
                new SQLiteParameter("@id", id));
            return n > 0;
        }

        public static SQLiteParameter StaleParam(DateTime utcNow)
        {
            return new SQLiteParameter("@stale", utcNow.AddHours(-StaleHours).ToString("o"));
        }

        public static string DueLockSql
        {
            get { return " AND (run_lock_utc IS NULL OR run_lock_utc<@stale)"; }
        }

        private static bool IsKnownTable(string table)
        {
            return table == "file_tasks" || table == "mssql_tasks" || table == "mysql_tasks";
        }
    }
}
