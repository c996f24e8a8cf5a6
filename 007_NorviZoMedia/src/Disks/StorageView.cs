using System;
using System.Collections;
using System.Collections.Generic;
using NorviZo.Core.Security;

namespace NorviZo.Media.Disks {
    /// <summary>
    /// One reading of Get-Disk and Get-Partition, each row a property bag.
    /// </summary>
    internal sealed class StorageView {
        private const string Script =
            "ConvertTo-Json -Compress -InputObject @(Get-Disk | Select-Object Number,SerialNumber,Signature,Guid,Size,IsSystem,IsBoot,IsOffline);"
            + "ConvertTo-Json -Compress -InputObject @(Get-Partition | Select-Object DiskNumber,PartitionNumber,Size,IsOffline,AccessPaths)";

        public List<Dictionary<string, object>> Disks { get; private set; }
        public List<Dictionary<string, object>> Partitions { get; private set; }

        public static StorageView Read() {
            string[] lines = StorageShell.Run(Script).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            var json = new List<List<Dictionary<string, object>>>();
            foreach (string line in lines) {
                if (line.Trim().StartsWith("[") || line.Trim().StartsWith("{")) {
                    var rows = new List<Dictionary<string, object>>();
                    foreach (object row in Items(JsonUtil.FromJson<object>(line.Trim()))) {
                        rows.Add((Dictionary<string, object>)row);
                    }
                    json.Add(rows);
                }
            }
            if (json.Count != 2) throw new InvalidOperationException("磁盘列表读取不完整。");
            return new StorageView { Disks = json[0], Partitions = json[1] };
        }

        public Dictionary<string, object> Disk(int number) {
            return Disks.Find(d => Int(d["Number"]) == number);
        }

        /// <summary>
        /// The disk's largest partition, which holds its data volume; null when it has none.
        /// </summary>
        public Dictionary<string, object> DataPartition(int disk) {
            Dictionary<string, object> best = null;
            foreach (Dictionary<string, object> p in Partitions) {
                if (Int(p["DiskNumber"]) == disk && (best == null || Long(p["Size"]) > Long(best["Size"]))) best = p;
            }
            return best;
        }

        /// <summary>
        /// The partition mounted at letter (a drive letter or a mount folder); null when none.
        /// </summary>
        public Dictionary<string, object> PartitionAt(string letter) {
            string want = (letter ?? "").TrimEnd('\\');
            return Partitions.Find(p => Letters(p).Exists(a => string.Equals(a.TrimEnd('\\'), want, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// The number of the disk whose mounted volume holds path, the deepest mount winning; -1
        /// when none.
        /// </summary>
        public int DiskHolding(string path) {
            int disk = -1, depth = -1;
            foreach (Dictionary<string, object> p in Partitions) {
                foreach (string root in Letters(p)) {
                    if (Covers(root, path) && root.Length > depth) {
                        disk = Int(p["DiskNumber"]);
                        depth = root.Length;
                    }
                }
            }
            return disk;
        }

        /// <summary>
        /// The partition's drive letters and mount folders as Windows writes them, e.g. "E:\".
        /// </summary>
        public static List<string> Letters(Dictionary<string, object> part) {
            var list = new List<string>();
            foreach (object a in Items(part["AccessPaths"])) {
                if (a != null && !Str(a).StartsWith(@"\\?\")) list.Add(Str(a));
            }
            return list;
        }

        /// <summary>
        /// The first letter without its closing "\" (e.g. "E:"), or null.
        /// </summary>
        public static string Letter(Dictionary<string, object> part) {
            List<string> letters = Letters(part);
            return letters.Count == 0 ? null : letters[0].TrimEnd('\\');
        }

        /// <summary>
        /// The volume GUID path, e.g. "\\?\Volume{...}\", or null.
        /// </summary>
        public static string VolumePath(Dictionary<string, object> part) {
            foreach (object a in Items(part["AccessPaths"])) {
                if (a != null && Str(a).StartsWith(@"\\?\Volume", StringComparison.OrdinalIgnoreCase)) return Str(a);
            }
            return null;
        }

        /// <summary>
        /// The cmdlet parameters naming the partition.
        /// </summary>
        public static string Address(Dictionary<string, object> part) {
            return "-DiskNumber " + Int(part["DiskNumber"]) + " -PartitionNumber " + Int(part["PartitionNumber"]);
        }

        /// <summary>
        /// True when path lies under root (compared without case, either slash).
        /// </summary>
        public static bool Covers(string root, string path) {
            if (string.IsNullOrEmpty(root) || string.IsNullOrEmpty(path)) return false;
            string r = root.Replace('\\', '/').TrimEnd('/') + "/";
            return (path.Replace('\\', '/').TrimEnd('/') + "/").StartsWith(r, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The items of a JSON array; Windows PowerShell 5.1 may write an array as
        /// {"value":[...],"Count":n}.
        /// </summary>
        private static IEnumerable Items(object json) {
            var map = json as Dictionary<string, object>;
            if (map != null) return map.ContainsKey("value") ? Items(map["value"]) : new object[] { map };
            return json is string || json == null ? new object[] { json } : (IEnumerable)json;
        }

        public static int Int(object value) {
            return value == null ? 0 : Convert.ToInt32(value);
        }

        public static long Long(object value) {
            return value == null ? 0 : Convert.ToInt64(value);
        }

        public static bool Bool(object value) {
            return value != null && Convert.ToBoolean(value);
        }

        public static string Str(object value) {
            return value == null ? null : Convert.ToString(value);
        }
    }
}
