/*
 * Persists MySQL instance definitions in the mysql_instances table in the same way as the MSSQL
 * instance store, but with no auth kind column: a username is always required, and a port of 0 or
 * less is stored as 3306. A plain password is encrypted with SecretBox on Insert, and on Update
 * unless keepPassword asks to reuse the DTO's existing ciphertext. Delete removes the instance's
 * mysql_tasks rows and then the instance row, but only after PendingFiles returns no message for
 * any of those tasks.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using NorviZo.Contracts.Dto;
using NorviZo.Core.Backup;
using NorviZo.Core.Data;
using NorviZo.Core.Security;

namespace NorviZo.Core.Store
{
    public static class MysqlInstanceStore
    {
        public static IList<MysqlInstanceDto> List(SqliteDb db)
        {
            // Ordering by id gives the same list order on every call.
            var table = db.Query("SELECT * FROM mysql_instances ORDER BY id");
            var list = new List<MysqlInstanceDto>();
            foreach (System.Data.DataRow row in table.Rows) list.Add(Read(row));
            return list;
        }

        public static MysqlInstanceDto GetById(SqliteDb db, long id)
        {
            var table = db.Query("SELECT * FROM mysql_instances WHERE id=@id",
                new SQLiteParameter("@id", id));
            // A missing id yields null, so callers must check the result.
            if (table.Rows.Count == 0) return null;
            return Read(table.Rows[0]);
        }

        public static long Insert(SqliteDb db, MysqlInstanceDto item, string passwordPlain)
        {
            db.Execute(@"INSERT INTO mysql_instances (name,server,port,username,password_protected,timeout_seconds,enabled,created_utc)
                  VALUES (@n,@s,@p,@u,@pw,@t,@e,@c)", Params(item, passwordPlain));
            // last_insert_rowid is per connection in SQLite, so this reports the new row only when
            // run on the connection that did the insert.
            return Convert.ToInt64(db.ExecuteScalar("SELECT last_insert_rowid()"));
        }

        /// <param name="keepPassword">为真时不改动密文列（密码留空 = 保持原值）。</param>
        public static void Update(SqliteDb db, MysqlInstanceDto item, string passwordPlain, bool keepPassword)
        {
            // With keepPassword true, the DTO's PasswordProtected is written back as is, so it
            // must hold the stored ciphertext; a null there clears the column.
            string protectedPassword = item.PasswordProtected;
            if (!keepPassword) protectedPassword = SecretBox.Protect(passwordPlain);

            // A port of 0 or less is stored as 3306, so -1 becomes 3306, and a timeout below 1
            // becomes 30. Params applies the same rules, so change both together.
            db.Execute(@"UPDATE mysql_instances SET name=@n, server=@s, port=@p, username=@u,
                  password_protected=@pw, timeout_seconds=@t, enabled=@e WHERE id=@id",
                new SQLiteParameter("@n", item.Name),
                new SQLiteParameter("@s", string.IsNullOrEmpty(item.Server) ? "localhost" : item.Server),
                new SQLiteParameter("@p", item.Port > 0 ? item.Port : 3306),
                new SQLiteParameter("@u", item.Username ?? (object)DBNull.Value),
                new SQLiteParameter("@pw", protectedPassword ?? (object)DBNull.Value),
                new SQLiteParameter("@t", item.TimeoutSeconds < 1 ? 30 : item.TimeoutSeconds),
                new SQLiteParameter("@e", item.Enabled ? 1 : 0),
                new SQLiteParameter("@id", item.Id));
        }

        /// <summary>
        /// 删除实例及其旗下任务。返回约束文案（非空 = 不可删除）。
        /// </summary>
        public static string Delete(SqliteDb db, long id)
        {
            // All tasks are checked first, and the first non-null message returns with no rows
            // deleted.
            var tasks = MysqlTaskStore.ListByInstance(db, id);
            for (int i = 0; i < tasks.Count; i++)
            {
                string err = PendingFiles.DeleteUnpublished(tasks[i].PendingJson,
                    tasks[i].DoNetwork, tasks[i].DoFtp, tasks[i].DoCloud);
                if (err != null) return err;
            }
            // Task rows are removed before the instance row, so no task is left referring to a
            // deleted instance id.
            db.Execute("DELETE FROM mysql_tasks WHERE instance_id=@id", new SQLiteParameter("@id", id));
            db.Execute("DELETE FROM mysql_instances WHERE id=@id", new SQLiteParameter("@id", id));
            return null;
        }

        public static string Validate(MysqlInstanceDto item)
        {
            // Checks run in order and return only the first failing message; null means the item
            // is valid.
            if (item == null || string.IsNullOrWhiteSpace(item.Name)) return "请填写实例名称。";
            if (string.IsNullOrWhiteSpace(item.Server)) return "请填写服务器。";
            // A username is required for every MySQL instance, unlike the MSSQL store, which asks
            // for it only with "sql" authentication.
            if (string.IsNullOrWhiteSpace(item.Username)) return "请填写用户名。";
            return null;
        }

        private static SQLiteParameter[] Params(MysqlInstanceDto item, string passwordPlain)
        {
            return new SQLiteParameter[]
            {
                new SQLiteParameter("@n", item.Name),
                new SQLiteParameter("@s", string.IsNullOrEmpty(item.Server) ? "localhost" : item.Server),
                new SQLiteParameter("@p", item.Port > 0 ? item.Port : 3306),
                new SQLiteParameter("@u", item.Username ?? (object)DBNull.Value),
                new SQLiteParameter("@pw", SecretBox.Protect(passwordPlain) ?? (object)DBNull.Value),
                new SQLiteParameter("@t", item.TimeoutSeconds < 1 ? 30 : item.TimeoutSeconds),
                new SQLiteParameter("@e", item.Enabled ? 1 : 0),
                new SQLiteParameter("@c", SqliteDb.UtcNowText())
            };
        }

        private static MysqlInstanceDto Read(System.Data.DataRow row)
        {
            // NULL username and password columns become null, and an enabled column is true for
            // any non-zero value.
            return new MysqlInstanceDto
            {
                Id = Convert.ToInt64(row["id"]),
                Name = Convert.ToString(row["name"]),
                Server = Convert.ToString(row["server"]),
                Port = Convert.ToInt32(row["port"]),
                Username = row["username"] == DBNull.Value ? null : Convert.ToString(row["username"]),
                PasswordProtected = row["password_protected"] == DBNull.Value ? null : Convert.ToString(row["password_protected"]),
                TimeoutSeconds = Convert.ToInt32(row["timeout_seconds"]),
                Enabled = Convert.ToInt32(row["enabled"]) != 0
            };
        }
    }
}
