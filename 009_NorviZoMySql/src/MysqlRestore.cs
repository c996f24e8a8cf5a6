/*
 * Restores one database from a backup file the user picked. A .sql file is used in place. A .zip
 * is opened with the given password through ZipPacker.ExtractFirst, filtered to .sql entries, into
 * a fresh temporary directory. When no target name is given, the database name comes from the
 * script's file name without extension, and the actual import is handed to
 * MysqlConnect.RestoreDatabase. The finally block removes the extracted script and the temporary
 * directory, but it leaves a directly chosen .sql file in place.
 */
using System;
using System.IO;
using NorviZo.Contracts.Dto;
using NorviZo.Core;
using NorviZo.Core.Backup;

namespace NorviZo.MySql
{
    /// <summary>从备份包恢复到 mysql。</summary>
    public static class MysqlRestore
    {
        /// <summary>解开 zip 或直接读 .sql，再灌进目标库。</summary>
        public static string Restore(MysqlInstanceDto instance, string packagePath,
                                     string zipPassword, string targetDb, bool replaceExisting)
        {
            if (instance == null) throw new ArgumentNullException("instance");
            if (string.IsNullOrWhiteSpace(packagePath) || !File.Exists(packagePath))
                throw new FileNotFoundException("找不到备份文件。", packagePath);

            string work = Path.Combine(Path.GetTempPath(),
                "talnonix-restore-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(work);
            string sqlFile = null;
            try
            {
                string ext = Path.GetExtension(packagePath) ?? "";
                // The extension check ignores case, so .SQL and .Zip are accepted. Any other
                // extension throws before anything is extracted.
                if (string.Equals(ext, ".sql", StringComparison.OrdinalIgnoreCase))
                {
                    sqlFile = packagePath;
                }
                else if (string.Equals(ext, ".zip", StringComparison.OrdinalIgnoreCase))
                {
                    sqlFile = ZipPacker.ExtractFirst(packagePath, zipPassword, work, new[] { ".sql" });
                }
                else
                {
                    throw new InvalidOperationException("请选择 .zip 或 .sql 文件。");
                }

                if (string.IsNullOrWhiteSpace(targetDb))
                {
                    // For example, if backup.zip yields shop.sql and no target is given, the
                    // restore goes into a database named shop.
                    string baseName = Path.GetFileNameWithoutExtension(sqlFile);
                    targetDb = baseName;
                }

                MysqlConnect.RestoreDatabase(instance, sqlFile, targetDb, replaceExisting);
                return "已恢复到库「" + targetDb.Trim() + "」。";
            }
            finally
            {
                // Passing null when the package itself was the .sql keeps the user's own file from
                // being deleted. The work directory is removed in every case.
                TryClean(work, sqlFile == packagePath ? null : sqlFile);
            }
        }

        private static void TryClean(string work, string extracted)
        {
            try { if (!string.IsNullOrEmpty(extracted) && File.Exists(extracted)) File.Delete(extracted); }
            catch (IOException) { }
            try { if (Directory.Exists(work)) Directory.Delete(work, true); }
            catch (IOException) { }
        }
    }
}
