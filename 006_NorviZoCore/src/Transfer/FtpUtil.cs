using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Net;
using System.ServiceProcess;
using ICSharpCode.SharpZipLib.Zip;
using System.Web.Script.Serialization;
using NorviZo.Contracts;
using NorviZo.Contracts.Dto;

namespace NorviZo.Core.Transfer
{
    public static class FtpUtil
    {
        // 本地 FTP 仿真（Home unit1）回复 NLST 150 + 空数据连接 226，实为可用。
        public static void Test(FtpSettingsDto settings)
        {
            var request = Create(settings, settings.RemoteDir, "NLST");
            using (var response = (FtpWebResponse)request.GetResponse())
            {
                // Only statuses of 400 or more count as a failed test.
                if (response.StatusCode != FtpStatusCode.OpeningData
                    && response.StatusCode != FtpStatusCode.DataAlreadyOpen
                    && response.StatusCode != FtpStatusCode.ClosingData
                    && (int)response.StatusCode >= 400)
                    throw new InvalidOperationException(
                        "FTP 测试失败：" + response.StatusDescription);
            }
        }

        public static void UploadFile(FtpSettingsDto settings, string localFile, string remoteFileName)
        {
            UploadFile(settings, localFile, remoteFileName, 0);
        }

        public static void UploadFile(FtpSettingsDto settings, string localFile, string remoteFileName, int kbps)
        {
            if (settings == null || string.IsNullOrEmpty(settings.Host))
                throw new InvalidOperationException("未配置 FTP。");
            var remoteDir = settings.RemoteDir ?? "";
            var remotePath = CombineRemote(remoteDir, remoteFileName);
            // A single MKD for the whole remote path is sent before each upload; any failure, such
            // as the folder already existing, is ignored.
            EnsureDirectory(settings, remoteDir);
            var request = Create(settings, remotePath, "STOR");
            using (var fs = File.OpenRead(localFile))
            using (var stream = request.GetRequestStream())
                StreamPace.Copy(fs, stream, kbps);
            // The request stream is closed before GetResponse, which completes the STOR and
            // returns the final reply.
            using (var response = (FtpWebResponse)request.GetResponse())
            {
                if ((int)response.StatusCode >= 400)
                    throw new InvalidOperationException(
                        "FTP 上传失败：" + response.StatusDescription);
            }
        }

        // 按各包检测点 UTC 判陈；无可信 MDTM 则跳过。目录保留。
        public static int DeleteOldZips(FtpSettingsDto settings, int days, DateTime utcNow)
        {
            if (settings == null || string.IsNullOrEmpty(settings.Host) || days < 1)
                return 0;
            // Example: days = 30 deletes zips whose server time is strictly earlier than 30 days
            // before utcNow; days below 1 deletes nothing.
            var cutoffUtc = utcNow.AddDays(-days);
            return DeleteOldZipsUnder(settings, settings.RemoteDir, cutoffUtc, 0);
        }

