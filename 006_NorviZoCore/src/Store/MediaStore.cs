/*
 * Persists registered storage media in the media table. It covers listing, lookup by id, and
 * lookup by the exact serial, signature and capacity combination. It also handles registration,
 * updates to single fields, and deletion together with the media's tasks. Every row goes through
 * Read, which falls back to null or 0 for optional columns missing from the result set, so a table
 * without them still loads. A drive-letter command is a two-step exchange: RequestLetter stores
 * the command and clears the old result, then FinishLetter clears the command and stores the
 * outcome.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using NorviZo.Contracts.Dto;
using NorviZo.Core.Data;

namespace NorviZo.Core.Store
{
    public static class MediaStore
    {
        public static IList<MediaRecordDto> List(SqliteDb db)
        {
            DataTable table = db.Query("SELECT * FROM media ORDER BY id");
            var list = new List<MediaRecordDto>();
            foreach (DataRow row in table.Rows)
            {
                list.Add(Read(row));
            }

            return list;
        }

        public static MediaRecordDto GetById(SqliteDb db, long id)
        {
            DataTable table = db.Query("SELECT * FROM media WHERE id=@id", new SQLiteParameter("@id", id));
            if (table.Rows.Count == 0)
            {
                return null;
            }

            return Read(table.Rows[0]);
        }

        /// <summary>
        /// Null serial or signature are matched as "", the same substitution Insert makes. So a
        /// medium registered with a null serial is found again by passing null. With no ORDER BY,
        /// if several rows match, which one comes first is up to SQLite.
        /// </summary>
        public static MediaRecordDto Find(SqliteDb db, string serial, string signature, int capacityGb)
        {
            DataTable table = db.Query("SELECT * FROM media WHERE serial_number=@s AND disk_signature=@g AND capacity_gb=@c",
                new SQLiteParameter("@s", serial ?? ""),
                new SQLiteParameter("@g", signature ?? ""),
                new SQLiteParameter("@c", capacityGb));
            if (table.Rows.Count == 0)
            {
                return null;
            }

            return Read(table.Rows[0]);
        }

        public static long Insert(SqliteDb db, MediaRecordDto item)
        {
            // last_seen_utc and registered_utc take the same @u value, so a new record shows
            // identical times. tamper_pending starts at 0. auto_held and the letter columns are
            // not named, so they take whatever the table defines.
            db.Execute(@"INSERT INTO media (serial_number, disk_signature, capacity_gb, volume_guid, registered_utc, last_seen_utc, registered_device_id, tamper_pending)
                  VALUES (@s,@g,@c,@v,@u,@u,@d,0)",
                new SQLiteParameter("@s", item.SerialNumber ?? ""),
                new SQLiteParameter("@g", item.DiskSignature ?? ""),
                new SQLiteParameter("@c", item.CapacityGb),
                new SQLiteParameter("@v", (object)item.VolumeGuid ?? DBNull.Value),
                new SQLiteParameter("@u", SqliteDb.UtcNowText()),
                new SQLiteParameter("@d", (object)item.RegisteredDeviceId ?? DBNull.Value));
            // last_insert_rowid() reports the most recent insert on the connection that runs it.
            // It yields the new id when ExecuteScalar uses the connection that did the insert.
            return Convert.ToInt64(db.ExecuteScalar("SELECT last_insert_rowid()"));
        }

        public static void Touch(SqliteDb db, long id, string volumeGuid)
        {
            // volume_guid is overwritten every time, so passing null clears a stored GUID rather
            // than keeping it.
            db.Execute("UPDATE media SET last_seen_utc=@u, volume_guid=@v WHERE id=@id",
                new SQLiteParameter("@u", SqliteDb.UtcNowText()),
                new SQLiteParameter("@v", (object)volumeGuid ?? DBNull.Value),
                new SQLiteParameter("@id", id));
        }

        public static void RequestLetter(SqliteDb db, long id, string cmd)
        {
            // Resetting letter_result to NULL stops an earlier command's outcome from being read
            // as the answer to this one.
            db.Execute("UPDATE media SET letter_cmd=@c, letter_result=NULL WHERE id=@id",
                new SQLiteParameter("@c", cmd),
                new SQLiteParameter("@id", id));
        }

        public static void FinishLetter(SqliteDb db, long id, string result)
        {
            // Clearing letter_cmd means the command is no longer pending. A null result is stored
            // as SQL NULL.
            db.Execute("UPDATE media SET letter_cmd=NULL, letter_result=@r WHERE id=@id",
                new SQLiteParameter("@r", (object)result ?? DBNull.Value),
                new SQLiteParameter("@id", id));
        }

        public static void SetAutoHeld(SqliteDb db, long id, bool held)
        {
            db.Execute("UPDATE media SET auto_held=@h WHERE id=@id",
                new SQLiteParameter("@h", held ? 1 : 0),
                new SQLiteParameter("@id", id));
        }

        public static void SetTamper(SqliteDb db, long id, bool pending)
        {
            db.Execute("UPDATE media SET tamper_pending=@p WHERE id=@id",
                new SQLiteParameter("@p", pending ? 1 : 0),
                new SQLiteParameter("@id", id));
        }

        public static void Delete(SqliteDb db, long id)
        {
            // Dependent media_tasks rows are deleted first so none is left pointing at a removed
            // media id. The two statements are issued separately.
            db.Execute("DELETE FROM media_tasks WHERE media_id=@id", new SQLiteParameter("@id", id));
            db.Execute("DELETE FROM media WHERE id=@id", new SQLiteParameter("@id", id));
        }

        /// <summary>
        /// Only volume_guid and the columns read through GetStr or GetInt may be absent from the
        /// result set. id, serial_number, disk_signature, capacity_gb, registered_utc and
        /// last_seen_utc must exist, or indexing the row throws. A NULL serial or signature becomes
        /// "" through Convert.ToString.
        /// </summary>
        private static MediaRecordDto Read(DataRow row)
        {
            return new MediaRecordDto
            {
                Id = Convert.ToInt64(row["id"]),
                SerialNumber = Convert.ToString(row["serial_number"]),
                DiskSignature = Convert.ToString(row["disk_signature"]),
                CapacityGb = Convert.ToInt32(row["capacity_gb"]),
                VolumeGuid = row.Table.Columns.Contains("volume_guid") && row["volume_guid"] != DBNull.Value ? Convert.ToString(row["volume_guid"]) : null,
                RegisteredDeviceId = GetStr(row, "registered_device_id"),
                RegisteredUtc = SqliteDb.ParseUtc(Convert.ToString(row["registered_utc"])),
                LastSeenUtc = row["last_seen_utc"] == DBNull.Value ? (DateTime?)null : SqliteDb.ParseUtc(Convert.ToString(row["last_seen_utc"])),
                TamperPending = GetInt(row, "tamper_pending") != 0,
                AutoHeld = GetInt(row, "auto_held") != 0,
                LetterCmd = GetStr(row, "letter_cmd"),
                LetterResult = GetStr(row, "letter_result")
            };
        }

        /// <summary>
        /// Returns null for both a missing column and a NULL value, so callers cannot tell the two
        /// apart.
        /// </summary>
        private static string GetStr(DataRow row, string col)
        {
            if (!row.Table.Columns.Contains(col) || row[col] == DBNull.Value)
            {
                return null;
            }

            return Convert.ToString(row[col]);
        }

        /// <summary>
        /// A missing column or NULL reads as 0, so tamper_pending and auto_held come out false.
        /// </summary>
        private static int GetInt(DataRow row, string col)
        {
            if (!row.Table.Columns.Contains(col) || row[col] == DBNull.Value)
            {
                return 0;
            }

            return Convert.ToInt32(row[col]);
        }
    }
}
