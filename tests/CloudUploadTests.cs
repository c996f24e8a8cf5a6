using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using NorviZo.Cloud;
using NorviZo.Contracts.Cloud;
using NorviZo.Contracts.Dto;
using NorviZo.Core;
using NorviZo.Core.Backup;
using NorviZo.Core.Cloud;
using NorviZo.Core.Store;
using Xunit;

namespace NorviZo.Tests
{
    /// <summary>Cloud uploads through CloudModule against the stand-ins started by stubs/qiniu and stubs/baidu.</summary>
    public class CloudUploadTests
    {
        // The credentials stubs/*/start.sh give the stand-ins.
        private const string QiniuAccessKey = "norvizo-test-ak", QiniuSecretKey = "norvizo-test-sk";
        private const string BaiduClientId = "norvizo-test-client", BaiduClientSecret = "norvizo-test-secret";

        /// <summary>
        /// Sends a GET for the given control path to the Baidu OAuth host named in the app settings
        /// and returns the reply body; "/stub/grant" yields the refresh token that SaveAccount
        /// stores.
        /// </summary>
        private static string BaiduStandIn(string control)
        {
            using (var web = new WebClient())
                return web.DownloadString(ConfigurationManager.AppSettings["NorviZo.Baidu.OAuthHost"] + control);
        }

        /// <summary>An enabled account in a bucket (app folder) of its own, so earlier runs' objects never count.</summary>
        private static void SaveAccount(TestRoot t, string provider, string secret)
        {
            // A null secret takes the provider's matching secret, so only the wrong-keys test
            // passes a secret of its own. A fresh GUID makes each call's bucket distinct, so
            // DeleteExpired counts only objects from this run.
            var qiniu = provider == "qiniu";
            CloudAccountStore.Save(t.Db, new CloudAccountDto
            {
                Provider = provider,
                Enabled = true,
                Bucket = "桶" + Guid.NewGuid().ToString("N"),
                AccessKey = qiniu ? QiniuAccessKey : BaiduClientId,
                SecretKey = secret ?? (qiniu ? QiniuSecretKey : BaiduClientSecret),
                RefreshToken = qiniu ? null : BaiduStandIn("/stub/grant")
            });
        }

        /// <summary>
        /// Builds a plain file task through FileBackupTests.AddTask, then switches on cloud upload
        /// for the given provider and stores the change before the id is returned.
        /// </summary>
        private static long AddCloudTask(TestRoot t, string name, string source, string provider)
        {
            var id = FileBackupTests.AddTask(t, name, source);
            var task = FileTaskStore.GetById(t.Db, id);
            task.DoCloud = true;
            task.CloudProvider = provider;
            FileTaskStore.Update(t.Db, task);
            return id;
        }

        /// <summary>
        /// The source folder is named after the task and holds a.txt containing that name; the
        /// return value is the runner's reply text.
        /// </summary>
        private static string Backup(TestRoot t, string provider, string name)
        {
            return FileBackupRunner.ExecuteNow(t.Db, AddCloudTask(t, name, t.MakeSource(name, "a.txt", name), provider));
        }

        private static void SetSoftwareId(TestRoot t, string softwareId)
        {
            var settings = SettingsStore.Get(t.Db);
            settings.SoftwareId = softwareId;
            settings.NameFlags = NameParts.FileTask | NameParts.DirTask;
            SettingsStore.Save(t.Db, settings);
        }

        [Fact]
        public void Backups_land_under_the_zip_key_and_DeleteExpired_removes_only_older_objects_under_the_prefix()
        {
            // Both providers go through the same steps, each in a TestRoot of its own.
            foreach (var provider in new[] { "qiniu", "baidu" })
            {
                using (var t = new TestRoot())
                {
                    CloudModule.Register();
                    SaveAccount(t, provider, null);
                    // The first backup runs under software id "other", so its object lies outside
                    // ProductPrefix("sid") and only the empty-prefix delete below reaches it.
                    SetSoftwareId(t, "other");
                    Assert.StartsWith("执行成功。", Backup(t, provider, "elsewhere"));
                    SetSoftwareId(t, "sid");
                    var oldKey = CloudObjectKeys.ForZip("sid", "file", "old", "old.zip");
                    var reply = Backup(t, provider, "old");
                    Assert.StartsWith("执行成功。", reply);
                    Assert.Contains(" 云上传成功 " + oldKey + "。", reply);
                    Assert.Contains(oldKey, LogStore.LatestForTask(t.Db, "file", "old").Message);
                    // The cutoff falls after the "old" upload and before the "new" one, which the
                    // sleep pushes past it.
                    var cutoff = DateTime.UtcNow;
                    // Baidu keeps whole seconds, so the newer object comes a second after the cutoff.
                    Thread.Sleep(1100);
                    Assert.StartsWith("执行成功。", Backup(t, provider, "new"));

                    var deleted = new List<string>();
                    // Objects under the "sid" prefix: "old" is older than the cutoff and "new" is
                    // not, so exactly 1 is deleted, and the callback receives its key.
                    Assert.Equal(1, CloudRuntime.Handler.DeleteExpired(t.Db, provider, CloudObjectKeys.ProductPrefix("sid"), cutoff, deleted.Add));
                    Assert.Equal(new[] { oldKey }, deleted);
                    deleted.Clear();
                    // With an empty prefix and a cutoff a minute ahead, the two objects still
                    // stored ("elsewhere" and "new") are both older, giving 2; they are sorted
                    // ordinally before the comparison.
                    Assert.Equal(2, CloudRuntime.Handler.DeleteExpired(t.Db, provider, "", DateTime.UtcNow.AddMinutes(1), deleted.Add));
                    Assert.Equal(new[] { CloudObjectKeys.ForZip("other", "file", "elsewhere", "elsewhere.zip"),
                        CloudObjectKeys.ForZip("sid", "file", "new", "new.zip") }, deleted.OrderBy(k => k, StringComparer.Ordinal));
                }
            }
        }

