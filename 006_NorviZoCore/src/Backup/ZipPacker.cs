using System;
using System.Collections.Generic;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;

namespace NorviZo.Core.Backup
{
    /// <summary>Packs and opens backup zips, password-protected when a password is set.</summary>
    public static class ZipPacker
    {
        /// <summary>
        /// Writes to a side file and moves it to zipPath only when complete, so a failed pack
        /// leaves no zip under the final name. The folder is created.
        /// </summary>
        public static void Pack(IList<SourceFile> files, string zipPath, string password, int level)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(zipPath));
            var part = zipPath + ".yxypart";
            try
            {
                using (var zip = new ZipOutputStream(File.Create(part)))
                {
                    zip.SetLevel(level);
                    if (!string.IsNullOrEmpty(password)) zip.Password = password;
                    foreach (var file in files)
                    {
                        var entry = new ZipEntry(ZipEntry.CleanName(file.RelativePath.Replace('\\', '/')))
                        {
                            DateTime = File.GetLastWriteTime(file.FullPath),
                            IsUnicodeText = true
                        };
                        zip.PutNextEntry(entry);
                        using (var input = File.OpenRead(file.FullPath)) input.CopyTo(zip);
                        zip.CloseEntry();
                    }
                }
                if (File.Exists(zipPath)) File.Delete(zipPath);
                File.Move(part, zipPath);
            }
            finally
            {
                if (File.Exists(part)) File.Delete(part);
            }
        }

        /// <summary>
        /// Extracts the first entry whose extension is listed into destDir and returns its path.
        /// </summary>
        public static string ExtractFirst(string zipPath, string password, string destDir, string[] extensions)
        {
            using (var zip = new ZipFile(zipPath))
            {
                if (!string.IsNullOrEmpty(password)) zip.Password = password;
                foreach (ZipEntry entry in zip)
                {
                    if (!entry.IsFile || Array.IndexOf(extensions, Path.GetExtension(entry.Name).ToLowerInvariant()) < 0) continue;
                    Directory.CreateDirectory(destDir);
                    var target = Path.Combine(destDir, Path.GetFileName(entry.Name));
                    using (var input = zip.GetInputStream(entry))
                    using (var output = File.Create(target))
                        input.CopyTo(output);
                    return target;
                }
            }
            throw new InvalidOperationException("压缩包内没有 " + string.Join(" / ", extensions) + " 文件。");
        }
    }
}
