/*
 * Deletes and uploads pending zips. TryDeleteZip removes a zip and its partial companion file.
 * DeleteReplacements applies it to a list, stops at the first failure and also drops any cloud
 * resume state. DeleteUnpublished removes only the zips that still need an enabled channel.
 * UploadItem sends one item to each unfinished channel, setting that channel's flag and calling
 * persist after each success.
 */
using System;
using System.IO;
using System.Text;
using NorviZo.Core.Cloud;
using NorviZo.Core.Data;
using NorviZo.Core.Transfer;

namespace NorviZo.Core.Backup
{
    public static class PendingFiles
    {
        /// <summary>
        /// A null or empty path counts as success, and files that do not exist count as deleted.
        /// The companion file is removed before the zip itself.
        /// </summary>
        public static bool TryDeleteZip(string zipPath)
        {
            if (string.IsNullOrEmpty(zipPath))
            {
                return true;
            }
            try
            {
                var part = zipPath + ".yxypart";
                if (File.Exists(part)) { File.Delete(part); }
                if (File.Exists(zipPath)) { File.Delete(zipPath); }
                return true;
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }

        /// <summary>
        /// Zips already sent to every enabled channel are kept. Returns null on success, or a
        /// message with the log text when a zip cannot be deleted.
        /// </summary>
        public static string DeleteUnpublished(string json, bool doNetwork, bool doFtp, bool doCloud)
        {
            var record = PendingBackup.Parse(json);
            if (record == null || record.Items == null) { return null; }
            var doomed = new System.Collections.Generic.List<PendingItem>();
            for (var i = 0; i < record.Items.Length; i++)
            {
                if (PendingBackup.NeedsUpload(record.Items[i], doNetwork, doFtp, doCloud))
                {
                    doomed.Add(record.Items[i]);
                }
            }
            var log = new StringBuilder();
            if (!DeleteReplacements(doomed.ToArray(), log)) { return "未传完的本地包删不掉，任务未删除。" + log.ToString(); }
            return null;
        }

        /// <summary>
        /// Stops at the first zip that cannot be deleted and returns false. Deletions done before
        /// that point stay done. A null array returns true.
        /// </summary>
        public static bool DeleteReplacements(PendingItem[] items, StringBuilder log)
        {
            if (items == null) { return true; }
            for (var i = 0; i < items.Length; i++)
            {
                var zip = items[i] == null ? null : items[i].ZipPath;
                if (!PendingBackup.AllowPack(TryDeleteZip(zip)))
                {
                    log.Append(" 删除未传完的包失败：").Append(zip).Append("。");
                    return false;
                }
                DiscardQuiet(zip, log);
                log.Append(" 已删除未传完的包：").Append(zip).Append("。");
            }
            return true;
        }

        /// <summary>
        /// Network and FTP both go through UncAndFtp, each with one flag set. A failed channel does
        /// not stop the later ones. The result is false if any channel failed.
        /// </summary>
        public static bool UploadItem(SqliteDb db, PendingItem item, bool doNetwork, bool doFtp, bool doCloud,
            string provider, string kind, string taskName, StringBuilder log, Action persist)
        {
            var ok = true;
            var send = PendingBackup.ChannelsToSend(item, doNetwork, doFtp, doCloud);
            for (var i = 0; i < send.Length; i++)
            {
                var channel = send[i];
                var sent = false;
                if (channel == "network") { sent = DistChannel.UncAndFtp(db, true, false, item.ZipPath, log); if (sent) item.NetworkOk = true; }
                else if (channel == "ftp") { sent = DistChannel.UncAndFtp(db, false, true, item.ZipPath, log); if (sent) item.FtpOk = true; }
                else if (channel == "cloud") { sent = DistChannel.Cloud(db, true, provider, kind, taskName, item.ZipPath, log); if (sent) item.CloudOk = true; }
                if (sent)
                {
                    if (persist != null) persist();
                }
                else
                {
                    ok = false;
                }
            }
            return ok;
        }

        /// <summary>
        /// Does nothing when no cloud handler is registered or the path is empty. An error is only
        /// written to the log, so the deletion still counts as successful.
        /// </summary>
        private static void DiscardQuiet(string path, StringBuilder log)
        {
            var runtime = CloudRuntime.Handler;
            if (runtime == null || string.IsNullOrEmpty(path)) { return; }
            try { runtime.DiscardUpload(path); }
            catch (Exception error) { log.Append(" 百度续传文件未删除：").Append(error.Message).Append("。"); }
        }
    }
}
