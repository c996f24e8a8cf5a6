/*
 * Persists SQL Server instance definitions in the mssql_instances SQLite table, mapping rows to
 * MssqlInstanceDto and back. Insert and Update encrypt a plain password with SecretBox before
 * storing it, and Read returns only that protected text. Delete first passes each task under the
 * instance to PendingFiles, and removes the task and instance rows only when no task returns a
 * message. Validate is separate from the write methods, and the writers still substitute defaults
 * for an empty server, an empty auth kind or a timeout below 1.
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
    public static class MssqlInstanceStore
    {
        public static IList<MssqlInstanceDto> List(SqliteDb db)
        {
            // Ordering by id gives the same list order on every call.
            var table = db.Query("SELECT * FROM mssql_instances ORDER BY id");
            var list = new List<MssqlInstanceDto>();
            foreach (System.Data.DataRow row in table.Rows) list.Add(Read(row));
            return list;
        }

        public static MssqlInstanceDto GetById(SqliteDb db, long id)
        {
            var table = db.Query("SELECT * FROM mssql_instances WHERE id=@id",
                new SQLiteParameter("@id", id));
            // A missing id yields null rather than an exception, so callers must check the result.
            if (table.Rows.Count == 0) return null;
            return Read(table.Rows[0]);
        }

        public static long Insert(SqliteDb db, MssqlInstanceDto item, string passwordPlain)
        {
            db.Execute(@"INSERT INTO mssql_instances (name,server,port,auth_kind,username,password_protected,timeout_seconds,enabled,created_utc)
                  VALUES (@n,@s,@p,@a,@u,@pw,@t,@e,@c)", Params(item, passwordPlain));
            // The new id is read by a second statement, and SQLite's last_insert_rowid is tracked
            // per connection, so it reports this row only if both statements run on the same
            // connection with no other insert between them.
            return Convert.ToInt64(db.ExecuteScalar("SELECT last_insert_rowid()"));
        }

        /// <param name="keepPassword">为真时不改动密文列（密码留空 = 保持原值）。</param>
        public static void Update(SqliteDb db, MssqlInstanceDto item, string passwordPlain, bool keepPassword)
        {
            // With keepPassword true, the ciphertext already on the DTO is written back unchanged,
            // so the caller must pass an item whose PasswordProtected came from the stored row; a
            // null there is written as NULL and clears the column.
            string protectedPassword = item.PasswordProtected;
            if (!keepPassword) protectedPassword = SecretBox.Protect(passwordPlain);

            // Port is stored exactly as given, with no default. Timeouts below 1 become 30
            // seconds, so 0 or -5 is stored as 30. Params applies the same defaults, so change
            // both together.
            db.Execute(@"UPDATE mssql_instances SET name=@n, server=@s, port=@p, auth_kind=@a, username=@u,
                  password_protected=@pw, timeout_seconds=@t, enabled=@e WHERE id=@id",
                new SQLiteParameter("@n", item.Name),
                new SQLiteParameter("@s", string.IsNullOrEmpty(item.Server) ? "localhost" : item.Server),
                new SQLiteParameter("@p", item.Port),
                new SQLiteParameter("@a", string.IsNullOrEmpty(item.AuthKind) ? "windows" : item.AuthKind),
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
            // Every task of the instance is checked before anything is deleted; the first non-null
            // message returns at once and leaves all rows in place.
            var tasks = MssqlTaskStore.ListByInstance(db, id);
            for (int i = 0; i < tasks.Count; i++)
            {
                string err = PendingFiles.DeleteUnpublished(tasks[i].PendingJson,
                    tasks[i].DoNetwork, tasks[i].DoFtp, tasks[i].DoCloud);
                if (err != null) return err;
            }
            // Task rows are removed before the instance row, so no task remains pointing at a
            // deleted instance id.
            db.Execute("DELETE FROM mssql_tasks WHERE instance_id=@id", new SQLiteParameter("@id", id));
            db.Execute("DELETE FROM mssql_instances WHERE id=@id", new SQLiteParameter("@id", id));
            return null;
        }

        public static string Validate(MssqlInstanceDto item)
        {
            // Checks run in order and only the first failing message is returned; null means the
            // item is valid.
            if (item == null || string.IsNullOrWhiteSpace(item.Name)) return "请填写实例名称。";
            if (string.IsNullOrWhiteSpace(item.Server)) return "请填写服务器。";
            // A username is demanded only when AuthKind is exactly "sql"; any other value,
            // including null, skips this check.
            if (item.AuthKind == "sql" && string.IsNullOrWhiteSpace(item.Username))
                return "SQL 账户请填写用户名。";
            return null;
        }

        private static SQLiteParameter[] Params(MssqlInstanceDto item, string passwordPlain)
        {
            return new SQLiteParameter[]
            {
                new SQLiteParameter("@n", item.Name),
                new SQLiteParameter("@s", string.IsNullOrEmpty(item.Server) ? "localhost" : item.Server),
                new SQLiteParameter("@p", item.Port),
                new SQLiteParameter("@a", string.IsNullOrEmpty(item.AuthKind) ? "windows" : item.AuthKind),
                new SQLiteParameter("@u", item.Username ?? (object)DBNull.Value),
                new SQLiteParameter("@pw", SecretBox.Protect(passwordPlain) ?? (object)DBNull.Value),
                new SQLiteParameter("@t", item.TimeoutSeconds < 1 ? 30 : item.TimeoutSeconds),
                new SQLiteParameter("@e", item.Enabled ? 1 : 0),
                new SQLiteParameter("@c", SqliteDb.UtcNowText())
            };
        }

        private static MssqlInstanceDto Read(System.Data.DataRow row)
        {
            // NULL username and password columns come back as null rather than empty strings, and
            // the null fallbacks in Update and Params write them back as NULL.
            return new MssqlInstanceDto
            {
                Id = Convert.ToInt64(row["id"]),
                Name = Convert.ToString(row["name"]),
                Server = Convert.ToString(row["server"]),
                Port = Convert.ToInt32(row["port"]),
                AuthKind = Convert.ToString(row["auth_kind"]),
                Username = row["username"] == DBNull.Value ? null : Convert.ToString(row["username"]),
                PasswordProtected = row["password_protected"] == DBNull.Value ? null : Convert.ToString(row["password_protected"]),
                TimeoutSeconds = Convert.ToInt32(row["timeout_seconds"]),
                Enabled = Convert.ToInt32(row["enabled"]) != 0
            };
        }
    }
}
