/*
 * Stores backup tasks, each tied to one registered media id, in media_tasks and keeps their
 * schedule fields current. Insert and Update apply the same defaults, so out-of-range or blank DTO
 * values are replaced before storage. Read maps every row back, tolerating a missing source_path
 * or waiting_since_utc column. Schedule state changes through SetWaiting (start or clear a wait),
 * SetNextRun and ForceDueNow (reschedule), and MarkResult (record a run and compute the next due
 * time through ScheduleCalculator). Every path except SetWaiting clears waiting_since_utc.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using NorviZo.Contracts.Dto;
using NorviZo.Core.Data;
using NorviZo.Core.Schedule;

namespace NorviZo.Core.Store
{
    public static class MediaTaskStore
    {
        public static IList<MediaTaskDto> List(SqliteDb db)
        {
            DataTable table = db.Query("SELECT * FROM media_tasks ORDER BY id");
            var list = new List<MediaTaskDto>();
            foreach (DataRow row in table.Rows)
            {
                list.Add(Read(row));
            }

            return list;
        }

        public static IList<MediaTaskDto> ListEnabled(SqliteDb db)
        {
            // Only rows with enabled=1 come back, so a task that MarkResult disabled drops out of
            // this list.
            DataTable table = db.Query("SELECT * FROM media_tasks WHERE enabled=1 ORDER BY id");
            var list = new List<MediaTaskDto>();
            foreach (DataRow row in table.Rows)
            {
                list.Add(Read(row));
            }

            return list;
        }

        public static MediaTaskDto GetById(SqliteDb db, long id)
        {
            DataTable table = db.Query("SELECT * FROM media_tasks WHERE id=@id", new SQLiteParameter("@id", id));
            if (table.Rows.Count == 0)
            {
                return null;
            }

            return Read(table.Rows[0]);
        }

        public static void ForceDueNow(SqliteDb db, long id)
        {
            // Uses the current UTC time as next_run_utc, so the task is due immediately. Going
            // through SetNextRun also clears any wait in progress.
            SetNextRun(db, id, DateTime.UtcNow);
        }

        public static void SetNextRun(SqliteDb db, long id, DateTime utc)
        {
            // The time is stored as round-trip "o" text. Clearing waiting_since_utc makes the
            // rescheduled task start a fresh wait rather than inherit the old one.
            db.Execute("UPDATE media_tasks SET next_run_utc=@n, waiting_since_utc=NULL WHERE id=@id",
                new SQLiteParameter("@n", utc.ToString("o")),
                new SQLiteParameter("@id", id));
        }

        public static long Insert(SqliteDb db, MediaTaskDto task)
        {
            // Defaults applied here: a blank source path becomes NULL, otherwise it is trimmed. An
            // empty target folder becomes the fixed default folder name. Retain versions or days
            // below 1 become 7, an empty conflict mode becomes "overwrite", an isolate level below
            // 1 becomes 2, a null cycle kind becomes "day", and a cycle interval below 1 becomes
            // 1. For example, RetainDays = 0 is stored as 7. Window times and wait minutes go in
            // unchanged, and a missing NextRunUtc is stored as NULL.
            db.Execute(@"INSERT INTO media_tasks (name,media_id,enabled,source_path,target_folder,window_start,window_end,wait_minutes,
                  retain_versions,retain_days,conflict_mode,isolate_after,isolate_level,use_sha256,
                  cycle_kind,cycle_interval,next_run_utc,created_utc)
                  VALUES (@n,@m,@e,@sp,@tf,@ws,@we,@w,@rv,@rd,@cm,@ia,@il,@sh,@ck,@ci,@nr,@u)",
                new SQLiteParameter("@n", task.Name),
                new SQLiteParameter("@m", task.MediaId),
                new SQLiteParameter("@e", task.Enabled ? 1 : 0),
                new SQLiteParameter("@sp", (object)(string.IsNullOrWhiteSpace(task.SourcePath) ? (object)DBNull.Value : task.SourcePath.Trim())),
                new SQLiteParameter("@tf", string.IsNullOrEmpty(task.TargetFolder) ? "用心云循备" : task.TargetFolder),
                new SQLiteParameter("@ws", task.WindowStart),
                new SQLiteParameter("@we", task.WindowEnd),
                new SQLiteParameter("@w", task.WaitMinutes),
                new SQLiteParameter("@rv", task.RetainVersions < 1 ? 7 : task.RetainVersions),
                new SQLiteParameter("@rd", task.RetainDays < 1 ? 7 : task.RetainDays),
                new SQLiteParameter("@cm", string.IsNullOrEmpty(task.ConflictMode) ? "overwrite" : task.ConflictMode),
                new SQLiteParameter("@ia", task.IsolateAfter ? 1 : 0),
                new SQLiteParameter("@il", task.IsolateLevel < 1 ? 2 : task.IsolateLevel),
                new SQLiteParameter("@sh", task.UseSha256 ? 1 : 0),
                new SQLiteParameter("@ck", task.CycleKind ?? "day"),
                new SQLiteParameter("@ci", task.CycleInterval < 1 ? 1 : task.CycleInterval),
                new SQLiteParameter("@nr", task.NextRunUtc.HasValue ? (object)task.NextRunUtc.Value.ToString("o") : DBNull.Value),
                new SQLiteParameter("@u", SqliteDb.UtcNowText()));
            return Convert.ToInt64(db.ExecuteScalar("SELECT last_insert_rowid()"));
        }

        public static void Update(SqliteDb db, MediaTaskDto task)
        {
            // Every editable column is rewritten from the DTO with the same defaults as Insert, so
            // the caller must pass a fully loaded task, or fields it left empty get defaulted.
            // last_run_utc and run_count are left alone, and waiting_since_utc is reset.
            db.Execute(@"UPDATE media_tasks SET name=@n, media_id=@m, enabled=@e, source_path=@sp, target_folder=@tf, window_start=@ws, window_end=@we,
                  wait_minutes=@w, retain_versions=@rv, retain_days=@rd, conflict_mode=@cm, isolate_after=@ia, isolate_level=@il,
                  use_sha256=@sh, cycle_kind=@ck, cycle_interval=@ci, next_run_utc=@nr, waiting_since_utc=NULL
                  WHERE id=@id",
                new SQLiteParameter("@n", task.Name),
                new SQLiteParameter("@m", task.MediaId),
                new SQLiteParameter("@e", task.Enabled ? 1 : 0),
                new SQLiteParameter("@sp", (object)(string.IsNullOrWhiteSpace(task.SourcePath) ? (object)DBNull.Value : task.SourcePath.Trim())),
                new SQLiteParameter("@tf", string.IsNullOrEmpty(task.TargetFolder) ? "用心云循备" : task.TargetFolder),
                new SQLiteParameter("@ws", task.WindowStart),
                new SQLiteParameter("@we", task.WindowEnd),
                new SQLiteParameter("@w", task.WaitMinutes),
                new SQLiteParameter("@rv", task.RetainVersions < 1 ? 7 : task.RetainVersions),
                new SQLiteParameter("@rd", task.RetainDays < 1 ? 7 : task.RetainDays),
                new SQLiteParameter("@cm", string.IsNullOrEmpty(task.ConflictMode) ? "overwrite" : task.ConflictMode),
                new SQLiteParameter("@ia", task.IsolateAfter ? 1 : 0),
                new SQLiteParameter("@il", task.IsolateLevel < 1 ? 2 : task.IsolateLevel),
                new SQLiteParameter("@sh", task.UseSha256 ? 1 : 0),
                new SQLiteParameter("@ck", task.CycleKind ?? "day"),
                new SQLiteParameter("@ci", task.CycleInterval < 1 ? 1 : task.CycleInterval),
                new SQLiteParameter("@nr", task.NextRunUtc.HasValue ? (object)task.NextRunUtc.Value.ToString("o") : DBNull.Value),
                new SQLiteParameter("@id", task.Id));
        }

        public static void Delete(SqliteDb db, long id)
        {
            db.Execute("DELETE FROM media_tasks WHERE id=@id", new SQLiteParameter("@id", id));
        }

        public static void SetWaiting(SqliteDb db, long id, DateTime? sinceUtc)
        {
            // A null sinceUtc stores NULL and ends the wait. A value is stored as "o" text.
            db.Execute("UPDATE media_tasks SET waiting_since_utc=@w WHERE id=@id",
                new SQLiteParameter("@w", sinceUtc.HasValue ? sinceUtc.Value.ToString("o") : (object)DBNull.Value),
                new SQLiteParameter("@id", id));
        }

        /// <summary>
        /// Records a finished run. On success the next time comes from ScheduleCalculator.NextAfter
        /// for the task's cycle. For example, a failure at 10:00 schedules a retry at 10:05
        /// whatever the cycle, with enabled left as loaded.
        /// </summary>
        public static void MarkResult(SqliteDb db, MediaTaskDto task, bool ok, DateTime utcNow)
        {
            DateTime? next = ScheduleCalculator.NextAfter(task.CycleKind, task.CycleInterval, utcNow);
            bool enabled = task.Enabled;
            // A successful run with no further occurrence disables the task and leaves
            // next_run_utc NULL.
            if (ok && !next.HasValue)
            {
                enabled = false;
            }

            if (!ok)
            {
                // Failure overrides the computed time with a fixed five-minute retry.
                next = utcNow.AddMinutes(5);
            }

            // run_count is incremented in SQL from the stored value, not from the DTO's RunCount,
            // so a stale DTO cannot reset the counter. It counts failures as well as successes.
            db.Execute("UPDATE media_tasks SET last_run_utc=@lr, next_run_utc=@nr, run_count=run_count+1, enabled=@en, waiting_since_utc=NULL WHERE id=@id",
                new SQLiteParameter("@lr", utcNow.ToString("o")),
                new SQLiteParameter("@nr", next.HasValue ? next.Value.ToString("o") : (object)DBNull.Value),
                new SQLiteParameter("@en", enabled ? 1 : 0),
                new SQLiteParameter("@id", task.Id));
        }

        /// <summary>
        /// Checks run in order, and the first failing rule returns its user-facing message. Once
        /// all local checks pass, the result of ScheduleCalculator.Validate is returned as is.
        /// Directory.Exists queries the file system, so the same task can pass or fail depending on
        /// the machine at call time. Retain values are checked raw here, so 0 is rejected, although
        /// Insert and Update would quietly store 7.
        /// </summary>
        public static string Validate(MediaTaskDto task, string bakPath)
        {
            if (task == null)
            {
                return "任务为空。";
            }

            if (string.IsNullOrWhiteSpace(task.Name))
            {
                return "请填写任务名称。";
            }

            if (task.MediaId <= 0)
            {
                return "请选择已登记介质。";
            }

            if (string.IsNullOrWhiteSpace(task.SourcePath))
            {
                return "请填写要打包的文件夹。";
            }

            if (!System.IO.Directory.Exists(task.SourcePath))
            {
                return "要打包的文件夹不存在。";
            }

            // WindowClock.Validate signals a problem by returning a non-null message, which is
            // passed straight back.
            string clock = WindowClock.Validate(task.WindowStart, task.WindowEnd);
            if (clock != null)
            {
                return clock;
            }

            if (task.RetainDays < 1 || task.RetainVersions < 1)
            {
                return "保留天数和版本数最小为 1。";
            }

            return ScheduleCalculator.Validate(task.CycleKind, task.CycleInterval, task.NextRunUtc);
        }

        /// <summary>
        /// source_path and waiting_since_utc may be absent from the result set and then read as
        /// null. All other columns must exist, and the integer ones must not be NULL, because
        /// Convert.ToInt32 throws on DBNull.
        /// </summary>
        private static MediaTaskDto Read(DataRow row)
        {
            var item = new MediaTaskDto
            {
                Id = Convert.ToInt64(row["id"]),
                Name = Convert.ToString(row["name"]),
                MediaId = Convert.ToInt64(row["media_id"]),
                Enabled = Convert.ToInt32(row["enabled"]) != 0,
                SourcePath = row.Table.Columns.Contains("source_path") && row["source_path"] != DBNull.Value ? Convert.ToString(row["source_path"]) : null,
                TargetFolder = Convert.ToString(row["target_folder"]),
                WindowStart = Convert.ToString(row["window_start"]),
                WindowEnd = Convert.ToString(row["window_end"]),
                WaitMinutes = Convert.ToInt32(row["wait_minutes"]),
                RetainVersions = Convert.ToInt32(row["retain_versions"]),
                RetainDays = Convert.ToInt32(row["retain_days"]),
                ConflictMode = Convert.ToString(row["conflict_mode"]),
                IsolateAfter = Convert.ToInt32(row["isolate_after"]) != 0,
                IsolateLevel = Convert.ToInt32(row["isolate_level"]),
                UseSha256 = Convert.ToInt32(row["use_sha256"]) != 0,
                CycleKind = Convert.ToString(row["cycle_kind"]),
                CycleInterval = Convert.ToInt32(row["cycle_interval"]),
                NextRunUtc = Parse(row["next_run_utc"]),
                LastRunUtc = Parse(row["last_run_utc"]),
                WaitingSinceUtc = row.Table.Columns.Contains("waiting_since_utc") ? Parse(row["waiting_since_utc"]) : null,
                RunCount = Convert.ToInt32(row["run_count"])
            };

            return item;
        }

        private static DateTime? Parse(object value)
        {
            // Both a null object and DBNull map to null. Anything else is turned into text and
            // handed to SqliteDb.ParseUtc.
            if (value == null || value == DBNull.Value)
            {
                return null;
            }

            return SqliteDb.ParseUtc(Convert.ToString(value));
        }
    }
}
