using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using ICSharpCode.SharpZipLib.Zip;
using NorviZo.Contracts.Dto;
using NorviZo.Core.Backup;
using NorviZo.Core.Store;
using NorviZo.Core.Transfer;
using Xunit;

namespace NorviZo.Tests
{
    /// <summary>
    /// Share, FTP and mail channels against stubs/mpr and the servers stubs/channels/start.sh runs on 127.0.0.1.
    /// </summary>
    public class ChannelTests : IDisposable
    {
        private static readonly string FtpRoot = Environment.GetEnvironmentVariable("NORVIZO_FTP_DIR") ?? "/tmp/norvizo-ftp";
        private static readonly string MailDir = Path.Combine(Environment.GetEnvironmentVariable("NORVIZO_MAIL_DIR") ?? "/tmp/norvizo-mail", "new");
        /// <summary>
        /// xUnit builds one instance per test, so each test gets its own share and FTP folders,
        /// task name and mail subject.
        /// </summary>
        private readonly string _id = "t" + Guid.NewGuid().ToString("N").Substring(0, 10);
        private readonly TestRoot _root = new TestRoot();

        // The share \\tmp\norvizo-share is the folder /tmp/norvizo-share under MONO_IOMAP=all.
        private string ShareDir
        {
            get { return Path.Combine("/tmp/norvizo-share", _id); }
        }

        private string Unc
        {
            get { return @"\\tmp\norvizo-share\" + _id; }
        }

        private string FtpDir
        {
            get { return Path.Combine(FtpRoot, _id); }
        }

        private UncSettingsDto UncSet(string sub)
        {
            return new UncSettingsDto { Path = Unc + @"\" + sub, User = "u", Domain = "d", Password = "p" };
        }

        private FtpSettingsDto FtpSet(string dir, string password = "norvizo-test")
        {
            return new FtpSettingsDto { Host = "127.0.0.1", Port = 2121, User = "norvizo", Password = password, RemoteDir = dir, Passive = true };
        }

        /// <summary>
        /// Mails() finds a test's mail by "report " + _id, so {任务} in the subject has to become the
        /// task name, which AddTask sets to _id.
        /// </summary>
        private SmtpSettingsDto SmtpSet(string when, int port = 2525)
        {
            return new SmtpSettingsDto
            {
                Host = "127.0.0.1", Port = port, From = "bak@example.com", To = "ops@example.com",
                Subject = "report {任务}", SendAfterTask = true, SendWhen = when
            };
        }

        /// <summary>
        /// NextRunUtc is an hour ahead, so the task is not due by itself and runs only through
        /// ExecuteNow.
        /// </summary>
        private long AddTask(string kind, string source, bool network, bool ftp, bool delete)
        {
            return FileTaskStore.Insert(_root.Db, new FileTaskDto
            {
                Name = _id, Enabled = true, SourceKind = kind, SourcePath = source, CycleKind = "day", CycleInterval = 1,
                NextRunUtc = DateTime.UtcNow.AddHours(1), DoNetwork = network, DoFtp = ftp, DoEmail = true, DoDeleteNow = delete
            });
        }

        private static string[] Zips(string dir)
        {
            return Directory.Exists(dir) ? Directory.GetFiles(dir, "*.zip", SearchOption.AllDirectories) : new string[0];
        }

        private int Mails()
        {
            return Directory.Exists(MailDir) ? Directory.GetFiles(MailDir).Count(f => File.ReadAllText(f).Contains("report " + _id)) : 0;
        }

        /// <summary>
        /// Writes a one-byte file and backdates its write time by the given days; 0 leaves it at
        /// about now.
        /// </summary>
        private static void Old(string path, int days)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "x");
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddDays(-days));
        }

        public ChannelTests()
        {
            // The share root exists, so a UNC path under it fails only on the subfolder a test
            // names, as "missing" does below.
            Directory.CreateDirectory(ShareDir);
        }

        public void Dispose()
        {
            _root.Dispose();
            foreach (var dir in new[] { ShareDir, FtpDir })
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }

