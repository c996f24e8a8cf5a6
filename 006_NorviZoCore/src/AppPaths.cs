/*
 * Resolves where the program keeps its files: an install root found from the process folder or a
 * test override, a data folder under it for the database, device id, status file and upload
 * folder, and a backup folder that defaults to a fixed path. Every property recomputes from
 * InstallDirectory or the override on each read, so SetRootForTests moves all derived paths at
 * once. The backup helpers chain together: DisplayBakPath normalizes a configured value, and
 * HasValidBakPath and BackupDirectoryOrThrow then require that result to exist on disk.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.ServiceProcess;
using ICSharpCode.SharpZipLib.Zip;
using System.Web.Script.Serialization;
using NorviZo.Contracts;
using NorviZo.Contracts.Dto;

namespace NorviZo.Core
{
    public static class AppPaths
    {
        // 用户可见名 · 对应方案文档大纲 [产品与交付]
        public const string ProductDisplayName = "晴川·循备";
        public const string ProductPathName = "晴川循备";   // 路径/URL 安全名（发布包、注册表）
        public const string ProductShortName = "循备";
        public const string ServiceName = "NorviZoService";
        public const string ServiceDisplayName = "晴川·循备 Service";

        // 安装目录下的 data 子目录 · 数据库等
        public const string DatabaseFileName = "norvizo.db";

        // 测试隔离开关 · 生产代码不得依赖改写路径末段。
        private static string _rootOverride;

        // 未配置备份目录时的显示与校验（不再推断 parent/bak）
        public const string DefaultBakDirectory = @"D:\norvizo\bak";

        public static string InstallDirectory
        {
            get
            {
                // A non-empty override wins over all probing; setting it back to null or empty
                // turns probing on again.
                if (!string.IsNullOrEmpty(_rootOverride))
                    return _rootOverride;

                // The returned root never ends in a separator, whichever branch is taken.
                var dir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(
                    Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                // The engine executable beside the process marks that folder as the installed
                // root.
                if (File.Exists(Path.Combine(dir, "NorviZo.Engine.exe")))
                    return dir;
                // 仓库 bin\Core → 与 bin\dist 上一级，与 App.config DistDirectory 一致（dist 在 E\norvizo\dist）
                // E\norvizo\develop\bin\dist|Core → E\norvizo（dist 与 develop 同级）
                var parent = Path.GetFullPath(Path.Combine(dir, "..", "dist"));
                // Otherwise a sibling dist folder is tried: from C:\x\bin\Core this checks
                // C:\x\bin\dist.
                if (File.Exists(Path.Combine(parent, "NorviZo.Engine.exe")))
                    return parent;
                // Neither location holds the engine, so the process folder is used as is.
                return dir;
            }
        }

        // 生产代码不得改 Root：安装根恢复跟随进程目录（单测经 SetRootForTests）。
        public static void SetRootForTests(string path)
        {
            _rootOverride = path;
        }

        public static string DataDirectory
        {
            get { return Path.Combine(InstallDirectory, "data"); }
        }

        public static string BaiduUploadDirectory
        {
            get { return Path.Combine(DataDirectory, "baidu-upload"); }
        }

        public static string BakDirectory
        {
            get
            {
                // Under a test root the backup folder follows it; otherwise the fixed default is
                // returned whether or not it exists.
                if (!string.IsNullOrEmpty(_rootOverride))
                    return Path.Combine(_rootOverride, "bak");
                return DefaultBakDirectory;
            }
        }

        public static bool DirectoryExists(string path)
        {
            // Blank input and IO or permission exceptions all become false, so callers can pass
            // any configured string.
            if (string.IsNullOrWhiteSpace(path))
                return false;
            try
            {
                return Directory.Exists(path);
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

        public static bool IsDefaultBak(string path)
        {
            // Comparison ignores case, surrounding spaces and trailing separators, so
            // "d:\norvizo\bak\" matches the default.
            var a = (path ?? "").Trim().TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var b = DefaultBakDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        // 界面/状态栏：D:\norvizo\bak 在磁盘不存在时视为未设置。
        public static string DisplayBakPath(string configured)
        {
            var c = (configured ?? "").Trim();
            // Blank config falls back to the default only when that folder exists; a configured
            // default that is missing is blanked, while any other configured path is returned even
            // if absent.
            if (c.Length == 0)
                return DirectoryExists(DefaultBakDirectory) ? DefaultBakDirectory : "";
            if (IsDefaultBak(c) && !DirectoryExists(c))
                return "";
            return c;
        }

        public static bool HasValidBakPath(string configured)
        {
            // Example: a configured "E:\bak" that does not exist passes through DisplayBakPath
            // unchanged and then fails here.
            return DirectoryExists(DisplayBakPath(configured));
        }

        public static string BackupDirectoryOrThrow(string configured)
        {
            // Same normalization as HasValidBakPath; an empty result fails DirectoryExists and
            // throws.
            var bak = DisplayBakPath(configured);
            if (!DirectoryExists(bak))
                throw new InvalidOperationException("未设置备份目录。请先在「设置 → 备份存储」选择一个已有磁盘上的文件夹。");
            return bak;
        }

        public static string DatabaseFile
        {
            get { return Path.Combine(DataDirectory, DatabaseFileName); }
        }

        public static string DeviceIdFile
        {
            get { return Path.Combine(DataDirectory, "device.id"); }
        }

        public static string EngineStatusFile
        {
            get { return Path.Combine(DataDirectory, "engine.status"); }
        }

        public static void EnsureDirectories()
        {
            // CreateDirectory builds missing parents and does nothing for folders that already
            // exist, so this can be called repeatedly.
            Directory.CreateDirectory(DataDirectory);
            Directory.CreateDirectory(BaiduUploadDirectory);
        }
    }
}