        [Fact]
        public void Baidu_failed_part_keeps_pending_and_checkpoint_and_the_next_run_sends_only_the_missing_parts()
        {
            using (var t = new TestRoot())
            {
                CloudModule.Register();
                SaveAccount(t, "baidu", null);
                var granted = CloudAccountStore.Get(t.Db, "baidu").RefreshToken;
                var settings = SettingsStore.Get(t.Db);
                // With one upload at a time, the two part log rows checked below come in part
                // order.
                settings.UploadParallel = 1;
                SettingsStore.Save(t.Db, settings);
                var source = t.MakeSource("big");
                var data = new byte[9 * 1024 * 1024];
                new Random(7).NextBytes(data);
                File.WriteAllBytes(Path.Combine(source, "big.bin"), data);
                var id = AddCloudTask(t, "big", source, "baidu");
                // partseq=1 is the second part: the log counts parts from 1, so the failure
                // appears as "分片 2/3".
                BaiduStandIn("/stub/fail?partseq=1");

                var reply = FileBackupRunner.ExecuteNow(t.Db, id);

                Assert.StartsWith("执行失败。", reply);
                Assert.Contains("云上传失败：百度网盘分片上传失败，下次续传：百度网盘答复为空（HTTP 200）。", reply);
                Assert.NotNull(FileTaskStore.GetById(t.Db, id).PendingJson);
                Assert.Single(Directory.GetFiles(AppPaths.BaiduUploadDirectory));
                // Reversed so the oldest row comes first: part 1 succeeded, then part 2 failed.
                var parts = LogStore.List(t.Db, "baidu", 10).Reverse().ToList();
                Assert.Equal(new[] { "ok", "error" }, parts.Select(p => p.Result));
                Assert.StartsWith("分片 1/3 已上传", parts[0].Message);
                Assert.StartsWith("分片 2/3 上传失败", parts[1].Message);
                var saved = CloudAccountStore.Get(t.Db, "baidu");
                // The first run refreshed the authorization, so the refresh token differs from the
                // granted one and an access token with an expiry more than 29 days away is saved.
                Assert.NotEqual(granted, saved.RefreshToken);
                Assert.False(string.IsNullOrEmpty(saved.AccessToken));
                Assert.True(saved.TokenExpiryUtc > DateTime.UtcNow.AddDays(29));

                reply = FileBackupRunner.ExecuteNow(t.Db, id);

                Assert.StartsWith("执行成功。", reply);
                Assert.Contains("沿用未传完的包", reply);
                Assert.Contains(" 云上传成功 " + CloudObjectKeys.ForZip(settings.SoftwareId, "file", "big", ""), reply);
                // Skipping the first run's two rows leaves only the resumed run; Substring(0, 6)
                // keeps "分片 n/3", showing that part 1 was not sent again.
                parts = LogStore.List(t.Db, "baidu", 10).Reverse().Skip(2).ToList();
                Assert.Equal(new[] { "分片 2/3", "分片 3/3" }, parts.Select(p => p.Message.Substring(0, 6)));
                Assert.Null(FileTaskStore.GetById(t.Db, id).PendingJson);
                Assert.Empty(Directory.GetFiles(AppPaths.BaiduUploadDirectory));
                // The saved access token was still valid, so no second refresh happened.
                Assert.Equal(saved.RefreshToken, CloudAccountStore.Get(t.Db, "baidu").RefreshToken);
            }
        }

        [Fact]
        public void Wrong_keys_fail_with_the_service_message_and_Ctyun_and_Tencent_still_refuse()
        {
            using (var t = new TestRoot())
            {
                CloudModule.Register();
                SaveAccount(t, "qiniu", "wrong-secret");
                SaveAccount(t, "baidu", "wrong-secret");

                var qiniu = Backup(t, "qiniu", "q");
                Assert.StartsWith("执行失败。", qiniu);
                Assert.Contains("云上传失败：七牛云拒绝请求（401）：bad token。", qiniu);
                Assert.Contains("云上传失败：百度网盘授权刷新失败：Client authentication failed。", Backup(t, "baidu", "b"));
                // No ctyun account was saved, and the run still fails with the provider's "opened
                // later" message.
                Assert.Contains("云上传失败：该云服务商后续开通。", Backup(t, "ctyun", "c"));
                SaveAccount(t, "tencent", "any-secret");
                // Even with a saved account, tencent is reported as not ready.
                Assert.False(CloudRuntime.Handler.IsReady(t.Db, "tencent"));
            }
        }
    }
}
