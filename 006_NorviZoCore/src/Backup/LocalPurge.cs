/*
 * Deletes zip files under the backup root, in every subfolder, whose last write is older than the
 * given number of days, and returns how many were deleted. Errors on a single file skip that file,
 * and an error while listing returns 0.
 */
using System;
using System.IO;

namespace NorviZo.Core.Backup
{
    public static class LocalPurge
    {
        public static int DeleteOldZips(string bakRoot, int days, DateTime utcNow)
        {
            // A missing root, or days below 1, deletes nothing, so zero means "keep forever".
            if (string.IsNullOrEmpty(bakRoot) || !Directory.Exists(bakRoot) || days < 1)
            {
                return 0;
            }
            // Example: with utcNow on the 10th and days 7, the cutoff is the 3rd at the same time
            // of day. A file written exactly at the cutoff is kept.
            var cutoff = utcNow.AddDays(-days);
            var deleted = 0;
            string[] files;
            try
            {
                files = Directory.GetFiles(bakRoot, "*.zip", SearchOption.AllDirectories);
            }
            catch (IOException)
            {
                return 0;
            }
            for (var i = 0; i < files.Length; i++)
            {
                var path = files[i];
                // 库包工作目录里的包属于正在跑的任务，绝不碰。
                if (path.IndexOf("_mssql_work", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // The path test is a case-insensitive substring match, so any folder whose
                    // name contains the marker is skipped.
                    continue;
                }
                DateTime when;
                try
                {
                    when = File.GetLastWriteTimeUtc(path);
                }
                catch (IOException)
                {
                    continue;
                }
                if (when >= cutoff)
                {
                    continue;
                }
                // Only IO and access errors are swallowed. A file that fails is not counted and is
                // tried again on the next purge.
                try
                {
                    File.Delete(path);
                    deleted++;
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
            return deleted;
        }
    }
}
