/*
 * Runs the delivery steps once a zip exists. UncAndFtp copies it to a network share and/or FTP,
 * Cloud uploads it through the registered handler, and Finish may mail the log and delete the
 * local zips. Each step writes its outcome into the shared StringBuilder and catches its own
 * errors, so it returns false instead of throwing. The caller passes the combined transfer result
 * to Finish as distOk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using NorviZo.Contracts.Dto;
using NorviZo.Core.Cloud;
using NorviZo.Core.Data;
using NorviZo.Core.Store;
using NorviZo.Core.Transfer;

namespace NorviZo.Core.Backup
{
    /// <summary>zip 生成后的网络/FTP/云上传与邮件通知。</summary>
    public static class DistChannel
    {
        public static bool UncAndFtp(SqliteDb db, bool doNetwork, bool doFtp, string zipPath, StringBuilder log)
        {
            var setting = SettingsStore.Get(db);
            // A single speed limit, worked out from the configured minimum and maximum, is used
            // for both the network and FTP copies.
            var kbps = CloudSpeed.UploadKbps(setting.UploadMinKbps, setting.UploadMaxKbps);
            var distOk = true;
            if (doNetwork)
            {
                try
                {
                    var u = SettingsStore.GetXfer<UncSettingsDto>(db, "unc");
                    UncShare.CopyFile(u, zipPath, Path.GetFileName(zipPath), kbps);
                    log.Append(" 网络传输成功。");
                }
                catch (Exception ex)
                {
                    distOk = false;
                    log.Append(" 网络传输失败：").Append(ex.Message).Append("。");
                }
            }
            // FTP still runs if the network copy failed. The result is true only when every
            // enabled channel succeeded, and also true when none is enabled.
            if (doFtp)
            {
                try
                {
                    var f = SettingsStore.GetXfer<FtpSettingsDto>(db, "ftp");
                    FtpUtil.UploadFile(f, zipPath, Path.GetFileName(zipPath), kbps);
                    log.Append(" FTP 成功。");
                }
                catch (Exception ex)
                {
                    distOk = false;
                    log.Append(" FTP 失败：").Append(ex.Message).Append("。");
                }
            }
            return distOk;
        }

        public static bool Cloud(SqliteDb db, bool doCloud, string provider, string kind,
            string taskName, string zipPath, StringBuilder log)
        {
            if (!doCloud) return true;
            try
            {
                var cfg = SettingsStore.Get(db);
                var ck = Contracts.Cloud.CloudObjectKeys.ForZip(cfg.SoftwareId, kind, taskName, zipPath);
                // A blank provider falls back to qiniu. If no handler is registered, Require
                // throws, the catch handles it, and the method returns false.
                var p = string.IsNullOrWhiteSpace(provider) ? "qiniu" : provider;
                CloudRuntime.Require().Upload(db, p, zipPath, ck);
                log.Append(" 云上传成功 ").Append(ck).Append("。");
                if (string.Equals(p, "baidu", StringComparison.OrdinalIgnoreCase))
                    log.Append(" 分片过程见「日志 → 百度分片」。目录：")
                       .Append(AppPaths.BaiduUploadDirectory).Append("。");
                return true;
            }
            catch (Exception ex)
            {
                log.Append(" 云上传失败：").Append(ex.Message).Append("。");
                return false;
            }
        }

        /// <param name="zips">本任务已生成的本机 zip；仅在 <paramref name="doDelete"/> 且传输全部成功时删除。</param>
        public static bool Finish(SqliteDb db, bool doEmail, bool doDelete, string taskName,
            IList<string> zips, bool distOk, StringBuilder log)
        {
            var mailOk = true;
            var smtp = SettingsStore.GetXfer<SmtpSettingsDto>(db, "smtp");
            // MailUtil.ShouldSend decides from the task flag and the transfer outcome. The mail
            // body is the log as collected up to this point.
            if (MailUtil.ShouldSend(smtp, doEmail, distOk))
            {
                try
                {
                    MailUtil.SendResult(smtp, taskName, distOk, log.ToString());
                    log.Append(" 已发邮件。");
                }
                catch (Exception ex)
                {
                    mailOk = false;
                    log.Append(" 邮件失败：").Append(ex.Message).Append("。");
                }
            }
            if (doDelete)
            {
                // Unlike the other failures, this one is thrown to the caller. zips must be
                // non-null when doDelete is set.
                if (!distOk || !mailOk)
                    throw new InvalidOperationException("已启用的网络/FTP/云/邮件未全部成功，不立即删本地包。");
                for (var i = 0; i < zips.Count; i++)
                {
                    try
                    {
                        if (!string.IsNullOrEmpty(zips[i]) && File.Exists(zips[i]))
                            File.Delete(zips[i]);
                    }
                    catch (IOException) { }
                }
                log.Append(" 已立即删本地包。");
            }
            return distOk && mailOk;
        }
    }
}
