using System.Text;

namespace NorviZo.Core.IO
{
    /// <summary>Windows path helpers.</summary>
    public static class LongPath
    {
        private const string Invalid = "<>:\"/\\|?*";

        /// <summary>
        /// A name safe as one folder or file-name part on Windows: characters Windows refuses
        /// become "_", trailing dots and spaces go; nothing left gives "_".
        /// </summary>
        public static string SafeName(string name)
        {
            var sb = new StringBuilder();
            foreach (var c in (name ?? "").Trim())
                sb.Append(c < 32 || Invalid.IndexOf(c) >= 0 ? '_' : c);
            var safe = sb.ToString().TrimEnd('.', ' ');
            return safe.Length == 0 ? "_" : safe;
        }
    }
}
