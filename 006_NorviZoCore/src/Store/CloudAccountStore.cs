/*
 * Keeps one row per cloud provider in cloud_accounts. Provider and enabled are stored as plain
 * columns, and every other setting is serialized to JSON and passed through SecretBox before it is
 * stored. Get reverses that path: it unprotects, deserializes, then overlays the plain columns.
 * Save builds the JSON bundle and does a select-then-insert-or-update keyed on provider. The
 * readiness helpers, ClearBaidu and EnabledProviders are all built on Get and Save.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using NorviZo.Contracts.Dto;
using NorviZo.Core.Data;
using NorviZo.Core.Security;

namespace NorviZo.Core.Store
{
    /// <summary>云存储账号配置：一家一行，密钥/令牌保护存储。</summary>
    public static class CloudAccountStore
    {
            /// <summary>读取某云家配置（不存在则返回空配置）。</summary>
            public static CloudAccountDto Get(SqliteDb db, string provider)
            {
                System.Data.DataTable table = db.Query("SELECT * FROM cloud_accounts WHERE provider=@p LIMIT 1",
                    new SQLiteParameter("@p", provider ?? ""));
                // A missing row is not an error: callers get a disabled account for the requested
                // provider with zone "z0", so readiness checks simply come out false.
                if (table.Rows.Count == 0)
                {
                    return new CloudAccountDto { Provider = provider, Enabled = false, Zone = "z0" };
                }
                System.Data.DataRow row = table.Rows[0];
                string json = SecretBox.Unprotect(Convert.ToString(row["fields_protected"]));
                // If the JSON yields null, an empty DTO is used so the overlay below still
                // produces a usable account.
                CloudAccountDto account = JsonUtil.FromJson<CloudAccountDto>(json) ?? new CloudAccountDto();
                // Provider and Enabled are taken from the plain columns after deserializing, so
                // these columns override whatever the protected JSON might hold.
                account.Provider = Convert.ToString(row["provider"]);
                account.Enabled = Convert.ToInt32(row["enabled"]) != 0;
                // Same "z0" default as for a missing row and as Save applies, so callers never see
                // an empty zone.
                if (string.IsNullOrEmpty(account.Zone)) account.Zone = "z0";
                return account;
            }

            /// <summary>保存某云家配置（密钥/令牌加密落盘）。</summary>
            public static void Save(SqliteDb db, CloudAccountDto account)
            {
                // Provider is the lookup key for the upsert, so an account without one is rejected
                // before anything is written.
                if (account == null || string.IsNullOrEmpty(account.Provider))
                    throw new ArgumentException("provider");
                // Only the secret-bearing and descriptive fields go into the protected bundle;
                // Provider and Enabled are left out because they live in their own columns.
                CloudAccountDto bundle = new CloudAccountDto
                {
                    Bucket = account.Bucket,
                    AccessKey = account.AccessKey,
                    SecretKey = account.SecretKey,
                    Zone = string.IsNullOrEmpty(account.Zone) ? "z0" : account.Zone,
                    AccessToken = account.AccessToken,
                    RefreshToken = account.RefreshToken,
                    TokenExpiryUtc = account.TokenExpiryUtc,
                    DisplayName = account.DisplayName,
                };
                string protectedJson = SecretBox.Protect(JsonUtil.ToJson(bundle));
                object existing = db.ExecuteScalar("SELECT id FROM cloud_accounts WHERE provider=@p LIMIT 1",
                    new SQLiteParameter("@p", account.Provider));
                // Upsert by provider: the first save inserts and stamps created_utc, while later
                // saves rewrite only enabled and the protected JSON, leaving created_utc
                // unchanged.
                if (existing == null || existing == DBNull.Value)
                {
                    db.Execute("INSERT INTO cloud_accounts (provider,enabled,fields_protected,created_utc) VALUES (@p,@e,@f,@u)",
                        new SQLiteParameter("@p", account.Provider),
                        new SQLiteParameter("@e", account.Enabled ? 1 : 0),
                        new SQLiteParameter("@f", (object)protectedJson ?? DBNull.Value),
                        new SQLiteParameter("@u", SqliteDb.UtcNowText()));
                }
                else
                {
                    db.Execute("UPDATE cloud_accounts SET enabled=@e, fields_protected=@f WHERE provider=@p",
                        new SQLiteParameter("@e", account.Enabled ? 1 : 0),
                        new SQLiteParameter("@f", (object)protectedJson ?? DBNull.Value),
                        new SQLiteParameter("@p", account.Provider));
                }
            }

            /// <summary>七牛云是否就绪（打开且密钥/空间齐全）。</summary>
            public static bool IsQiniuReady(SqliteDb db)
            {
                // Both readiness checks re-read and unprotect the row through Get; the actual
                // readiness rule lives in the DTO's property.
                return Get(db, "qiniu").IsReady;
            }

            /// <summary>百度网盘是否就绪（打开且已登录）。</summary>
            public static bool IsBaiduReady(SqliteDb db)
            {
                return Get(db, "baidu").IsBaiduReady;
            }

            /// <summary>清空百度网盘认证（重新登录用）。</summary>
            public static void ClearBaidu(SqliteDb db)
            {
                CloudAccountDto account = Get(db, "baidu");
                // Provider is set again so Save's non-empty-provider check passes. Bucket, keys
                // and zone read by Get are kept; only the login state is wiped and the account
                // disabled.
                account.Provider = "baidu";
                account.Enabled = false;
                account.AccessToken = null;
                account.RefreshToken = null;
                account.TokenExpiryUtc = null;
                account.DisplayName = null;
                Save(db, account);
            }

            /// <summary>按打开+齐全，返回已启用的云列表。</summary>
            public static IList<string> EnabledProviders(SqliteDb db)
            {
                List<string> list = new List<string>();
                // The result order is fixed, qiniu before baidu, and each check costs one query
                // and one unprotect.
                if (IsQiniuReady(db)) list.Add("qiniu");
                if (IsBaiduReady(db)) list.Add("baidu");
                return list;
            }
    }
}
