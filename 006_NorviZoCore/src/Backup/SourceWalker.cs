using System;
using System.Collections.Generic;
using System.IO;

namespace NorviZo.Core.Backup
{
    /// <summary>One file to pack: its full path and its path inside the zip.</summary>
    public sealed class SourceFile
    {
        public string FullPath { get; set; }
        public string RelativePath { get; set; }
    }

    /// <summary>Lists the files under a source folder.</summary>
    public static class SourceWalker
    {
        /// <summary>
        /// Every file under root, in name order; a subfolder that cannot be read goes to skipped
        /// and the walk goes on. A root that cannot be read throws.
        /// </summary>
        public static List<SourceFile> WalkLocal(string root, List<string> skipped)
        {
            var list = new List<SourceFile>();
            Walk(root, root.Length, list, skipped, true);
            return list;
        }

        private static void Walk(string dir, int cut, List<SourceFile> list, List<string> skipped, bool isRoot)
        {
            string[] files, dirs;
            try
            {
                files = Directory.GetFiles(dir);
                dirs = Directory.GetDirectories(dir);
            }
            catch (Exception ex) when (!isRoot && (ex is IOException || ex is UnauthorizedAccessException))
            {
                skipped.Add(dir);
                return;
            }
            Array.Sort(files, StringComparer.OrdinalIgnoreCase);
            Array.Sort(dirs, StringComparer.OrdinalIgnoreCase);
            foreach (var file in files)
                list.Add(new SourceFile { FullPath = file, RelativePath = file.Substring(cut).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) });
            foreach (var sub in dirs)
                Walk(sub, cut, list, skipped, false);
        }
    }
}
