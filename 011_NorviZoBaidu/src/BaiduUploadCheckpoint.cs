using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using NorviZo.Core.Security;

namespace NorviZo.Baidu
{
    /// <summary>
    /// Resume state of one local file's chunked upload: the upload id, the part digests and the parts
    /// already sent. Kept as JSON in the data folder's baidu-upload folder, one file per local path.
    /// </summary>
    public sealed class BaiduUploadCheckpoint
    {
        public string LocalPath { get; set; }
        public string RemotePath { get; set; }
        public long Length { get; set; }
        public long LastWriteUtcTicks { get; set; }
        public string UploadId { get; set; }
        public List<string> BlockMd5 { get; set; }
        public List<int> Done { get; set; }

        /// <summary>Null when the file has no saved state.</summary>
        internal static BaiduUploadCheckpoint Load(string dataDirectory, string localPath)
        {
            var file = FileFor(dataDirectory, localPath);
            if (!File.Exists(file)) return null;
            return JsonUtil.FromJson<BaiduUploadCheckpoint>(File.ReadAllText(file, Encoding.UTF8));
        }

        internal void Save(string dataDirectory)
        {
            var file = FileFor(dataDirectory, LocalPath);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, JsonUtil.ToJson(this), Encoding.UTF8);
        }

        /// <summary>Removes the resume state of that local file; a missing state is fine.</summary>
        public static void Delete(string dataDirectory, string localPath)
        {
            var file = FileFor(dataDirectory, localPath);
            if (File.Exists(file)) File.Delete(file);
        }

        private static string FileFor(string dataDirectory, string localPath)
        {
            using (var sha = SHA1.Create())
            {
                var hash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(localPath ?? ""))).Replace("-", "").ToLowerInvariant();
                return Path.Combine(dataDirectory, "baidu-upload", hash + ".json");
            }
        }
    }
}
