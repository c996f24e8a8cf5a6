/*
 * Persists backup tasks in file_tasks and drives their run cycle. List and GetById read rows
 * through Read, and Insert and Update write them with the same field defaults. GetDue picks
 * enabled tasks whose next run time has passed and that the TaskRunLock filter lets through. A
 * runner claims a due task with TryClaim, executes it, then calls MarkResult, which stores the
 * outcome, schedules the next run and clears run_lock_utc. SavePending keeps a JSON list of
 * unfinished outputs, which Delete hands to PendingFiles before it removes a row.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using NorviZo.Contracts.Dto;
using NorviZo.Core.Data;
using NorviZo.Core.Schedule;

namespace NorviZo.Core.Store
{
    /// <summary>文件备份任务（file_tasks）CRUD + 执行标记。</summary>
    public static class FileTaskStore
    {
            /// <summary>列出全部任务（按 sort_order,id 升序）。</summary>
            public static IList<FileTaskDto> List(SqliteDb db)
            {
                // sort_order decides the order, and id breaks ties between equal sort values.
                System.Data.DataTable table = db.Query("SELECT * FROM file_tasks ORDER BY sort_order, id");
                List<FileTaskDto> list = new List<FileTaskDto>();
                foreach (System.Data.DataRow row in table.Rows)
                {
                    list.Add(Read(row));
                }
                return list;
            }

            /// <summary>按 Id 取一个任务（不存在返回 null）。</summary>
            public static FileTaskDto GetById(SqliteDb db, long id)
            {
                System.Data.DataTable table = db.Query("SELECT * FROM file_tasks WHERE id=@id", new SQLiteParameter("@id", id));
                // Delete relies on null here rather than an exception for an unknown id.
                if (table.Rows.Count == 0) return null;
                return Read(table.Rows[0]);
            }

            /// <summary>取已启用且到期、未被锁住的任务。</summary>
            public static IList<FileTaskDto> GetDue(SqliteDb db, DateTime utcNow)
            {
                // next_run_utc is stored as round-trip "o" text and compared as text, so the
                // comparison with @n only orders correctly while both sides use that same format.
                // The TaskRunLock fragment is spliced in before ORDER BY, and StaleParam supplies
                // the parameter it needs.
                System.Data.DataTable table = db.Query("SELECT * FROM file_tasks WHERE enabled=1 AND next_run_utc IS NOT NULL AND next_run_utc<=@n" + TaskRunLock.DueLockSql + " ORDER BY sort_order, id",
                    new SQLiteParameter("@n", utcNow.ToString("o")), TaskRunLock.StaleParam(utcNow));
                List<FileTaskDto> list = new List<FileTaskDto>();
                foreach (System.Data.DataRow row in table.Rows)
                {
                    list.Add(Read(row));
                }
                return list;
            }

            /// <summary>插入一个任务，返回新行 Id。</summary>
            public static long Insert(SqliteDb db, FileTaskDto task)
            {
                // Params supplies all 17 parameters, including @utc for created_utc, which Update
                // never touches.
                db.Execute(
                    "INSERT INTO file_tasks (name,enabled,source_kind,source_path,retry_minutes,sort_order,cycle_kind,cycle_interval,\r\n                  next_run_utc,do_network,do_ftp,do_cloud,cloud_provider,do_delete_now,do_email,post_program,created_utc)\r\n                  VALUES (@name,@en,@sk,@sp,@rm,@so,@ck,@ci,@nr,@dn,@df,@dc,@cp,@dd,@de,@pp,@utc)",
                    Params(task, true));
                // last_insert_rowid reports the rowid of the latest insert on the connection that
                // runs this query, which gives the new task's id.
                object id = db.ExecuteScalar("SELECT last_insert_rowid()");
                return Convert.ToInt64(id);
            }

            /// <summary>按 Id 更新（含顺序/周期/执行节点）。</summary>
            public static void Update(SqliteDb db, FileTaskDto task)
            {
                // Repeats the normalization in Params, so the two must be kept in step: for
                // example, RetryMinutes 0 is stored as 5 and CycleInterval -2 as 1. run_count,
                // last_run_utc, pending_json and the lock column are not changed by an edit.
                db.Execute(
                    "UPDATE file_tasks SET name=@name, enabled=@en, source_kind=@sk, source_path=@sp, retry_minutes=@rm,\r\n                  sort_order=@so, cycle_kind=@ck, cycle_interval=@ci, next_run_utc=@nr, do_network=@dn, do_ftp=@df,\r\n                  do_cloud=@dc, cloud_provider=@cp, do_delete_now=@dd, do_email=@de, post_program=@pp\r\n                  WHERE id=@id",
                    new SQLiteParameter("@name", task.Name),
                    new SQLiteParameter("@en", task.Enabled ? 1 : 0),
                    new SQLiteParameter("@sk", task.SourceKind ?? "local"),
                    new SQLiteParameter("@sp", task.SourcePath ?? ""),
                    new SQLiteParameter("@rm", task.RetryMinutes < 1 ? 5 : task.RetryMinutes),
                    new SQLiteParameter("@so", task.SortOrder),
                    new SQLiteParameter("@ck", task.CycleKind ?? "day"),
                    new SQLiteParameter("@ci", task.CycleInterval < 1 ? 1 : task.CycleInterval),
                    new SQLiteParameter("@nr", task.NextRunUtc.HasValue ? (object)task.NextRunUtc.Value.ToString("o") : DBNull.Value),
                    new SQLiteParameter("@dn", task.DoNetwork ? 1 : 0),
                    new SQLiteParameter("@df", task.DoFtp ? 1 : 0),
                    new SQLiteParameter("@dc", task.DoCloud ? 1 : 0),
                    new SQLiteParameter("@cp", task.CloudProvider ?? (object)DBNull.Value),
                    new SQLiteParameter("@dd", task.DoDeleteNow ? 1 : 0),
                    new SQLiteParameter("@de", task.DoEmail ? 1 : 0),
                    new SQLiteParameter("@pp", task.PostProgram ?? (object)DBNull.Value),
                    new SQLiteParameter("@id", task.Id));
            }

            /// <summary>保存上次未跑完的产物清单（null＝清除）。</summary>
            public static void SavePending(SqliteDb db, long id, string json)
            {
                // A null json writes NULL, which Read turns back into a null PendingJson.
                db.Execute("UPDATE file_tasks SET pending_json=@p WHERE id=@id",
                    new SQLiteParameter("@p", json ?? (object)DBNull.Value),
                    new SQLiteParameter("@id", id));
            }

            /// <summary>删任务。先删从未发布到目的地（网盘/FTP/网络）的本地残留；任一没删掉就拒删、
            /// 返回原因＝留库别删（清单丢了本机包将永远找不到）。返回 null 表示可以走删除确认。</summary>
            public static string Delete(SqliteDb db, long id)
            {
                FileTaskDto task = GetById(db, id);
                // An unknown id returns null, the same value as "may be deleted", so the caller
                // goes on to confirmation for a row that no longer exists.
                if (task == null) return null;
                // The destination flags tell PendingFiles which targets each leftover was meant
                // for. Any non-null text it returns is passed back as the reason, and the row is
                // kept.
                string refusal = NorviZo.Core.Backup.PendingFiles.DeleteUnpublished(task.PendingJson,
                    task.DoNetwork, task.DoFtp, task.DoCloud);
                if (refusal != null) return refusal;
                // The row goes only after the local leftovers are gone, because pending_json is
                // the only record of where those packages are.
                db.Execute("DELETE FROM file_tasks WHERE id=@id", new SQLiteParameter("@id", id));
                return null;
            }

        /// <summary>文件任务抢占执行锁（与计划任务共用机制）。</summary>
        public static bool TryClaim(SqliteDb db, long id, DateTime utcNow)
        {
            // Claims against the file_tasks table; a true result is meant to be followed by
            // MarkResult, which releases the lock.
            return TaskRunLock.TryClaim(db, "file_tasks", id, utcNow);
        }

            /// <summary>执行后登记上次执行结果 + 下次执行时间（成功按周期，失败按重试分钟数）。</summary>
            public static void MarkResult(SqliteDb db, FileTaskDto task, bool ok, DateTime utcNow)
            {
                // Success takes the next time from the cycle, and failure retries after
                // RetryMinutes. Example: a failure with RetryMinutes 0 uses 5, so the next run is
                // utcNow plus 5 minutes.
                DateTime? next = null;
                bool enabled = task.Enabled;
                if (ok)
                {
                    // 周期算不出下次时间则停用。
                    next = ScheduleCalculator.NextAfter(task.CycleKind, task.CycleInterval, utcNow);
                    // If the cycle yields no next time, next stays null and the task is disabled,
                    // so GetDue, which needs enabled=1 and a non-null next_run_utc, will not
                    // return it again.
                    if (!next.HasValue) enabled = false;
                }
                else
                {
                    int retry = task.RetryMinutes < 1 ? 5 : task.RetryMinutes;
                    next = utcNow.AddMinutes(retry);
                }
                // run_count goes up on both success and failure, and run_lock_utc is cleared in
                // the same statement that sets the new schedule.
                db.Execute("UPDATE file_tasks SET last_run_utc=@lr, next_run_utc=@nr, run_count=run_count+1, enabled=@en, run_lock_utc=NULL WHERE id=@id",
                    new SQLiteParameter("@lr", utcNow.ToString("o")),
                    new SQLiteParameter("@nr", next.HasValue ? (object)next.Value.ToString("o") : DBNull.Value),
                    new SQLiteParameter("@en", enabled ? 1 : 0),
                    new SQLiteParameter("@id", task.Id));
            }

            /// <summary>
            /// Maps one row to a DTO. Nullable text columns are checked for DBNull, while the
            /// integer columns are converted directly and so need a value in every row.
            /// </summary>
            private static FileTaskDto Read(System.Data.DataRow row)
            {
                return new FileTaskDto
                {
                    Id = Convert.ToInt64(row["id"]),
                    Name = Convert.ToString(row["name"]),
                    Enabled = Convert.ToInt32(row["enabled"]) != 0,
                    SourceKind = Convert.ToString(row["source_kind"]),
                    SourcePath = Convert.ToString(row["source_path"]),
                    RetryMinutes = Convert.ToInt32(row["retry_minutes"]),
                    SortOrder = Convert.ToInt32(row["sort_order"]),
                    CycleKind = Convert.ToString(row["cycle_kind"]),
                    CycleInterval = Convert.ToInt32(row["cycle_interval"]),
                    NextRunUtc = ParseTime(row["next_run_utc"]),
                    LastRunUtc = ParseTime(row["last_run_utc"]),
                    RunCount = Convert.ToInt32(row["run_count"]),
                    DoNetwork = Convert.ToInt32(row["do_network"]) != 0,
                    DoFtp = Convert.ToInt32(row["do_ftp"]) != 0,
                    DoCloud = Convert.ToInt32(row["do_cloud"]) != 0,
                    CloudProvider = row["cloud_provider"] == DBNull.Value ? null : Convert.ToString(row["cloud_provider"]),
                    DoDeleteNow = Convert.ToInt32(row["do_delete_now"]) != 0,
                    DoEmail = Convert.ToInt32(row["do_email"]) != 0,
                    PostProgram = row["post_program"] == DBNull.Value ? null : Convert.ToString(row["post_program"]),
                    PendingJson = row["pending_json"] == DBNull.Value ? null : Convert.ToString(row["pending_json"]),
                };
            }

            /// <summary>
            /// Missing times stay null instead of being parsed.
            /// </summary>
            private static DateTime? ParseTime(object value)
            {
                if (value == null || value == DBNull.Value) return null;
                return SqliteDb.ParseUtc(Convert.ToString(value));
            }

            /// <summary>
            /// Builds Insert's parameter set. Because of these defaults, GetById after Insert
            /// returns normalized values rather than the ones passed in.
            /// </summary>
            private static SQLiteParameter[] Params(FileTaskDto task, bool insert)
            {
                SQLiteParameter[] p = new SQLiteParameter[17];
                p[0] = new SQLiteParameter("@name", task.Name);
                p[1] = new SQLiteParameter("@en", task.Enabled ? 1 : 0);
                p[2] = new SQLiteParameter("@sk", task.SourceKind ?? "local");
                p[3] = new SQLiteParameter("@sp", task.SourcePath ?? "");
                // Retry minutes below 1, including 0 and negatives, fall back to 5, the same value
                // MarkResult uses.
                p[4] = new SQLiteParameter("@rm", task.RetryMinutes < 1 ? 5 : task.RetryMinutes);
                p[5] = new SQLiteParameter("@so", task.SortOrder);
                p[6] = new SQLiteParameter("@ck", task.CycleKind ?? "day");
                p[7] = new SQLiteParameter("@ci", task.CycleInterval < 1 ? 1 : task.CycleInterval);
                // Stored in "o" format so GetDue's text comparison and SqliteDb.ParseUtc see one
                // consistent form.
                p[8] = new SQLiteParameter("@nr", task.NextRunUtc.HasValue ? (object)task.NextRunUtc.Value.ToString("o") : DBNull.Value);
                p[9] = new SQLiteParameter("@dn", task.DoNetwork ? 1 : 0);
                p[10] = new SQLiteParameter("@df", task.DoFtp ? 1 : 0);
                p[11] = new SQLiteParameter("@dc", task.DoCloud ? 1 : 0);
                p[12] = new SQLiteParameter("@cp", task.CloudProvider ?? (object)DBNull.Value);
                p[13] = new SQLiteParameter("@dd", task.DoDeleteNow ? 1 : 0);
                p[14] = new SQLiteParameter("@de", task.DoEmail ? 1 : 0);
                p[15] = new SQLiteParameter("@pp", task.PostProgram ?? (object)DBNull.Value);
                p[16] = new SQLiteParameter("@utc", SqliteDb.UtcNowText());
                return p;
            }
    }
}
