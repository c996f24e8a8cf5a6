/*
 * Copies backup files to a Windows network share and prunes old archives there. Every public entry
 * point first calls Connect, which reduces the path to its \\host\share root via RootOf and
 * registers a connection with WNetAddConnection2, using the optional domain-qualified user. File
 * work then goes through ordinary System.IO calls on the share. CopyFile streams through
 * StreamPace for rate limiting, and ConnectScope returns a handle whose Dispose cancels the
 * connection on the root. DeleteOldZips removes .zip files older than a given number of days.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using NorviZo.Contracts.Dto;

namespace NorviZo.Core.Transfer
{
    /// <summary>
    /// 上传到内网共享（UNC）：认证（域\用户）连共享再拷文件。
    /// Win32 WNetAddConnection2。
    /// </summary>
    public static class UncShare
    {
        private const int ResourceTypeDisk = 1;
        /// <summary>
        /// Passed as the flags argument of WNetAddConnection2.
        /// </summary>
        private const int ConnectUpdateProfile = 1;

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetAddConnection2(ref NetResource netResource, string password, string username, int flags);

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetCancelConnection2(string name, int flags, bool force);

        /// <summary>
        /// Field order and Unicode layout must match the native structure WNetAddConnection2 reads;
        /// only Type and RemoteName are filled in.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct NetResource
        {
            public int Scope;
            public int Type;
            public int DisplayType;
            public int Usage;
            public string LocalName;
            public string RemoteName;
            public string Comment;
            public string Provider;
        }

        /// <summary>测试连接（能连上共享、路径可读）。</summary>
        public static void Test(UncSettingsDto settings)
        {
            if (settings == null || string.IsNullOrEmpty(settings.Path))
                throw new InvalidOperationException("请填写网络共享路径。");
            // Connect throws when the connection fails, so reaching the existence check means the
            // share accepted the connection. The path may name either a directory or a single
            // file.
            Connect(settings);
            if (!Directory.Exists(settings.Path) && !File.Exists(settings.Path))
                throw new DirectoryNotFoundException("共享路径不可读：" + settings.Path);
        }

            public static void CopyFile(UncSettingsDto settings, string localFile, string remoteFileName)
            {
                // Forwards kbps 0 to the paced overload; how that value is treated is left to
                // BytePacer.
                CopyFile(settings, localFile, remoteFileName, 0);
            }

            /// <summary>按 kbps 限速拷贝到共享。</summary>
            public static void CopyFile(UncSettingsDto settings, string localFile, string remoteFileName, int kbps)
            {
                if (settings == null || string.IsNullOrEmpty(settings.Path))
                    throw new InvalidOperationException("未配置网络传输路径。");
                Connect(settings);
                // CreateDirectory does nothing when the folder already exists, and File.Create
                // below overwrites a file of the same name.
                Directory.CreateDirectory(settings.Path);
                string remote = Path.Combine(settings.Path, remoteFileName);
                using (FileStream input = File.OpenRead(localFile))
                using (FileStream output = File.Create(remote))
                {
                    StreamPace.Copy(input, output, kbps);
                }
            }

            /// <summary>连上共享并返回可释放对象（释放时撤销已建立的共享连接，避免 1219）。</summary>
            public static IDisposable ConnectScope(UncSettingsDto settings)
            {
                Connect(settings);
                string root = RootOf(settings.Path);
                // Cancels the root rather than the full path, matching what Connect registered;
                // use it in a using block so the connection is dropped afterwards.
                return new CancelScope(root);
            }

                private sealed class CancelScope : IDisposable
                {
                    private readonly string _root;

                    public CancelScope(string root)
                    {
                        _root = root;
                    }

                    public void Dispose()
                    {
                        // force is true, so the connection is cancelled even if files on it are
                        // open; the integer result is not inspected.
                        try { WNetCancelConnection2(_root, 0, true); }
                        catch (Win32Exception) { /* 撤销失败不抛 */ }
                    }
                }

        private static void Connect(UncSettingsDto settings)
        {
            string root = RootOf(settings.Path);
            NetResource resource = new NetResource();
            resource.Type = ResourceTypeDisk;
            resource.RemoteName = root;
            string username = UserName(settings);
            // username is null when no user is configured, and settings.Password is passed through
            // unchanged.
            int rc = WNetAddConnection2(ref resource, settings.Password, username, ConnectUpdateProfile);
            // As the inline note says, return code 1219 counts as success, so connecting again to
            // an already connected share does not fail.
            if (rc != 0 && rc != 1219 /* 已连接，可视作OK */)
                throw new Win32Exception(rc, "连接共享失败：" + root);
        }

            /// <summary>删除共享里超过 N 天的备份包（压缩包）。返回删除数量。保守：只动 *.zip。</summary>
            public static int DeleteOldZips(UncSettingsDto settings, int days, DateTime utcNow)
            {
                // With days below 1 or no path, nothing is deleted and 0 is returned.
                if (settings == null || string.IsNullOrEmpty(settings.Path) || days < 1) return 0;
                Connect(settings);
                if (!Directory.Exists(settings.Path)) return 0;
                // Example: with days 7, zips whose UTC last-write time is more than 7 days before
                // utcNow are deleted. utcNow must be UTC, because it is compared with
                // GetLastWriteTimeUtc.
                DateTime cutoff = utcNow.AddDays(-days);
                int deleted = 0;
                string[] files;
                // Enumeration is recursive, and an IOException while listing returns 0 rather than
                // a partial count.
                try { files = Directory.GetFiles(settings.Path, "*.zip", SearchOption.AllDirectories); }
                catch (IOException) { return 0; }
                foreach (string f in files)
                {
                    // 过程目录下的压缩包：路径含 _mssql_work 即跳过。
                    if (f.IndexOf("_mssql_work", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    DateTime ts;
                    try { ts = File.GetLastWriteTimeUtc(f); } catch (IOException) { continue; }
                    if (ts < cutoff)
                    {
                        // A file that cannot be deleted is skipped and not counted, so the result
                        // is the number actually removed.
                        try { File.Delete(f); deleted++; }
                        catch (IOException) { }
                        catch (UnauthorizedAccessException) { }
                    }
                }
                return deleted;
            }

        private static string UserName(UncSettingsDto settings)
        {
            if (string.IsNullOrEmpty(settings.User)) return null;
            if (string.IsNullOrEmpty(settings.Domain)) return settings.User;
            return settings.Domain + "\\" + settings.User;
        }

        /// <summary>取共享根（保留 \\主机\共享）。</summary>
        private static string RootOf(string path)
        {
            // Example: \\srv\share\a\b gives \\srv\share, \\srv gives \\srv, and a path not
            // starting with \\ is returned unchanged.
            if (string.IsNullOrEmpty(path)) return path;
            if (!path.StartsWith(@"\\", StringComparison.Ordinal)) return path;
            string trimmed = path.TrimStart('\\');
            int slash = trimmed.IndexOf('\\');
            if (slash < 0) return @"\\" + trimmed;
            string rest = trimmed.Substring(slash + 1);
            int slash2 = rest.IndexOf('\\');
            string share = slash2 < 0 ? rest : rest.Substring(0, slash2);
            return @"\\" + trimmed.Substring(0, slash) + @"\" + share;
        }
    }
}
