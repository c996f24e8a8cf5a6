/*
 * Checks a file task without touching the network and returns the first problem as a message. Name
 * and path come first, then rules for each source kind. When all of these pass, the result of
 * ScheduleCalculator.Validate is returned.
 */
using System.IO;
using NorviZo.Contracts.Dto;
using NorviZo.Core.Schedule;

namespace NorviZo.Core.Backup
{
    public static class FileTaskValidator
    {
        // 校验任务自身，不访问网络。
        public static string Validate(FileTaskDto task, string bakPath)
        {
            if (task == null) { return "任务为空。"; }
            if (string.IsNullOrWhiteSpace(task.Name)) { return "请填写任务名称。"; }
            if (string.IsNullOrWhiteSpace(task.SourcePath)) { return "请填写源路径。"; }

            // A null kind is treated as local, the same default FileBackupRunner uses.
            var kind = task.SourceKind ?? "local";
            if (kind == "local")
            {
                if (!Directory.Exists(task.SourcePath))
                {
                    return "源目录不存在。";
                }
                if (BackupNaming.IsLoop(task.SourcePath, bakPath))
                {
                    return "源路径不能回环到备份目录。";
                }
            }
            else if (kind == "unc")
            {
                // An ordinal check for two leading backslashes. Only the prefix is checked, not
                // the server or share parts.
                if (!task.SourcePath.StartsWith(@"\\", System.StringComparison.Ordinal))
                {
                    return @"UNC 源请填写 \\服务器\共享\目录。";
                }
                if (BackupNaming.IsLoop(task.SourcePath, bakPath))
                {
                    return "源路径不能回环到备份目录。";
                }
            }
            else if (kind == "ftp")
            {
                // 源是远程目录，无法预判回环。
                if (string.IsNullOrWhiteSpace(task.SourcePath))
                {
                    return "请填写 FTP 远程目录。";
                }
            }
            else
            {
                // Any kind other than local, unc or ftp is rejected before the schedule is
                // checked.
                return "未知源类型。";
            }

            return ScheduleCalculator.Validate(task.CycleKind, task.CycleInterval, task.NextRunUtc);
        }
    }
}
