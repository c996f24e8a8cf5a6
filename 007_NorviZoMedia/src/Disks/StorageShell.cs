using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using System.Threading.Tasks;

namespace NorviZo.Media.Disks
{
    /// <summary>
    /// Runs Windows PowerShell (powershell.exe from PATH) for the Storage cmdlets. Scripts stop at the first
    /// error and write UTF-8; a failed script throws InvalidOperationException with PowerShell's error line.
    /// </summary>
    internal static class StorageShell
    {
        private const string Prelude = "$ErrorActionPreference='Stop';$ProgressPreference='SilentlyContinue';[Console]::OutputEncoding=[Text.Encoding]::UTF8;";

        /// <summary>Runs script (statements joined by ";", strings in single quotes only) and returns its output.</summary>
        public static string Run(string script)
        {
            var psi = new ProcessStartInfo("powershell.exe", "-NoProfile -NonInteractive -Command \"" + Prelude + script + "\"")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };
            Process process;
            try
            {
                process = Process.Start(psi);
            }
            catch (Win32Exception ex)
            {
                throw new InvalidOperationException("无法启动 PowerShell：" + ex.Message);
            }

            using (process)
            {
                Task<string> error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new InvalidOperationException("磁盘命令失败：" + error.Result.Trim().Split('\n')[0].Trim());
                }

                return output;
            }
        }

        /// <summary>A PowerShell string literal.</summary>
        public static string Quote(string text)
        {
            return "'" + (text ?? "").Replace("'", "''") + "'";
        }
    }
}
