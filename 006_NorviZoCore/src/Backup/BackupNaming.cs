/*
 * Works out where a backup zip is written. BuildFolder stacks optional directory levels under the
 * backup root, and BuildZipName joins optional name pieces with underscores. A NameParts value
 * switches each level and piece on or off. The public File and Mssql pairs are thin entry points
 * that supply the kind label and an optional instance or database name, and their shorter
 * overloads fall back to NameParts.Default. Preview puts both paths together for a sample task and
 * adds warnings about the chosen switches. IsLoop checks whether a source folder and the backup
 * root contain one another.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using NorviZo.Core.IO;

namespace NorviZo.Core.Backup
{
    /// <summary>按设置里的「目录名 / 文件名」开关，拼备份落盘路径与 zip 名。</summary>
    public static class BackupNaming
    {
        public static string FileFolder(string bakRoot, string softwareId, string taskName)
        {
            return FileFolder(bakRoot, softwareId, taskName, Contracts.Dto.NameParts.Default);
        }

        public static string FileFolder(string bakRoot, string softwareId, string taskName,
            Contracts.Dto.NameParts parts)
        {
            return BuildFolder(bakRoot, parts, softwareId, "文件备份", null, taskName);
        }

        public static string FileZipName(string softwareId, string taskName, DateTime utc)
        {
            return FileZipName(softwareId, taskName, utc, Contracts.Dto.NameParts.Default);
        }

        public static string FileZipName(string softwareId, string taskName, DateTime utc,
            Contracts.Dto.NameParts parts)
        {
            return BuildZipName(parts, softwareId, taskName, null, utc);
        }

        public static string MssqlFolder(string bakRoot, string softwareId, string taskName)
        {
            // Passes no instance name, so the instance level is left out of the path even when the
            // default enables it.
            return MssqlFolder(bakRoot, softwareId, taskName, null, Contracts.Dto.NameParts.Default);
        }

        public static string MssqlFolder(string bakRoot, string softwareId, string taskName,
            string instanceName, Contracts.Dto.NameParts parts)
        {
            return BuildFolder(bakRoot, parts, softwareId, "库备份", instanceName, taskName);
        }

        public static string MssqlZipName(string softwareId, string taskName, string dbName, DateTime utc)
        {
            return MssqlZipName(softwareId, taskName, dbName, utc, Contracts.Dto.NameParts.Default);
        }

        public static string MssqlZipName(string softwareId, string taskName, string dbName,
            DateTime utc, Contracts.Dto.NameParts parts)
        {
            return BuildZipName(parts, softwareId, taskName, dbName, utc);
        }

        /// <summary>示例任务的示意路径。</summary>
        public static string Preview(string bakRoot, string softwareId, string taskName)
        {
            // 设置页旧预览签名：默认目录/文件名策略下的示例一行（保留兼容）
            return Path.Combine(
                FileFolder(bakRoot, softwareId, taskName),
                FileZipName(softwareId, taskName, DateTime.UtcNow));
        }

        public static string Preview(string bakRoot, string softwareId, Contracts.Dto.NameParts parts)
        {
            var p = parts ?? Contracts.Dto.NameParts.Default;
            var utc = DateTime.UtcNow;
            var fileZip = Path.Combine(
                FileFolder(bakRoot, softwareId, "示例任务", p),
                FileZipName(softwareId, "示例任务", utc, p));
            var mssqlZip = Path.Combine(
                MssqlFolder(bakRoot, softwareId, "示例任务", "示例实例", p),
                MssqlZipName(softwareId, "示例任务", "示例库", utc, p));
            var sb = new StringBuilder();
            sb.Append("文件备份：").Append(fileZip);
            sb.Append("\n库备份：").Append(mssqlZip);
            // If all bits of ToFlags masked by 15 are clear, the preview adds the warning that
            // blocks saving. Otherwise, if the task name is in neither the folder nor the file
            // name, it adds the warning that every task writes to the same place.
            if ((p.ToFlags() & 15) == 0)
                sb.Append("\n文件名至少勾选一项，否则不能保存。");
            else if (!p.UseFileTask && !p.UseDirTask)
                sb.Append("\n未包含任务名，不同任务会写到同一位置。");
            return sb.ToString();
        }

        private static string BuildFolder(string bakRoot, Contracts.Dto.NameParts parts,
            string softwareId, string kind, string instanceName, string taskName)
        {
            var p = parts ?? Contracts.Dto.NameParts.Default;
            // A null or empty root gives a relative path built only from the enabled levels, or an
            // empty string when no level is enabled.
            var dir = string.IsNullOrEmpty(bakRoot) ? "" : bakRoot;
            // Levels are added in a fixed order: software id, kind label, instance, task. With all
            // of them enabled an MSSQL folder is root, software id, kind label, instance, task.
            // The names passed in go through LongPath.SafeName, but the fixed kind label does not.
            if (p.UseDirSoftwareId)
                dir = Path.Combine(dir, LongPath.SafeName(softwareId));
            if (p.UseDirKind)
                dir = Path.Combine(dir, kind);
            if (p.UseDirInstance && !string.IsNullOrEmpty(instanceName))
                dir = Path.Combine(dir, LongPath.SafeName(instanceName));
            if (p.UseDirTask)
                dir = Path.Combine(dir, LongPath.SafeName(taskName));
            return dir;
        }

        private static string BuildZipName(Contracts.Dto.NameParts parts, string softwareId,
            string taskName, string dbName, DateTime utc)
        {
            var p = parts ?? Contracts.Dto.NameParts.Default;
            var parts2 = new List<string>();
            if (p.UseFileSoftwareId)
                parts2.Add(LongPath.SafeName(softwareId));
            if (p.UseFileTask)
                parts2.Add(LongPath.SafeName(taskName));
            // The database name is added whenever it is non-empty, whatever the NameParts switches
            // say.
            if (!string.IsNullOrEmpty(dbName))
                parts2.Add(LongPath.SafeName(dbName));
            if (p.UseFileTime)
                parts2.Add(utc.ToLocalTime().ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture));
            // With every piece switched off and no database name, the name falls back to
            // backup.zip.
            if (parts2.Count == 0)
                parts2.Add("backup");
            return string.Join("_", parts2.ToArray()) + ".zip";
        }

        /// <summary>避免结果目录在备份源目录之内导致套娃。</summary>
        public static bool IsLoop(string sourcePath, string bakRoot)
        {
            if (string.IsNullOrEmpty(sourcePath) || string.IsNullOrEmpty(bakRoot)) return false;
            try
            {
                // Both paths are made full and given exactly one trailing separator, so the prefix
                // test compares whole segments. C:\data and C:\data\bak count as a loop, but
                // C:\data2 and C:\data do not. The test ignores case and catches nesting in either
                // direction.
                var src = Path.GetFullPath(sourcePath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                var bak = Path.GetFullPath(bakRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                return src.StartsWith(bak, StringComparison.OrdinalIgnoreCase)
                    || bak.StartsWith(src, StringComparison.OrdinalIgnoreCase);
            }
            catch (ArgumentException)
            {
                // Paths that GetFullPath rejects count as no loop instead of raising an error.
                return false;
            }
            catch (NotSupportedException)
            {
                return false;
            }
        }
    }
}
