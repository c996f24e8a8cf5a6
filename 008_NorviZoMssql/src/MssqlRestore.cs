/*
 * Restores a database from a local .bak file or from a .zip containing one. The input first
 * becomes a temporary .bak in a shared folder under the common application data directory, and
 * that file is passed to MssqlConnect.RestoreDatabase. The temporary file is deleted afterwards,
 * whether or not the restore succeeded.
 */
using System;
using System.IO;
using NorviZo.Contracts.Dto;
using NorviZo.Core.Backup;

namespace NorviZo.Mssql
{
    public static class MssqlRestore
    {
        /// <summary>从本地 .zip / .bak 恢复。zip 须含 .bak。</summary>
        public static string Restore(MssqlInstanceDto instance, string packagePath, string zipPassword, string targetDb, bool replaceExisting)
        {
            if (instance == null) throw new ArgumentNullException("instance");
            if (string.IsNullOrWhiteSpace(packagePath) || !File.Exists(packagePath))
                throw new FileNotFoundException("找不到备份文件。", packagePath);

            string tempDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "用心云循备", "mssql-restore");
            Directory.CreateDirectory(tempDir);

            string bakPath = null; string cleanup = null;
            try
            {
                string ext = Path.GetExtension(packagePath) ?? "";
                if (string.Equals(ext, ".bak", StringComparison.OrdinalIgnoreCase))
                {
                    // A .bak is copied under a unique name instead of being used in place, so
                    // cleanup deletes only the copy and never the user's own file.
                    cleanup = Path.Combine(tempDir, "restore-" + Guid.NewGuid().ToString("N") + ".bak");
                    File.Copy(packagePath, cleanup, true);
                    bakPath = cleanup;
                }
                else if (string.Equals(ext, ".zip", StringComparison.OrdinalIgnoreCase))
                {
                    // Only an entry ending in .bak is extracted, and the extracted file is what
                    // cleanup deletes afterwards.
                    bakPath = ZipPacker.ExtractFirst(packagePath, zipPassword, tempDir, new[] { ".bak" });
                    cleanup = bakPath;
                }
                else
                    throw new InvalidOperationException("请选择 .zip 或 .bak 文件。");

                if (string.IsNullOrWhiteSpace(targetDb))
                {
                    // With no target given, the name comes from the package file name; for a zip,
                    // the file name ExtractFirst returned is used instead, so "nightly.zip"
                    // holding "Sales.bak" restores as "Sales" when the extracted file keeps that
                    // name.
                    targetDb = Path.GetFileNameWithoutExtension(packagePath);
                    if (string.Equals(Path.GetExtension(packagePath), ".zip", StringComparison.OrdinalIgnoreCase))
                        targetDb = Path.GetFileNameWithoutExtension(bakPath);
                }

                MssqlConnect.RestoreDatabase(instance, bakPath, targetDb, replaceExisting);
                return "已恢复到库「" + targetDb.Trim() + "」。";
            }
            finally
            {
                // The temporary file is removed on both success and failure; TryClean ignores I/O
                // errors so they cannot hide the restore's own exception.
                TryClean(cleanup);
            }
        }

        private static void TryClean(string path)
        {
            // Only IOException is swallowed here; other exceptions, such as access denied, still
            // reach the caller.
            try { if (!string.IsNullOrEmpty(path) && File.Exists(path)) File.Delete(path); }
            catch (IOException) { }
        }
    }
}
