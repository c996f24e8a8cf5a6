using System;
using System.Data.SQLite;
using System.IO;
using NorviZo.Contracts.Dto;
using NorviZo.Core.Data;

namespace NorviZo.Core.Device
{
    /// <summary>
    /// This machine's device id: the device_id row and AppPaths.DeviceIdFile hold the same text.
    /// </summary>
    public static class DeviceIdStore
    {
        /// <summary>
        /// The file's id stands and the row follows it. When the file is missing or empty a new id
        /// is made and written to both, and created is set (the website login is then dropped).
        /// </summary>
        public static DeviceInfoDto GetOrCreate(SqliteDb db, out bool created)
        {
            created = false;
            var id = File.Exists(AppPaths.DeviceIdFile) ? File.ReadAllText(AppPaths.DeviceIdFile).Trim() : "";
            var table = db.Query("SELECT device_id, created_utc FROM device_id WHERE id=1");
            var rowId = table.Rows.Count == 0 ? "" : Convert.ToString(table.Rows[0]["device_id"]);
            if (id.Length == 0)
            {
                id = Guid.NewGuid().ToString("N");
                created = true;
                Directory.CreateDirectory(AppPaths.DataDirectory);
                File.WriteAllText(AppPaths.DeviceIdFile, id);
            }
            var createdUtc = created || table.Rows.Count == 0 ? SqliteDb.UtcNowText() : Convert.ToString(table.Rows[0]["created_utc"]);
            if (id != rowId)
            {
                db.Execute("INSERT OR REPLACE INTO device_id (id, device_id, created_utc) VALUES (1, @d, @u)",
                    new SQLiteParameter("@d", id),
                    new SQLiteParameter("@u", createdUtc));
            }
            return new DeviceInfoDto { DeviceId = id, CreatedUtc = SqliteDb.ParseUtc(createdUtc) };
        }
    }
}
