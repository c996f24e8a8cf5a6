/*
 * Drives MediaRunner against the stubs/disks script instead of a physical disk. AddDisk puts that
 * folder first on PATH and writes disk 1's state as JSON under the test root, and the runner's
 * disk commands then read and change that JSON and a per-volume folder. Each test registers a
 * medium and a media task, calls ExecuteNow or ExecuteDue, and then inspects the volume folder,
 * the JSON's IsOffline flag, the medium record and the logs. The cases are a full
 * offline-to-offline run, refusals for a wrong serial marker and for the backup folder on the
 * target disk, the copy window, version pruning with tamper detection, and a queued hide.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using NorviZo.Contracts.Dto;
using NorviZo.Core.Security;
using NorviZo.Core.Store;
using NorviZo.Media;
using NorviZo.Media.Sync;
using Xunit;

namespace NorviZo.Tests
{
    /// <summary>Offline media runs against the powershell.exe stand-in (stubs/disks) on PATH.</summary>
    public class MediaTests
    {
        /// <summary>
        /// Volume GUID shared by the disk JSON, the folder name under vol and the medium record's
        /// VolumeGuid.
        /// </summary>
        private const string Volume = "0d15c000-0000-4000-8000-000000000001";

        /// <summary>
        /// Puts the stand-in on PATH with its state under the test root, adds USB disk 1 (mounted at letter
        /// "mount" unless empty) with a marker naming markerSerial, and registers it; returns its volume folder.
        /// </summary>
        private static string AddDisk(TestRoot t, bool offline, string mount, string markerSerial, out long mediaId)
        {
            string state = Path.Combine(t.Root, "disks");
            // Environment variables are process-wide, so this state path and the PATH below also
            // reach any child process the runner starts.
            Environment.SetEnvironmentVariable("NORVIZO_DISKS_STATE", state);
            string stub = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "stubs", "disks"));
            string path = Environment.GetEnvironmentVariable("PATH");
            // The StartsWith check keeps a second call in the same process from prepending the
            // stub folder again.
            if (!path.StartsWith(stub)) Environment.SetEnvironmentVariable("PATH", stub + Path.PathSeparator + path);
            Directory.CreateDirectory(Path.Combine(state, "disks"));
            File.WriteAllText(Path.Combine(state, "disks", "1.json"), JsonUtil.ToJson(new
            {
                Number = 1, SerialNumber = "USB-1", Signature = 0x12345678, Guid = (string)null, Size = 64000000000L,
                BusType = "USB", IsSystem = false, IsBoot = false, IsOffline = offline, Path = "usb1",
                Partitions = new[] { new { PartitionNumber = 1, Size = 64000000000L, IsOffline = false, Volume = "{" + Volume + "}", Mount = mount } }
            }));
            string vol = Path.Combine(state, "vol", Volume);
            Directory.CreateDirectory(vol);
            // The marker in the volume root names a serial; when it differs from the record's
            // SerialNumber, ExecuteNow refuses to write, as the second test shows.
            File.WriteAllText(Path.Combine(vol, "NorviZo.media.json"), "{\"Serial\":\"" + markerSerial + "\"}");
            // The record repeats the JSON's serial, the signature as the hex digits 12345678, and
            // the volume GUID in \\?\Volume{...}\ form.
            mediaId = MediaStore.Insert(t.Db, new MediaRecordDto
            {
                SerialNumber = "USB-1", DiskSignature = "12345678", CapacityGb = 64, VolumeGuid = @"\\?\Volume{" + Volume + @"}\"
            });
            return vol;
        }

        /// <summary>A task on the medium whose window opens in two hours, due a minute ago.</summary>
        private static long AddTask(TestRoot t, long mediaId, bool isolateAfter, int retainVersions)
        {
            // Window times are local HH:mm strings while NextRunUtc is UTC; with the window
            // starting two hours from now, a run now falls outside it.
            return MediaTaskStore.Insert(t.Db, new MediaTaskDto
            {
                Name = "offsite", MediaId = mediaId, Enabled = true, SourcePath = t.MakeSource("src", "a.txt", "alpha"),
                TargetFolder = "nz", WindowStart = DateTime.Now.AddHours(2).ToString("HH:mm"),
                WindowEnd = DateTime.Now.AddHours(3).ToString("HH:mm"), RetainVersions = retainVersions, RetainDays = 7,
                IsolateAfter = isolateAfter, IsolateLevel = 2, CycleKind = "day", CycleInterval = 1,
                NextRunUtc = DateTime.UtcNow.AddMinutes(-1)
            });
        }

        /// <summary>
        /// Reads back disk 1's JSON so a test can see whether the runner left the disk offline.
        /// </summary>
        private static Dictionary<string, object> Disk(TestRoot t)
        {
            return JsonUtil.FromJson<Dictionary<string, object>>(File.ReadAllText(Path.Combine(t.Root, "disks", "disks", "1.json")));
        }

        private static string[] Zips(string dir)
        {
            return Directory.GetFiles(dir, "*.zip", SearchOption.AllDirectories);
        }

        [Fact]
        public void ExecuteNow_brings_the_disk_online_copies_the_package_writes_a_manifest_and_takes_the_disk_offline()
        {
            using (var t = new TestRoot())
            {
                long mediaId;
                // The disk starts offline with no mount letter, and the task has IsolateAfter on.
                var vol = AddDisk(t, true, "", "USB-1", out mediaId);
                var id = AddTask(t, mediaId, true, 7);

                var reply = MediaRunner.ExecuteNow(t.Db, id);

                Assert.StartsWith("执行成功。", reply);
                Assert.Contains("任务完成，已立即离线。", reply);
                Assert.DoesNotContain("刷新未完成", reply);
                var zip = Assert.Single(Zips(Path.Combine(vol, "nz", "files")));
                var manifest = JsonUtil.FromJson<VersionManifest>(File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(vol, "nz", "versions"), "*.json"))));
                Assert.Equal(1, manifest.Copied);
                Assert.Equal(new FileInfo(zip).Length, manifest.Bytes);
                // Manifest paths are relative and may use backslashes, so both sides are turned
                // into forward slashes before the suffix check.
                Assert.EndsWith(manifest.Files[0].Rel.Replace('\\', '/'), zip.Replace('\\', '/'));
                // The package is not left behind in the local backup root once it has been copied
                // to the medium.
                Assert.Empty(Zips(t.Bak));
                // With IsolateAfter set, the disk is offline again straight after the run.
                Assert.Equal(true, Disk(t)["IsOffline"]);
                Assert.Single(LogStore.List(t.Db, "media", 10));
                var task = MediaTaskStore.GetById(t.Db, id);
                Assert.Equal(1, task.RunCount);
                Assert.True(task.NextRunUtc > DateTime.UtcNow.AddHours(23));
            }
        }

        [Fact]
        public void ExecuteNow_refuses_a_volume_whose_marker_names_another_disk_and_writes_nothing_on_it()
        {
            using (var t = new TestRoot())
            {
                long mediaId;
                var vol = AddDisk(t, false, "D", "OTHER-9", out mediaId);
                var id = AddTask(t, mediaId, false, 7);

                var reply = MediaRunner.ExecuteNow(t.Db, id);

                Assert.StartsWith("执行失败。", reply);
                Assert.Contains("序列号不符，拒绝写入。", reply);
                // The volume still holds only the marker file.
                Assert.Single(Directory.GetFileSystemEntries(vol));
                Assert.Empty(Zips(t.Bak));
                // The run is outside the window, so the failed run takes the disk offline at once.
                Assert.Equal(true, Disk(t)["IsOffline"]);
                // As with file tasks, the failed run sets a retry about five minutes ahead.
                Assert.InRange(MediaTaskStore.GetById(t.Db, id).NextRunUtc.Value, DateTime.UtcNow.AddMinutes(4), DateTime.UtcNow.AddMinutes(6));
            }
        }

        [Fact]
        public void ExecuteNow_refuses_the_disk_that_holds_the_backup_folder()
        {
            using (var t = new TestRoot())
            {
                long mediaId;
                var vol = AddDisk(t, false, "D", "USB-1", out mediaId);
                var settings = SettingsStore.Get(t.Db);
                // BakPath lies under the mount folder of letter D, which AddDisk gave this disk.
                // The bak folder is also made in the volume folder, so the volume holds the marker
                // and bak, two entries, and the refused run must add nothing.
                settings.BakPath = Path.Combine(t.Root, "disks", "mnt", "D", "bak");
                SettingsStore.Save(t.Db, settings);
                Directory.CreateDirectory(Path.Combine(vol, "bak"));

                var reply = MediaRunner.ExecuteNow(t.Db, AddTask(t, mediaId, false, 7));

                Assert.Contains("本地备份目录在目标盘上，拒绝写入。", reply);
                // The refusal is also written to the security log.
                Assert.Single(LogStore.List(t.Db, "security", 10));
                Assert.Equal(2, Directory.GetFileSystemEntries(vol).Length);
            }
        }

        [Fact]
        public void ExecuteDue_in_the_window_mounts_and_copies_and_once_the_window_closes_takes_the_disk_offline()
        {
            using (var t = new TestRoot())
            {
                long mediaId;
                var vol = AddDisk(t, true, "", "USB-1", out mediaId);
                var task = MediaTaskStore.GetById(t.Db, AddTask(t, mediaId, false, 7));
                // Moving the window start an hour back puts the current time inside the window.
                task.WindowStart = DateTime.Now.AddHours(-1).ToString("HH:mm");
                MediaTaskStore.Update(t.Db, task);

                // With IsolateAfter off, the disk comes online for the copy and stays online
                // inside the window, and the medium is marked AutoHeld.
                Assert.Equal(1, MediaRunner.ExecuteDue(t.Db));
                Assert.Single(Zips(Path.Combine(vol, "nz", "files")));
                Assert.Equal(false, Disk(t)["IsOffline"]);
                Assert.True(MediaStore.GetById(t.Db, mediaId).AutoHeld);

                task = MediaTaskStore.GetById(t.Db, task.Id);
                // Moving the start two hours ahead closes the window. The next pass runs no task,
                // but takes the held disk offline again and clears AutoHeld.
                task.WindowStart = DateTime.Now.AddHours(2).ToString("HH:mm");
                MediaTaskStore.Update(t.Db, task);
                Assert.Equal(0, MediaRunner.ExecuteDue(t.Db));

                Assert.Equal(true, Disk(t)["IsOffline"]);
                Assert.False(MediaStore.GetById(t.Db, mediaId).AutoHeld);
                // L2 in the message matches the task's IsolateLevel 2.
                Assert.Contains("介质离线时间到，介质仍在线，已再离线 L2。", LogStore.List(t.Db, "media", 10)[0].Message);
            }
        }

        [Fact]
        public void Runs_prune_beyond_the_retention_but_not_after_a_package_changed_on_the_medium()
        {
            using (var t = new TestRoot())
            {
                long mediaId;
                var vol = AddDisk(t, false, "D", "USB-1", out mediaId);
                // RetainVersions 1 keeps only the newest version.
                var id = AddTask(t, mediaId, false, 1);
                var files = Path.Combine(vol, "nz", "files");
                var versions = Path.Combine(vol, "nz", "versions");

                MediaRunner.ExecuteNow(t.Db, id);
                // Sleeps just over a second so that the two runs start in different seconds.
                Thread.Sleep(1100);
                var reply = MediaRunner.ExecuteNow(t.Db, id);
                // The second run prunes the first version, leaving one zip and one manifest.
                Assert.Contains("删除版本 1。", reply);
                var kept = Assert.Single(Zips(files));
                Assert.Single(Directory.GetFiles(versions));

                // Appending to the kept zip makes it differ from its manifest. The next run still
                // succeeds, but it skips pruning and sets TamperPending, so both versions remain.
                File.AppendAllText(kept, "changed");
                Thread.Sleep(1100);
                reply = MediaRunner.ExecuteNow(t.Db, id);

                Assert.StartsWith("执行成功。", reply);
                Assert.Contains("因疑似篡改未清理。", reply);
                Assert.True(MediaStore.GetById(t.Db, mediaId).TamperPending);
                Assert.Equal(2, Zips(files).Length);
                Assert.Equal(2, Directory.GetFiles(versions).Length);
            }
        }

        [Fact]
        public void ExecuteDue_runs_a_pending_hide_and_moves_a_task_outside_its_window_to_the_window_start()
        {
            using (var t = new TestRoot())
            {
                long mediaId;
                var vol = AddDisk(t, false, "D", "USB-1", out mediaId);
                // Queues a hide command on the medium for the next ExecuteDue to carry out.
                MediaStore.RequestLetter(t.Db, mediaId, "hide");
                var id = AddTask(t, mediaId, false, 7);

                MediaRunner.ExecuteDue(t.Db);

                var record = MediaStore.GetById(t.Db, mediaId);
                // Once done, the command is cleared, its result is recorded and the D mount folder
                // is gone.
                Assert.Null(record.LetterCmd);
                Assert.StartsWith("已卷离线，已去掉 ", record.LetterResult);
                Assert.False(Directory.Exists(Path.Combine(t.Root, "disks", "mnt", "D")));
                var task = MediaTaskStore.GetById(t.Db, id);
                // The task is outside its window, so ExecuteDue does not run it but moves
                // NextRunUtc to today's window start, one to three hours away, and logs why.
                Assert.Equal(task.WindowStart, task.NextRunUtc.Value.ToLocalTime().ToString("HH:mm"));
                Assert.InRange(task.NextRunUtc.Value, DateTime.UtcNow.AddHours(1), DateTime.UtcNow.AddHours(3));
                Assert.Contains("未到任务开始时间", LogStore.List(t.Db, "media", 10)[0].Message);
            }
        }
    }
}
