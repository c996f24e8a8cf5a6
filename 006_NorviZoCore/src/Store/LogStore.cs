/*
 * Writes and reads rows of the SQLite logs table through SqliteDb. Add inserts an entry, filling
 * defaults for missing fields. LatestForTask returns the newest entry for one type and task name,
 * and List returns a capped, newest-first list for a type. DeleteByType and DeleteOlderThan purge
 * rows. Only Add takes the static lock, so inserts are serialized against each other but not
 * against reads or deletes. Both readers map NULL message and task_name to empty strings in
 * LogEntryDto.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using NorviZo.Contracts.Dto;
using NorviZo.Core.Data;

namespace NorviZo.Core.Store
{
    public static class LogStore
    {
        /// <summary>
        /// One gate is shared across the whole process for every database passed in. A second Add
        /// waits here even when it targets a different SqliteDb.
        /// </summary>
        private static readonly object WriteGate = new object();

        public static void Add(SqliteDb db, string type, string mode, string result, string taskName, string message)
        {
            lock (WriteGate)
            {
                // A null type is stored as "file" and a null result as "ok". A null or empty mode
                // becomes "auto". A null message or task name goes in as SQL NULL, and created_utc
                // is stamped from SqliteDb.UtcNowText.
                db.Execute("INSERT INTO logs (type, mode, result, message, task_name, created_utc) VALUES (@t,@m,@r,@msg,@n,@u)",
                    new SQLiteParameter("@t", type ?? "file"),
                    new SQLiteParameter("@m", string.IsNullOrEmpty(mode) ? "auto" : mode),
                    new SQLiteParameter("@r", result ?? "ok"),
                    new SQLiteParameter("@msg", (object)message ?? DBNull.Value),
                    new SQLiteParameter("@n", (object)taskName ?? DBNull.Value),
                    new SQLiteParameter("@u", SqliteDb.UtcNowText()));
            }
        }

        public static LogEntryDto LatestForTask(SqliteDb db, string type, string taskName)
        {
            // ORDER BY id DESC LIMIT 1 picks the most recently inserted match. A null taskName is
            // compared as "", which never matches rows whose task_name is NULL, because equality
            // with NULL is never true in SQL.
            DataTable table = db.Query("SELECT * FROM logs WHERE type=@t AND task_name=@n ORDER BY id DESC LIMIT 1",
                new SQLiteParameter("@t", type), new SQLiteParameter("@n", taskName ?? ""));
            if (table.Rows.Count == 0)
            {
                // Callers get null, not an empty DTO, when no row matches.
                return null;
            }

            DataRow row = table.Rows[0];
            return new LogEntryDto
            {
                Id = Convert.ToInt64(row["id"]),
                Type = Convert.ToString(row["type"]),
                Mode = Convert.ToString(row["mode"]),
                Result = Convert.ToString(row["result"]),
                Message = row["message"] == DBNull.Value ? "" : Convert.ToString(row["message"]),
                TaskName = row["task_name"] == DBNull.Value ? "" : Convert.ToString(row["task_name"]),
                CreatedUtc = SqliteDb.ParseUtc(Convert.ToString(row["created_utc"]))
            };
        }

        public static IList<LogEntryDto> List(SqliteDb db, string type, int take)
        {
            // Zero or negative means "use the default", so take = 0 becomes LIMIT 200.
            if (take <= 0)
            {
                take = 200;
            }

            // take is an int that is already forced positive, so the text appended to LIMIT is
            // only digits.
            DataTable table = db.Query("SELECT * FROM logs WHERE type=@t ORDER BY id DESC LIMIT " + take, new SQLiteParameter("@t", type));
            var list = new List<LogEntryDto>();
            foreach (DataRow row in table.Rows)
            {
                list.Add(new LogEntryDto
                {
                    Id = Convert.ToInt64(row["id"]),
                    Type = Convert.ToString(row["type"]),
                    Mode = Convert.ToString(row["mode"]),
                    Result = Convert.ToString(row["result"]),
                    Message = row["message"] == DBNull.Value ? "" : Convert.ToString(row["message"]),
                    TaskName = row["task_name"] == DBNull.Value ? "" : Convert.ToString(row["task_name"]),
                    CreatedUtc = SqliteDb.ParseUtc(Convert.ToString(row["created_utc"]))
                });
            }

            return list;
        }

        public static int DeleteByType(SqliteDb db, string type)
        {
            if (string.IsNullOrWhiteSpace(type))
            {
                // A blank or null type returns 0 without touching the database.
                return 0;
            }

            return db.Execute("DELETE FROM logs WHERE type=@t", new SQLiteParameter("@t", type));
        }

        public static int DeleteOlderThan(SqliteDb db, DateTime cutoffUtc)
        {
            // The comparison is textual. A row is deleted when its created_utc string sorts before
            // the round-trip ("o") text of the cutoff.
            return db.Execute("DELETE FROM logs WHERE created_utc < @c", new SQLiteParameter("@c", cutoffUtc.ToString("o")));
        }
    }
}
