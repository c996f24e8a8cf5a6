/*
 * Stores MSSQL backup tasks in the mssql_tasks table and supports their run cycle: GetDue finds
 * tasks whose next run has passed, TryClaim takes one, and MarkResult records the outcome,
 * computes the next run time and clears run_lock_utc in one statement. Timestamps are written as
 * round-trip "o" strings and read back through SqliteDb.ParseUtc. Insert and Update apply the same
 * field defaults. Delete, like the instance stores' Delete, passes the task's pending record to
 * PendingFiles and removes nothing if it returns a message.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using NorviZo.Contracts.Dto;
using NorviZo.Core.Backup;
using NorviZo.Core.Data;
using NorviZo.Core.Schedule;

namespace NorviZo.Core.Store
{
    public static class MssqlTaskStore
    {
        public static IList<MssqlTaskDto> List(SqliteDb db)
        {
            // sort_order is the primary order and id breaks ties, which is the same order GetDue
            // uses.
            var table = db.Query("SELECT * FROM mssql_tasks ORDER BY sort_order, id");
            var list = new List<MssqlTaskDto>();
            foreach (System.Data.DataRow row in table.Rows) list.Add(Read(row));
            return list;
        }

        public static IList<MssqlTaskDto> GetDue(SqliteDb db, DateTime utcNow)
        {
            // next_run_utc is compared as text against utcNow in the "o" format, so the comparison
            // follows time order only while every stored value uses that format, as all writes
            // here do. A NULL next run is never due. TaskRunLock.DueLockSql is appended to the
            // WHERE clause and bound with its StaleParam value.
            var table = db.Query("SELECT * FROM mssql_tasks WHERE enabled=1 AND next_run_utc IS NOT NULL AND next_run_utc<=@n"
                + TaskRunLock.DueLockSql + " ORDER BY sort_order, id",
                new SQLiteParameter("@n", utcNow.ToString("o")), TaskRunLock.StaleParam(utcNow));
            var list = new List<MssqlTaskDto>();
            foreach (System.Data.DataRow row in table.Rows) list.Add(Read(row));
            return list;
        }

        public static MssqlTaskDto GetById(SqliteDb db, long id)
        {
            var table = db.Query("SELECT * FROM mssql_tasks WHERE id=@id", new SQLiteParameter("@id", id));
            // A missing id yields null, which Delete treats as already deleted.
            if (table.Rows.Count == 0) return null;
            return Read(table.Rows[0]);
        }

        public static IList<MssqlTaskDto> ListByInstance(SqliteDb db, long instanceId)
        {
            // No ORDER BY is used here; the instance store's Delete only iterates the result and
            // does not depend on row order.
            var table = db.Query("SELECT * FROM mssql_tasks WHERE instance_id=@id", new SQLiteParameter("@id", instanceId));
            var list = new List<MssqlTaskDto>();
            foreach (System.Data.DataRow row in table.Rows) list.Add(Read(row));
            return list;
        }

        public static long Insert(SqliteDb db, MssqlTaskDto task)
        {
            db.Execute(@"INSERT INTO mssql_tasks (name,instance_id,enabled,db_scope,selected_dbs,retry_minutes,sort_order,
                  cycle_kind,cycle_interval,next_run_utc,do_network,do_ftp,do_cloud,cloud_provider,do_delete_now,do_email,created_utc)
                  VALUES (@n,@i,@e,@sc,@sd,@rm,@so,@ck,@ci,@nr,@dn,@df,@dc,@cp,@dd,@de,@u)", Params(task));
            // The id comes from last_insert_rowid, which SQLite tracks per connection, so it must
            // run on the connection that did the insert.
            return Convert.ToInt64(db.ExecuteScalar("SELECT last_insert_rowid()"));
        }

        public static void Update(SqliteDb db, MssqlTaskDto task)
        {
            // Rewrites every editable column with the same defaults as Params, but leaves
            // last_run_utc, run_count, pending_json, run_lock_utc and created_utc untouched, so
            // editing a task keeps its run history.
            db.Execute(@"UPDATE mssql_tasks SET name=@n, instance_id=@i, enabled=@e, db_scope=@sc, selected_dbs=@sd,
                  retry_minutes=@rm, sort_order=@so, cycle_kind=@ck, cycle_interval=@ci, next_run_utc=@nr,
                  do_network=@dn, do_ftp=@df, do_cloud=@dc, cloud_provider=@cp, do_delete_now=@dd, do_email=@de
                  WHERE id=@id",
                new SQLiteParameter("@n", task.Name),
                new SQLiteParameter("@i", task.InstanceId),
                new SQLiteParameter("@e", task.Enabled ? 1 : 0),
                new SQLiteParameter("@sc", string.IsNullOrEmpty(task.DbScope) ? "user" : task.DbScope),
                new SQLiteParameter("@sd", task.SelectedDbs ?? (object)DBNull.Value),
                new SQLiteParameter("@rm", task.RetryMinutes < 1 ? 5 : task.RetryMinutes),
                new SQLiteParameter("@so", task.SortOrder),
                new SQLiteParameter("@ck", task.CycleKind ?? "day"),
                new SQLiteParameter("@ci", task.CycleInterval < 1 ? 1 : task.CycleInterval),
                new SQLiteParameter("@nr", task.NextRunUtc.HasValue ? task.NextRunUtc.Value.ToString("o") : (object)DBNull.Value),
                new SQLiteParameter("@dn", task.DoNetwork ? 1 : 0),
                new SQLiteParameter("@df", task.DoFtp ? 1 : 0),
                new SQLiteParameter("@dc", task.DoCloud ? 1 : 0),
                new SQLiteParameter("@cp", task.CloudProvider ?? (object)DBNull.Value),
                new SQLiteParameter("@dd", task.DoDeleteNow ? 1 : 0),
                new SQLiteParameter("@de", task.DoEmail ? 1 : 0),
                new SQLiteParameter("@id", task.Id));
        }

        public static void SavePending(SqliteDb db, long id, string json)
        {
            // Passing null stores NULL, which Read turns back into a null PendingJson.
            db.Execute("UPDATE mssql_tasks SET pending_json=@p WHERE id=@id",
                new SQLiteParameter("@p", (object)json ?? DBNull.Value), new SQLiteParameter("@id", id));
        }

        public static string Delete(SqliteDb db, long id)
        {
            var task = GetById(db, id);
            // A task that no longer exists counts as deleted and returns null.
            if (task == null) return null;
            // A non-null message from PendingFiles returns before the row is removed, so the task
            // and its pending record stay in place.
            string err = PendingFiles.DeleteUnpublished(task.PendingJson, task.DoNetwork, task.DoFtp, task.DoCloud);
            if (err != null) return err;
            db.Execute("DELETE FROM mssql_tasks WHERE id=@id", new SQLiteParameter("@id", id));
            return null;
        }

        /// <summary>
        /// 原子认领一条任务，避免同一条任务被并行重跑。
        /// </summary>
        public static bool TryClaim(SqliteDb db, long id, DateTime utcNow)
        {
            // Delegates to TaskRunLock with this table's name; MarkResult clears run_lock_utc
            // again once the run is recorded.
            return TaskRunLock.TryClaim(db, "mssql_tasks", id, utcNow);
        }

        /// <summary>
        /// 应用一次备份的结果：
        /// 成功 → 推进到下一个周期点（没有下一个周期点则停用）；
        /// 失败 → 按“重试分钟”后再试；一次性任务失败也重试，成功后才停用。
        /// </summary>
        public static void MarkResult(SqliteDb db, MssqlTaskDto task, bool ok, DateTime utcNow)
        {
            // next stays null only when a successful run has no further cycle point.
            DateTime? next = null;
            bool enabled = task.Enabled;
            if (ok)
            {
                // The next point is computed from utcNow, the time of this result, not from the
                // previous next_run_utc.
                next = ScheduleCalculator.NextAfter(task.CycleKind, task.CycleInterval, utcNow);
                // With no further cycle point, the task is disabled and next_run_utc is written as
                // NULL, so GetDue no longer returns it.
                if (next == null) enabled = false;
            }
            else
            {
                // A failure retries after RetryMinutes, or after 5 when that value is below 1: a
                // failure at 10:00 with RetryMinutes 0 is due again at 10:05. The enabled flag is
                // kept, so a one-off task keeps retrying until it succeeds.
                int minutes = task.RetryMinutes < 1 ? 5 : task.RetryMinutes;
                next = utcNow.AddMinutes(minutes);
            }
            // run_count grows on success and failure alike. It uses the RetryMinutes and cycle
            // settings of the passed DTO, not values re-read from the row.
            db.Execute("UPDATE mssql_tasks SET last_run_utc=@lr, next_run_utc=@nr, run_count=run_count+1, enabled=@en, run_lock_utc=NULL WHERE id=@id",
                new SQLiteParameter("@lr", utcNow.ToString("o")),
                new SQLiteParameter("@nr", next.HasValue ? next.Value.ToString("o") : (object)DBNull.Value),
                new SQLiteParameter("@en", enabled ? 1 : 0),
                new SQLiteParameter("@id", task.Id));
        }

        public static string Validate(MssqlTaskDto task)
        {
            // Returns the first failing message; once the task fields pass, it returns whatever
            // ScheduleCalculator.Validate reports for the cycle settings.
            if (task == null || string.IsNullOrWhiteSpace(task.Name)) return "请填写任务名称。";
            if (task.InstanceId <= 0) return "请选择 MSSQL 实例。";
            // The "selected" scope needs a non-blank SelectedDbs; every other scope skips this
            // check.
            if (task.DbScope == "selected" && string.IsNullOrWhiteSpace(task.SelectedDbs))
                return "指定库范围请至少勾选一个库。";
            return ScheduleCalculator.Validate(task.CycleKind, task.CycleInterval, task.NextRunUtc);
        }

        /// <summary>
        /// An empty DbScope becomes "user", RetryMinutes below 1 becomes 5, and a null CycleKind
        /// becomes "day" while an empty one is stored as is. A CycleInterval below 1 becomes 1, so
        /// 0 is stored as 1. Update repeats these rules and must stay in step.
        /// </summary>
        private static SQLiteParameter[] Params(MssqlTaskDto task)
        {
            return new SQLiteParameter[]
            {
                new SQLiteParameter("@n", task.Name),
                new SQLiteParameter("@i", task.InstanceId),
                new SQLiteParameter("@e", task.Enabled ? 1 : 0),
                new SQLiteParameter("@sc", string.IsNullOrEmpty(task.DbScope) ? "user" : task.DbScope),
                new SQLiteParameter("@sd", task.SelectedDbs ?? (object)DBNull.Value),
                new SQLiteParameter("@rm", task.RetryMinutes < 1 ? 5 : task.RetryMinutes),
                new SQLiteParameter("@so", task.SortOrder),
                new SQLiteParameter("@ck", task.CycleKind ?? "day"),
                new SQLiteParameter("@ci", task.CycleInterval < 1 ? 1 : task.CycleInterval),
                new SQLiteParameter("@nr", task.NextRunUtc.HasValue ? task.NextRunUtc.Value.ToString("o") : (object)DBNull.Value),
                new SQLiteParameter("@dn", task.DoNetwork ? 1 : 0),
                new SQLiteParameter("@df", task.DoFtp ? 1 : 0),
                new SQLiteParameter("@dc", task.DoCloud ? 1 : 0),
                new SQLiteParameter("@cp", task.CloudProvider ?? (object)DBNull.Value),
                new SQLiteParameter("@dd", task.DoDeleteNow ? 1 : 0),
                new SQLiteParameter("@de", task.DoEmail ? 1 : 0),
                new SQLiteParameter("@u", SqliteDb.UtcNowText())
            };
        }

        private static MssqlTaskDto Read(System.Data.DataRow row)
        {
            // Nullable text columns map NULL to null, and both timestamps go through Parse.
            return new MssqlTaskDto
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

        private static DateTime? Parse(object value)
        {
            // Both null and DBNull mean no timestamp; any other value is converted to text and
            // passed to SqliteDb.ParseUtc.
            if (value == null || value == DBNull.Value) return null;
            return SqliteDb.ParseUtc(Convert.ToString(value));
        }
    }
}
