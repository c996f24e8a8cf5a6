/*
 * Extracts a site address from raw text, preferring a URL= line and otherwise any http or https
 * address in it, and returns the fallback or the built-in default when none is found.
 */
using System;
using System.Text.RegularExpressions;

namespace NorviZo.Core
{
    public static class SiteUrlFile
    {
        public const string DefaultSite = "https://backup.sitehost.example";

        public static string Read(string raw, string fallback)
        {
            if (string.IsNullOrWhiteSpace(fallback))
                fallback = DefaultSite;
            if (string.IsNullOrWhiteSpace(raw))
                return fallback;

            var text = raw.Trim();
            // A URL= line, matched on any line and in any case, takes priority; quotes around its
            // value are dropped.
            var url = Regex.Match(text, @"(?im)^\s*URL\s*=\s*(\S+)");
            if (url.Success)
                text = url.Groups[1].Value.Trim().Trim('"', '\'');
            if (!StartsHttp(text))
            {
                // Only reached when the text does not already start with a scheme; the first
                // address found anywhere in the text is taken.
                var inUrl = Regex.Match(text, @"https?://[^\s\r\n]+", RegexOptions.IgnoreCase);
                if (inUrl.Success)
                    text = inUrl.Value.Trim();
            }
            text = text.Trim().TrimEnd('/');
            return StartsHttp(text) ? text : fallback;
        }

        private static bool StartsHttp(string text)
        {
            return text.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || text.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
        }
    }
}
