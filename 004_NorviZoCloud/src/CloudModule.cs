/*
 * Connects cloud storage providers to the core runtime. Register applies the TLS policy and
 * installs CloudRuntimeImpl as CloudRuntime.Handler. On each call, the runtime reads the
 * provider's account from the SQLite store, builds a new storage object through
 * CloudStorageFactory, and checks that the provider is implemented and its account is complete.
 * For Baidu, it also attaches callbacks that log upload messages and save updated account data
 * back to the store.
 */
using System;
using NorviZo.Baidu;
using NorviZo.Core;
using NorviZo.Core.Cloud;
using NorviZo.Core.Data;
using NorviZo.Core.Store;
using NorviZo.Ctyun;
using NorviZo.Qiniu;
using NorviZo.TencentCloud;

namespace NorviZo.Cloud
{
    /// <summary>
    /// 云存储模块注册入口。
    /// 调用一次 CloudModule.Register()，应用 TLS 策略，
    /// 并把上传/删除能力接入 Core 的 ICloudRuntime。
    /// </summary>
    public static class CloudModule
    {
        public static void Register()
        {
            // The TLS policy is applied before the handler is installed, so it is already in
            // effect when the first upload or delete reaches a provider.
            TlsPolicy.Apply();
            CloudRuntime.Handler = new CloudRuntimeImpl();
        }
    }

    internal sealed class CloudRuntimeImpl : ICloudRuntime
    {
        public bool IsReady(SqliteDb db, string provider)
        {
            // Returns false instead of throwing. A null or empty key is rejected here because the
            // factory would throw NotSupportedException for it as an unknown provider.
            if (string.IsNullOrEmpty(provider)) return false;
            var storage = CloudStorageFactory.Create(provider, CloudAccountStore.Get(db, provider));
            return storage.IsImplemented && AccountReady(provider, CloudAccountStore.Get(db, provider));
        }

        public void Upload(SqliteDb db, string provider, string localPath, string remoteKey)
        {
            var cfg = SettingsStore.Get(db);
            // Throws before any settings are applied if the provider is not implemented or its
            // account is incomplete.
            var storage = CreateReady(db, provider);
            // 上传速度由设置中的最小/最大区间得出，通过 SetSpeed 注入 Provider
            int kbps = CloudSpeed.UploadKbps(cfg.UploadMinKbps, cfg.UploadMaxKbps);
            storage.SetSpeed(kbps, kbps);
            storage.SetParallel(cfg.UploadParallel);

            // 百度上传过程的消息写入云盘存储日志；含“失败”的消息以 error 级记录。
            var baidu = storage as BaiduStorage;
            if (baidu != null)
            {
                baidu.OnLog = line => LogStore.Add(db, "baidu", "auto",
                    (line ?? "").IndexOf("失败", StringComparison.Ordinal) >= 0 ? "error" : "ok",
                    System.IO.Path.GetFileName(localPath), line);
            }
            try
            {
                storage.Upload(localPath, remoteKey);
            }
            finally
            {
                // Detaches the callback even when Upload throws, so the closure over db and
                // localPath does not remain on the storage object.
                if (baidu != null) baidu.OnLog = null;
            }
        }

        public int DeleteExpired(SqliteDb db, string provider, string prefix, DateTime olderThanUtc, Action<string> onDeleted)
        {
            var storage = CreateReady(db, provider);
            return storage.DeleteExpired(prefix, olderThanUtc, onDeleted);
        }

        public void DiscardUpload(string localPath)
        {
            // 备份文件被永久删除时，清理它可能遗留的分片断点进度文件（仅百度上传用到）
            if (string.IsNullOrEmpty(localPath)) return;
            BaiduUploadCheckpoint.Delete(AppPaths.DataDirectory, localPath);
        }

        private static NorviZo.Contracts.Cloud.ICloudStorage CreateReady(SqliteDb db, string provider)
        {
            var account = CloudAccountStore.Get(db, provider);
            var storage = CloudStorageFactory.Create(provider, account);
            // Repeats the checks in IsReady but throws instead, so Upload and DeleteExpired stop
            // with a message rather than calling an unconfigured provider.
            if (!storage.IsImplemented) throw new NotSupportedException("该云服务商后续开通。");
            if (!AccountReady(provider, account)) throw new InvalidOperationException("云账号未配置完成。");
            // 百度账号信息更新后持久化回写账号库
            var baidu = storage as BaiduStorage;
            if (baidu != null)
                baidu.PersistAccount = updated => NorviZo.Core.Store.CloudAccountStore.Save(db, updated);
            return storage;
        }

        private static bool AccountReady(string provider, NorviZo.Contracts.Dto.CloudAccountDto account)
        {
            if (account == null) return false;
            // The provider is matched case-insensitively. Baidu uses its own readiness flag, and
            // every other provider uses the shared IsReady.
            if (string.Equals(provider, "baidu", StringComparison.OrdinalIgnoreCase)) return account.IsBaiduReady;
            return account.IsReady;
        }
    }
}