        private static int DeleteOldZipsUnder(FtpSettingsDto settings, string remoteDir, DateTime cutoffUtc, int depth)
        {
            // Folders more than 12 levels below the starting folder are not visited.
            if (depth > 12)
                return 0;
            var names = ListNames(settings, remoteDir);
            var deleted = 0;
            for (int i = 0; i < names.Count; i++)
            {
                var name = names[i];
                if (name == "." || name == "..")
                    continue;
                var remote = CombineRemote(remoteDir, name);
                // Directory detection costs an extra NLST per entry.
                if (IsDirectory(settings, remote))
                {
                    // Deletions in subfolders add to the total; folders themselves are never
                    // removed.
                    deleted += DeleteOldZipsUnder(settings, remote, cutoffUtc, depth + 1);
                    continue;
                }
                if (!name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                    continue;
                DateTime stamp;
                try
                {
                    // 取服务器修改时间，不经 File.GetLastWriteTimeUtc
                    stamp = GetStamp(settings, remote);
                }
                catch (WebException)
                {
                    continue;
                }
                // A stamp equal to the cutoff is kept.
                if (stamp.ToUniversalTime() >= cutoffUtc)
                    continue;
                try
                {
                    var del = Create(settings, remote, "DELE");
                    using (del.GetResponse()) { }
                    // Only successful deletions are counted; a failed DELE is skipped without
                    // stopping the walk.
                    deleted++;
                }
                catch (WebException)
                {
                }
            }
            return deleted;
        }

        private static DateTime GetStamp(FtpSettingsDto settings, string remote)
        {
            var request = Create(settings, remote, "MDTM");
            using (var response = (FtpWebResponse)request.GetResponse())
            {
                // Read as UTC from the reply itself; a missing or unreadable time throws, so the
                // zip is kept.
                DateTime utc;
                if (!FtpMdtm.TryParseUtc(response.StatusDescription, out utc))
                    throw new WebException("FTP 服务器没有给出修改时间：" + remote);
                return utc;
            }
        }

        // 备份副本必须跟 FTP 源同一时间戳；别用下载瞬间的本机时钟。
        // 备份验收读本机改动时间，不保留则逾期与最新成败要翻源站。
        private static void StampFromServer(FtpSettingsDto settings, string remote, string localPath)
        {
            // A failed MDTM request and an unreadable reply both become InvalidOperationException,
            // which stops the whole DownloadTree and leaves the downloaded file with its local
            // write time.
            string desc;
            try
            {
                var request = Create(settings, remote, "MDTM");
                using (var response = (FtpWebResponse)request.GetResponse())
                {
                    desc = response.StatusDescription;
                }
            }
            catch (WebException ex)
            {
                throw new InvalidOperationException(
                    MissingServerTimeMessage(remote), ex);
            }
            DateTime utc;
            if (!FtpMdtm.TryParseUtc(desc, out utc))
                throw new InvalidOperationException(MissingServerTimeMessage(remote));
            FtpMdtm.ApplyUtcWriteTime(localPath, utc);
        }

        private static string MissingServerTimeMessage(string remote)
        {
            return "FTP 源文件没有服务器修改时间，已中止，未删除未传完的包："
                + remote;
        }

        public static string DownloadTree(FtpSettingsDto settings, string remoteDir, string localRoot)
        {
            return DownloadTree(settings, remoteDir, localRoot, 0);
        }

        public static string DownloadTree(FtpSettingsDto settings, string remoteDir, string localRoot, int kbps)
        {
            Directory.CreateDirectory(localRoot);
            // Returns localRoot unchanged once the whole tree has been fetched; any failure inside
            // throws instead.
            DownloadDir(settings, remoteDir, localRoot, kbps);
            return localRoot;
        }

        // 下载时间按 MDTM 落盘成本机源戳。
        private static void DownloadDir(FtpSettingsDto settings, string remoteDir, string localDir, int kbps)
        {
            Directory.CreateDirectory(localDir);
            var names = ListNames(settings, remoteDir);
            for (int i = 0; i < names.Count; i++)
            {
                var name = names[i];
                if (name == "." || name == "..")
                    continue;
                var remote = CombineRemote(remoteDir, name);
                var localPath = Path.Combine(localDir, name);
                // Names come from the server, so a name like "..\x" could resolve outside
                // localDir; the check rejects it before anything is written.
                if (!IsUnder(localDir, localPath))
                    throw new InvalidOperationException(
                        "FTP 列表中的文件名超出本地目录：" + name);
                if (IsDirectory(settings, remote))
                {
                    DownloadDir(settings, remote, localPath, kbps);
                    continue;
                }
                var request = Create(settings, remote, "RETR");
                using (var response = request.GetResponse())
                using (var stream = response.GetResponseStream())
                using (var fs = File.Create(localPath))
                {
                    // A null response stream leaves an empty local file, which is still stamped.
                    if (stream != null)
                        StreamPace.Copy(stream, fs, kbps);
                }
                // The time is set after the file is closed, so the write time is not overwritten
                // by the copy.
                StampFromServer(settings, remote, localPath);
            }
        }

        private static bool IsUnder(string baseDir, string path)
        {
            // Ending the root with a separator stops a sibling such as "C:\data2" from matching
            // "C:\data".
            var root = Path.GetFullPath(baseDir).TrimEnd(
                Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                + Path.DirectorySeparatorChar;
            var full = Path.GetFullPath(path);
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        private static IList<string> ListNames(FtpSettingsDto settings, string remoteDir)
        {
            var request = Create(settings, remoteDir, "NLST");
            var list = new List<string>();
            using (var response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // Only the text after the last '/' is kept, so full paths in the listing
                    // become bare names, and blank lines are dropped.
                    var item = line.Trim();
                    var slash = item.LastIndexOf('/');
                    if (slash >= 0)
                        item = item.Substring(slash + 1);
                    if (!string.IsNullOrEmpty(item))
                        list.Add(item);
                }
            }
            return list;
        }

        private static bool IsDirectory(FtpSettingsDto settings, string remote)
        {
            try
            {
                // The trailing slash lists the path as a folder, so a file fails instead of listing its own name.
                var request = Create(settings, remote + "/", "NLST");
                using (request.GetResponse())
                    return true;
            }
            catch (WebException)
            {
                // Any WebException, including a timeout, counts as not a folder, so the entry is
                // then handled as a file.
                return false;
            }
        }

        private static void EnsureDirectory(FtpSettingsDto settings, string remoteDir)
        {
            if (string.IsNullOrEmpty(remoteDir) || remoteDir == "/")
                return;
            try
            {
                var request = Create(settings, remoteDir, "MKD");
                using (request.GetResponse()) { }
            }
            catch (WebException)
            {
            }
        }

        private static FtpWebRequest Create(FtpSettingsDto settings, string remotePath, string method)
        {
            var uri = BuildUri(settings, remotePath);
            var request = (FtpWebRequest)WebRequest.Create(uri);
            request.Method = method;
            request.UsePassive = settings.Passive;
            request.UseBinary = true;
            // With KeepAlive off, each request opens and closes its own control connection.
            request.KeepAlive = false;
            // 30000 ms is 30 seconds.
            request.Timeout = 30000;
            if (!string.IsNullOrEmpty(settings.User))
                request.Credentials = new NetworkCredential(settings.User, settings.Password ?? "");
            return request;
        }

        private static Uri BuildUri(FtpSettingsDto settings, string remotePath)
        {
            // A port of 0 or less means the standard FTP port 21.
            var port = settings.Port <= 0 ? 21 : settings.Port;
            var path = remotePath ?? "";
            if (!path.StartsWith("/", StringComparison.Ordinal))
                path = "/" + path;
            // Each path segment is escaped, so a '#', '%' or '?' in a name stays part of the path.
            var segments = path.Split('/');
            for (int i = 0; i < segments.Length; i++)
                segments[i] = Uri.EscapeDataString(segments[i]);
            // Example: "a b/c#1" becomes the path "/a%20b/c%231"; splitting on '/' leaves the
            // separators unescaped.
            return new Uri("ftp://" + settings.Host + ":" + port + string.Join("/", segments));
        }

        private static string CombineRemote(string dir, string name)
        {
            // One '/' is placed between folder and name unless the folder already ends with one;
            // an empty folder yields the bare name, which BuildUri then roots at '/'.
            var basePath = dir ?? "";
            if (basePath.EndsWith("/", StringComparison.Ordinal))
                return basePath + name;
            if (string.IsNullOrEmpty(basePath))
                return name;
            return basePath + "/" + name;
        }
    }
}
