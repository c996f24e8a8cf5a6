/*
 * Persists MySQL export tasks in the SQLite table mysql_tasks and moves each task through its
 * scheduling cycle. A scheduler calls GetDue to find enabled tasks whose next run has arrived and
 * that are not locked. It calls TryClaim to take the per-task lock, then MarkResult after the run,
 * which computes the next run, bumps the counter and releases the lock. Insert and Update apply
 * the same normalisation to blank or out-of-range fields, and rows are read through Read, so
 * DBNull columns surface as null. Times are stored as round-trip "o" text so they can be compared
 * as strings in SQL.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using NorviZo.Contracts.Dto;
using NorviZo.Core.Backup;
using NorviZo.Core.Data;
using NorviZo.Core.Schedule;

namespace NorviZo.Core.Store
{
    /// <summary>MySQL 实例导出任务（M3）。</summary>
    public static class MysqlTaskStore
    {
        /// <summary>
        /// Returns all tasks in display order, by sort_order first with id breaking ties.
        /// </summary>
        public static IList<MysqlTaskDto> List(SqliteDb db)
        {
            DataTable table = db.Query("SELECT * FROM mysql_tasks ORDER BY sort_order, id");
            List<MysqlTaskDto> tasks = new List<MysqlTaskDto>();
            foreach (DataRow row in table.Rows)
            {
                tasks.Add(Read(row));
            }
            return tasks;
        }

        /// <summary>到期任务（启用且下次执行时间已到）。</summary>
        public static IList<MysqlTaskDto> GetDue(SqliteDb db, DateTime utcNow)
        {
            // The due filter and the lock filter are joined into one query; TaskRunLock.DueLockSql
            // references @stale, so StaleParam must be passed alongside @n. Both times are "o" UTC
            // text, so next_run_utc<=@n is a text comparison that follows time order. A task
            // locked less than the stale window ago is skipped even when due.
            DataTable table = db.Query(
                "SELECT * FROM mysql_tasks WHERE enabled=1 AND next_run_utc IS NOT NULL AND next_run_utc<=@n" + TaskRunLock.DueLockSql + " ORDER BY sort_order, id",
                new SQLiteParameter("@n", utcNow.ToString("o")), TaskRunLock.StaleParam(utcNow));
            List<MysqlTaskDto> tasks = new List<MysqlTaskDto>();
            foreach (DataRow row in table.Rows)
            {
                tasks.Add(Read(row));
            }
            return tasks;
        }

        /// <summary>守护补跑时按实例查任务。</summary>
        public static IList<MysqlTaskDto> ListByInstance(SqliteDb db, long instanceId)
        {
            // Has no enabled, due or lock filter and no ordering; callers get every task bound to
            // the instance.
            DataTable table = db.Query("SELECT * FROM mysql_tasks WHERE instance_id=@id", new SQLiteParameter("@id", instanceId));
            List<MysqlTaskDto> tasks = new List<MysqlTaskDto>();
            foreach (DataRow row in table.Rows)
            {
                tasks.Add(Read(row));
            }
            return tasks;
        }

        /// <summary>
        /// Returns null when no row matches the id.
        /// </summary>
        public static MysqlTaskDto GetById(SqliteDb db, long id)
        {
            DataTable table = db.Query("SELECT * FROM mysql_tasks WHERE id=@id", new SQLiteParameter("@id", id));
            return table.Rows.Count == 0 ? null : Read(table.Rows[0]);
        }

        /// <summary>
        /// Parameters come from Params, which also stamps created_utc; the new id is read back with
        /// last_insert_rowid() after the insert.
        /// </summary>
        public static long Insert(SqliteDb db, MysqlTaskDto task)
        {
            db.Execute(
                @"INSERT INTO mysql_tasks (name,instance_id,enabled,db_scope,selected_dbs,retry_minutes,sort_order,
                  cycle_kind,cycle_interval,next_run_utc,do_network,do_ftp,do_cloud,cloud_provider,do_delete_now,do_email,created_utc)
                  VALUES (@n,@i,@e,@sc,@sd,@rm,@so,@ck,@ci,@nr,@dn,@df,@dc,@cp,@dd,@de,@u)", Params(task));
            return Convert.ToInt64(db.ExecuteScalar("SELECT last_insert_rowid()"));
        }

        /// <summary>
        /// Applies the same defaults as Params (blank scope becomes "user", retry under 1 becomes
        /// 5, null cycle kind becomes "day", interval under 1 becomes 1), but leaves created_utc,
        /// run_count, last_run_utc, pending_json and the run lock untouched.
        /// </summary>
        public static void Update(SqliteDb db, MysqlTaskDto task)
        {
            db.Execute(
                @"UPDATE mysql_tasks SET name=@n, instance_id=@i, enabled=@e, db_scope=@sc, selected_dbs=@sd,
                  retry_minutes=@rm, sort_order=@so, cycle_kind=@ck, cycle_interval=@ci, next_run_utc=@nr,
                  do_network=@dn, do_ftp=@df, do_cloud=@dc, cloud_provider=@cp, do_delete_now=@dd, do_email=@de
                  WHERE id=@id",
                new SQLiteParameter("@n", task.Name),
                new SQLiteParameter("@i", task.InstanceId),
                new SQLiteParameter("@e", task.Enabled ? 1 : 0),
                new SQLiteParameter("@sc", string.IsNullOrEmpty(task.DbScope) ? "user" : task.DbScope),
                new SQLiteParameter("@sd", (object)task.SelectedDbs ?? DBNull.Value),
                new SQLiteParameter("@rm", task.RetryMinutes < 1 ? 5 : task.RetryMinutes),
                new SQLiteParameter("@so", task.SortOrder),
                new SQLiteParameter("@ck", task.CycleKind ?? "day"),
                new SQLiteParameter("@ci", task.CycleInterval < 1 ? 1 : task.CycleInterval),
                new SQLiteParameter("@nr", (object)(task.NextRunUtc.HasValue ? task.NextRunUtc.Value.ToString("o") : null) ?? DBNull.Value),
                new SQLiteParameter("@dn", task.DoNetwork ? 1 : 0),
                new SQLiteParameter("@df", task.DoFtp ? 1 : 0),
                new SQLiteParameter("@dc", task.DoCloud ? 1 : 0),
                new SQLiteParameter("@cp", (object)task.CloudProvider ?? DBNull.Value),
                new SQLiteParameter("@dd", task.DoDeleteNow ? 1 : 0),
                new SQLiteParameter("@de", task.DoEmail ? 1 : 0),
                new SQLiteParameter("@id", task.Id));
        }

        /// <summary>暂存中途待传（JSON，可为 null）。</summary>
        public static void SavePending(SqliteDb db, long id, string json)
        {
            // A null json clears pending_json to NULL.
            db.Execute("UPDATE mysql_tasks SET pending_json=@p WHERE id=@id",
                new SQLiteParameter("@p", (object)json ?? DBNull.Value),
                new SQLiteParameter("@id", id));
        }

        /// <summary>
        /// 删除任务。
        /// 若有未传完的待传项，先删这些文件再删任务；任一删除失败则保留任务并返回错误信息。
        /// </summary>
        public static string Delete(SqliteDb db, long id)
        {
            // A task that no longer exists is treated as deleted and returns null.
            MysqlTaskDto task = GetById(db, id);
            if (task == null) return null;
            // Pending files are removed first, using the task's upload flags; if that reports an
            // error, the row is kept so the pending list is not lost, and the message goes back to
            // the caller.
            string pendingError = PendingFiles.DeleteUnpublished(
                task.PendingJson, task.DoNetwork, task.DoFtp, task.DoCloud);
            if (pendingError != null) return pendingError;
            db.Execute("DELETE FROM mysql_tasks WHERE id=@id", new SQLiteParameter("@id", id));
            return null;
        }

        /// <summary>
        /// Delegates to the shared lock with this store's table name; false means the task is
        /// disabled, unknown or already locked within the stale window.
        /// </summary>
        public static bool TryClaim(SqliteDb db, long id, DateTime utcNow)
        {
            return TaskRunLock.TryClaim(db, "mysql_tasks", id, utcNow);
        }

        /// <summary>执行结束后更新下次执行时间与计数。</summary>
        public static void MarkResult(SqliteDb db, MysqlTaskDto task, bool ok, DateTime utcNow)
        {
            // On success the next time comes from the cycle, and when the cycle yields none the
            // task is switched off. On failure the task is retried after RetryMinutes, with values
            // under 1 treated as 5, so a failure at 10:00 with RetryMinutes 0 is rescheduled for
            // 10:05.
            DateTime? next = null;
            // Starts from the enabled flag of the passed-in object, not from the row, and writes
            // it back below.
            bool enabled = task.Enabled;
            if (ok)
            {
                next = ScheduleCalculator.NextAfter(task.CycleKind, task.CycleInterval, utcNow);
                if (!next.HasValue) enabled = false;
            }
            else
            {
                int retry = task.RetryMinutes < 1 ? 5 : task.RetryMinutes;
                next = utcNow.AddMinutes(retry);
            }
            // Clearing run_lock_utc releases the claim taken by TryClaim in the same statement
            // that records the run.
            db.Execute(
                "UPDATE mysql_tasks SET last_run_utc=@lr, next_run_utc=@nr, run_count=run_count+1, enabled=@en, run_lock_utc=NULL WHERE id=@id",
                new SQLiteParameter("@lr", utcNow.ToString("o")),
                new SQLiteParameter("@nr", (object)(next.HasValue ? next.Value.ToString("o") : null) ?? DBNull.Value),
                new SQLiteParameter("@en", enabled ? 1 : 0),
                new SQLiteParameter("@id", task.Id));
        }

        /// <summary>保存前校验。</summary>
        public static string Validate(MysqlTaskDto task)
        {
            // Checks run in order and the first failing message is returned; the schedule check is
            // left to ScheduleCalculator.Validate.
            if (task == null || string.IsNullOrWhiteSpace(task.Name)) return "请填写任务名称。";
            if (task.InstanceId <= 0) return "请选择 MySQL 实例。";
            // The "selected" scope needs a non-blank list of database names.
            if (task.DbScope == "selected" && string.IsNullOrWhiteSpace(task.SelectedDbs))
                return "指定库范围请填写库名。";
            return ScheduleCalculator.Validate(task.CycleKind, task.CycleInterval, task.NextRunUtc);
        }

        private static SQLiteParameter[] Params(MysqlTaskDto task)
        {
            return new SQLiteParameter[]
            {
                new SQLiteParameter("@n", task.Name),
                new SQLiteParameter("@i", task.InstanceId),
                new SQLiteParameter("@e", task.Enabled ? 1 : 0),
                new SQLiteParameter("@sc", string.IsNullOrEmpty(task.DbScope) ? "user" : task.DbScope),
                new SQLiteParameter("@sd", (object)task.SelectedDbs ?? DBNull.Value),
                new SQLiteParameter("@rm", task.RetryMinutes < 1 ? 5 : task.RetryMinutes),
                new SQLiteParameter("@so", task.SortOrder),
                new SQLiteParameter("@ck", task.CycleKind ?? "day"),
                new SQLiteParameter("@ci", task.CycleInterval < 1 ? 1 : task.CycleInterval),
                new SQLiteParameter("@nr", (object)(task.NextRunUtc.HasValue ? task.NextRunUtc.Value.ToString("o") : null) ?? DBNull.Value),
                new SQLiteParameter("@dn", task.DoNetwork ? 1 : 0),
                new SQLiteParameter("@df", task.DoFtp ? 1 : 0),
                new SQLiteParameter("@dc", task.DoCloud ? 1 : 0),
                new SQLiteParameter("@cp", (object)task.CloudProvider ?? DBNull.Value),
                new SQLiteParameter("@dd", task.DoDeleteNow ? 1 : 0),
                new SQLiteParameter("@de", task.DoEmail ? 1 : 0),
                new SQLiteParameter("@u", SqliteDb.UtcNowText())
            };
        }

        /// <summary>
        /// Maps a mysql_tasks row to the DTO; integer flags become true when non-zero, and nullable
        /// text columns become null on DBNull.
        /// </summary>
        private static MysqlTaskDto Read(DataRow row)
        {
            return new MysqlTaskDto
            {
                Id = Convert.ToInt64(row["id"]),
                Name = Convert.ToString(row["name"]),
                InstanceId = Convert.ToInt64(row["instance_id"]),
                Enabled = Convert.ToInt32(row["enabled"]) != 0,
                DbScope = Convert.ToString(row["db_scope"]),
                SelectedDbs = row["selected_dbs"] == DBNull.Value ? null : Convert.ToString(row["selected_dbs"]),
                RetryMinutes = Convert.ToInt32(row["retry_minutes"]),
                SortOrder = Convert.ToInt32(row["sort_order"]),
                CycleKind = Convert.ToString(row["cycle_kind"]),
                CycleInterval = Convert.ToInt32(row["cycle_interval"]),
                NextRunUtc = Parse(row["next_run_utc"]),
                LastRunUtc = Parse(row["last_run_utc"]),
                RunCount = Convert.ToInt32(row["run_count"]),
                DoNetwork = Convert.ToInt32(row["do_network"]) != 0,
                DoFtp = Convert.ToInt32(row["do_ftp"]) != 0,
                DoCloud = Convert.ToInt32(row["do_cloud"]) != 0,
                CloudProvider = row["cloud_provider"] == DBNull.Value ? null : Convert.ToString(row["cloud_provider"]),
                DoDeleteNow = Convert.ToInt32(row["do_delete_now"]) != 0,
                DoEmail = Convert.ToInt32(row["do_email"]) != 0,
                PendingJson = row["pending_json"] == DBNull.Value ? null : Convert.ToString(row["pending_json"])
            };
        }

        /// <summary>
        /// Null or DBNull yields null; otherwise the stored text is parsed as UTC.
        /// </summary>
        private static DateTime? Parse(object value)
        {
            if (value == null || value == DBNull.Value) return null;
            return SqliteDb.ParseUtc(Convert.ToString(value));
        }
    }
}
