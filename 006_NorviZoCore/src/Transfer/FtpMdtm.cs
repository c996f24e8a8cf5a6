/*
 * Reads a timestamp from an FTP MDTM reply and writes it to a local file's modification time.
 * TryParseUtc scans digit runs for the first 14 digits that form a valid yyyyMMddHHmmss time, read
 * as UTC, and adds any fractional seconds after a dot; ApplyUtcWriteTime converts the value to UTC
 * before setting it.
 */
using System;
using System.Globalization;
using System.IO;

namespace NorviZo.Core.Transfer
{
    public static class FtpMdtm
    {
        // 自状态行首部起找第一个 14 位 yyyyMMddHHmmss（语言不定「最后修改时间」）
        public static bool TryParseUtc(string statusDescription, out DateTime utc)
        {
            utc = default(DateTime);
            if (string.IsNullOrEmpty(statusDescription))
                return false;

            int pos = 0;
            while (pos < statusDescription.Length)
            {
                if (!char.IsDigit(statusDescription[pos]))
                {
                    pos++;
                    continue;
                }
                int start = pos;
                while (pos < statusDescription.Length && char.IsDigit(statusDescription[pos]))
                    pos++;
                int runLen = pos - start;
                int offset = 0;
                // 起首即 14 连位不清；整串 2016…(全是数字)时滑窗兜底，否则误判缺戳。
                while (offset + 14 <= runLen)
                {
                    string block = statusDescription.Substring(start + offset, 14);
                    DateTime t;
                    if (!DateTime.TryParseExact(
                            block, "yyyyMMddHHmmss",
                            CultureInfo.InvariantCulture,
                            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                            out t))
                    {
                        offset++;
                        continue;
                    }

                    // MDTM 可带 .sss；丢弃即缺戳、拖戳对账。
                    if (offset + 14 == runLen
                        && pos < statusDescription.Length
                        && statusDescription[pos] == '.')
                    {
                        t = AddFraction(t, statusDescription, pos);
                    }

                    utc = t;
                    return true;
                }
            }
            return false;
        }

        public static void ApplyUtcWriteTime(string localPath, DateTime utc)
        {
            if (utc.Kind == DateTimeKind.Local)
                utc = utc.ToUniversalTime();
            else if (utc.Kind != DateTimeKind.Utc)
                utc = DateTime.SpecifyKind(utc, DateTimeKind.Utc);
            File.SetLastWriteTimeUtc(localPath, utc);
        }

        private static DateTime AddFraction(DateTime utc, string text, int dotIndex)
        {
            long extra = 0;
            // Unit is in ticks of 100 ns: ".25" adds 2 × 1,000,000 + 5 × 100,000 = 2,500,000
            // ticks, which is 0.25 s; digits beyond the seventh are ignored.
            long unit = 1000000; // 1 位小数 = 0.1s
            int i = dotIndex + 1;
            int digits = 0;
            while (i < text.Length && digits < 7 && char.IsDigit(text[i]))
            {
                extra += (text[i] - '0') * unit;
                unit /= 10;
                digits++;
                i++;
            }
            // A dot with no digits after it leaves the time unchanged.
            if (digits == 0)
                return utc;
            return utc.AddTicks(extra);
        }
    }
}
