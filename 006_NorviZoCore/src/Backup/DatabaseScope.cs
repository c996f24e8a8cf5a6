/*
 * Chooses which user databases a task backs up. Any scope other than exactly "selected" returns
 * the full list unchanged. "selected" reads names separated by a comma, a semicolon or a
 * full-width comma and skips system names.
 */
using System;
using System.Collections.Generic;

namespace NorviZo.Core.Backup
{
    public static class DatabaseScope
    {
        /// <summary>按任务里的「全部 / 您选中的用户库」挑出要备份哪些库。</summary>
        public static IList<string> Pick(IList<string> allUserDbs, string dbScope,
            string selectedCsv, Func<string, bool> isSystem)
        {
            var all = allUserDbs ?? new string[0];
            if (string.IsNullOrEmpty(dbScope) || dbScope != "selected")
                return all;
            var list = new List<string>();
            var wanted = (selectedCsv ?? "").Split(new[] { ',', ';', '，' }, StringSplitOptions.RemoveEmptyEntries);
            for (var i = 0; i < wanted.Length; i++)
            {
                var n = wanted[i].Trim();
                if (n.Length == 0) continue;
                if (isSystem != null && isSystem(n)) continue;
                // Names match without regard to case but are added with the list's own spelling.
                // Unknown names are dropped, and a name given twice is added twice.
                for (var j = 0; j < all.Count; j++)
                {
                    if (string.Equals(all[j], n, StringComparison.OrdinalIgnoreCase))
                    {
                        list.Add(all[j]);
                        break;
                    }
                }
            }
            return list;
        }
    }
}