        [Fact]
        public void Task_sends_zip_to_share_and_ftp_mails_when_SendWhen_says_and_deletes_local_zip()
        {
            var src = _root.MakeSource("src", "a.txt", "alpha");
            SettingsStore.SaveXfer(_root.Db, "unc", UncSet("out"));
            SettingsStore.SaveXfer(_root.Db, "ftp", FtpSet("/" + _id));
            SettingsStore.SaveXfer(_root.Db, "smtp", SmtpSet("success"));
            var task = AddTask("local", src, true, true, true);

            var reply = FileBackupRunner.ExecuteNow(_root.Db, task);

            Assert.True(reply.StartsWith("执行成功。"), reply);
            var onShare = Zips(Path.Combine(ShareDir, "out"));
            var onFtp = Zips(FtpDir);
            Assert.Single(onShare);
            Assert.Equal(Path.GetFileName(onShare[0]), Path.GetFileName(Assert.Single(onFtp)));
            Assert.Empty(Zips(_root.Bak));
            Assert.Equal(1, Mails());

            // With SendWhen "fail", a successful run mails nothing, so the count stays at 1.
            SettingsStore.SaveXfer(_root.Db, "smtp", SmtpSet("fail"));
            Assert.StartsWith("执行成功。", FileBackupRunner.ExecuteNow(_root.Db, task));
            Assert.Equal(1, Mails());
        }

        [Fact]
        public void Failed_channel_keeps_pending_zip_and_next_run_sends_only_that_channel()
        {
            var src = _root.MakeSource("src", "a.txt", "alpha");
            SettingsStore.SaveXfer(_root.Db, "unc", UncSet("out"));
            SettingsStore.SaveXfer(_root.Db, "ftp", FtpSet("/" + _id, "wrong"));
            SettingsStore.SaveXfer(_root.Db, "smtp", SmtpSet("fail"));
            var task = AddTask("local", src, true, true, true);

            var reply = FileBackupRunner.ExecuteNow(_root.Db, task);

            Assert.StartsWith("执行失败。", reply);
            Assert.Contains("FTP 失败", reply);
            Assert.Equal(1, Mails());
            var local = Assert.Single(Zips(_root.Bak));
            // The pending entry records which channels already took the zip: the share did, FTP
            // did not.
            var pending = PendingBackup.Parse(FileTaskStore.GetById(_root.Db, task).PendingJson).Items[0];
            Assert.True(pending.NetworkOk);
            Assert.False(pending.FtpOk);
            // Removing the share copy lets the check below prove that the second run does not send
            // to the share again.
            File.Delete(Assert.Single(Zips(ShareDir)));

            SettingsStore.SaveXfer(_root.Db, "ftp", FtpSet("/" + _id));
            reply = FileBackupRunner.ExecuteNow(_root.Db, task);

            Assert.True(reply.StartsWith("执行成功。"), reply);
            Assert.Contains("沿用未传完的包", reply);
            // The retry sends the kept zip, so the name on FTP matches the local one.
            Assert.Equal(Path.GetFileName(local), Path.GetFileName(Assert.Single(Zips(FtpDir))));
            Assert.Empty(Zips(ShareDir));
            Assert.False(File.Exists(local));
            // Once every channel is done, the local zip is deleted and the pending entry cleared.
            Assert.Null(FileTaskStore.GetById(_root.Db, task).PendingJson);
        }

