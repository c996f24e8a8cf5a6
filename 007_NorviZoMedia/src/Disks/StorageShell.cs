using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace NorviZo.Media.Disks {
    /// <summary>
    /// Runs Windows PowerShell (powershell.exe from PATH) for the Storage cmdlets. Scripts go as
    /// -EncodedCommand, so no command-line quoting touches them, stop at the first error and write
    /// UTF-8; a failed script throws InvalidOperationException with PowerShell's error line.
    /// </summary>
    internal static class StorageShell {
        private const string Prelude = "$ErrorActionPreference='Stop';$ProgressPreference='SilentlyContinue';[Console]::OutputEncoding=[Text.Encoding]::UTF8;";

        /// <summary>
        /// Runs script (statements joined by ";", strings in single quotes only) and returns its
        /// output.
        /// </summary>
        public static string Run(string script) {
            string encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(Prelude + script));
            var psi = new ProcessStartInfo("powershell.exe", "-NoProfile -NonInteractive -EncodedCommand " + encoded) {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };
            Process process;
            try {
                process = Process.Start(psi);
            } catch (Win32Exception ex) {
                throw new InvalidOperationException("无法启动 PowerShell：" + ex.Message);
            }
            using (process) {
                Task<string> error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0) throw new InvalidOperationException("磁盘命令失败：" + ErrorLine(error.Result));
                return output;
            }
        }

        /// <summary>
        /// The first line of the error text; with redirected output PowerShell writes it as CLIXML
        /// ("#&lt; CLIXML" and &lt;S S="Error"&gt; elements).
        /// </summary>
        private static string ErrorLine(string stderr) {
            string text = stderr.Trim();
            if (text.StartsWith("#< CLIXML")) {
                var sb = new StringBuilder();
                foreach (Match m in Regex.Matches(text, "<S S=\"Error\">(.*?)</S>")) {
                    sb.Append(m.Groups[1].Value.Replace("_x000D__x000A_", "\n"));
                }
                text = WebUtility.HtmlDecode(sb.ToString()).Trim();
            }
            return text.Split('\n')[0].Trim();
        }

        /// <summary>
        /// A PowerShell string literal.
        /// </summary>
        public static string Quote(string text) {
            return "'" + (text ?? "").Replace("'", "''") + "'";
        }
    }
}