        [Fact]
        public void Ftp_source_is_downloaded_with_server_times_and_removed_and_share_source_is_read_in_place()
        {
            var when = new DateTime(2020, 1, 2, 3, 4, 6, DateTimeKind.Utc);
            Old(Path.Combine(FtpDir, "src", "a.txt"), 0);
            Old(Path.Combine(FtpDir, "src", "sub", "b.txt"), 0);
            // Zip entry times keep two-second steps, so an even second such as 03:04:06 comes back
            // exactly.
            File.SetLastWriteTimeUtc(Path.Combine(FtpDir, "src", "sub", "b.txt"), when);
            // '#' starts a URI fragment and '%41' is an escaped 'A', so either name would change
            // if put unescaped into an FTP URI.
            Old(Path.Combine(FtpDir, "src", "c#1.txt"), 0);
            Old(Path.Combine(FtpDir, "src", "d%41.txt"), 0);
            SettingsStore.SaveXfer(_root.Db, "ftp", FtpSet("/"));
            // The download goes to a temporary talnonix-ftp-* folder, and the count must be the
            // same after the run.
            var temps = Directory.GetDirectories(Path.GetTempPath(), "talnonix-ftp-*").Length;

            var reply = FileBackupRunner.ExecuteNow(_root.Db, AddTask("ftp", "/" + _id + "/src", false, false, false));

            Assert.True(reply.StartsWith("执行成功。"), reply);
            Assert.Equal(temps, Directory.GetDirectories(Path.GetTempPath(), "talnonix-ftp-*").Length);
            var packed = Assert.Single(Zips(_root.Bak));
            using (var zip = new ZipFile(packed))
            {
                Assert.Equal(4, (int)zip.Count);
                Assert.NotNull(zip.GetEntry("c#1.txt"));
                Assert.NotNull(zip.GetEntry("d%41.txt"));
                // Zip times are local, hence the conversion before comparing with the UTC server
                // time.
                Assert.Equal(when, zip.GetEntry("sub/b.txt").DateTime.ToUniversalTime());
            }
            File.Delete(packed);

            Old(Path.Combine(ShareDir, "in", "c.txt"), 0);
            var share = AddTask("unc", Unc + @"\in", false, false, false);
            Assert.StartsWith("执行成功。", FileBackupRunner.ExecuteNow(_root.Db, share));
            using (var zip = new ZipFile(Assert.Single(Zips(_root.Bak))))
                Assert.NotNull(zip.GetEntry("c.txt"));
        }

        [Fact]
        public void Channel_tests_pass_against_the_servers_and_fail_with_a_message()
        {
            Directory.CreateDirectory(Path.Combine(ShareDir, "out"));
            Directory.CreateDirectory(FtpDir);

            UncShare.Test(UncSet("out"));
            FtpUtil.Test(FtpSet("/" + _id));
            MailUtil.Test(SmtpSet("all"));

            // Only the missing subfolder is reported here; an unknown share fails earlier, at
            // connecting.
            Assert.Contains("共享路径不可读", Assert.Throws<DirectoryNotFoundException>(() => UncShare.Test(UncSet("missing"))).Message);
            var share = new UncSettingsDto { Path = @"\\tmp\no-such-share-" + _id + @"\x" };
            Assert.Contains("连接共享失败", Assert.Throws<Win32Exception>(() => UncShare.Test(share)).Message);
            // FTP reply 530 means the login failed, and 550 means the folder is not there.
            Assert.Contains("530", Assert.Throws<WebException>(() => FtpUtil.Test(FtpSet("/" + _id, "wrong"))).Message);
            Assert.Contains("550", Assert.Throws<WebException>(() => FtpUtil.Test(FtpSet("/" + _id + "/missing"))).Message);
            // The test expects no SMTP server on port 2.
            Assert.NotEmpty(Assert.Throws<SmtpException>(() => MailUtil.Test(SmtpSet("all", 2))).Message);
        }

        [Fact]
        public void DeleteOldZips_on_share_and_ftp_remove_only_zips_older_than_the_days_and_zero_days_nothing()
        {
            // Each folder gets a 10-day zip in a subfolder, a 2-day zip and a 10-day non-zip. With
            // 7 days only the first goes, so each call returns 1.
            foreach (var dir in new[] { Path.Combine(ShareDir, "keep"), FtpDir })
            {
                Old(Path.Combine(dir, "sub", "old.zip"), 10);
                Old(Path.Combine(dir, "new.zip"), 2);
                Old(Path.Combine(dir, "old.txt"), 10);
            }

            Assert.Equal(1, UncShare.DeleteOldZips(UncSet("keep"), 7, DateTime.UtcNow));
            Assert.Equal(1, FtpUtil.DeleteOldZips(FtpSet("/" + _id), 7, DateTime.UtcNow));
            // Zero days deletes nothing, though new.zip is 2 days old.
            Assert.Equal(0, FtpUtil.DeleteOldZips(FtpSet("/" + _id), 0, DateTime.UtcNow));

            foreach (var dir in new[] { Path.Combine(ShareDir, "keep"), FtpDir })
            {
                Assert.False(File.Exists(Path.Combine(dir, "sub", "old.zip")), dir);
                Assert.True(File.Exists(Path.Combine(dir, "new.zip")) && File.Exists(Path.Combine(dir, "old.txt")), dir);
            }
        }
    }
}
