/*
 * Plain data-transfer classes carry settings, tasks, media and disk records, database instances,
 * logs and counters. Several of them add read-only properties that format raw fields as Chinese
 * display text. Task classes share `FileTaskDto.CycleLabel` to render the cycle unit. `CloudMask`
 * hides credential values for display. `NameParts` converts an integer bit set of naming options
 * to booleans and back.
 */
using System;

namespace NorviZo.Contracts.Dto;
public sealed class AppSettingsDto
{
    /// <summary>
    /// `null!` only silences nullable warnings. These strings stay null until assigned, so code
    /// reading an unset DTO must handle null.
    /// </summary>
    public string BakPath { get; set; } = null!;
    public string SoftwareId { get; set; } = null!;
    public int NameFlags { get; set; }
    public int ZipLevel { get; set; }
    public int UploadMinKbps { get; set; }
    public int UploadMaxKbps { get; set; }
    public int UploadParallel { get; set; }
    public string ZipPassword { get; set; } = null!;
    public bool StartWithWindows { get; set; }
    public bool CloseToTray { get; set; }
    public string Theme { get; set; } = null!;
    public string LockPassword { get; set; } = null!;
    public bool EngineAdvanced { get; set; }
    public int LocalRetainDays { get; set; }
    public int NetworkRetainDays { get; set; }
    public int FtpRetainDays { get; set; }
    public int QiniuRetainDays { get; set; }
    public int BaiduRetainDays { get; set; }
    public bool PurgeLocal { get; set; }
    public bool PurgeNetwork { get; set; }
    public bool PurgeFtp { get; set; }
    public bool PurgeQiniu { get; set; }
    public bool PurgeBaidu { get; set; }
    public string PurgeTime { get; set; } = null!;
    public DateTime? LastPurgeUtc { get; set; }
    public int LogRetainDays { get; set; }
}

public sealed class UncSettingsDto
{
    public string Path { get; set; } = null!;
    public string Domain { get; set; } = null!;
    public string User { get; set; } = null!;
    public string Password { get; set; } = null!;
}

public sealed class FtpSettingsDto
{
    public string Host { get; set; } = null!;
    public int Port { get; set; }
    public string User { get; set; } = null!;
    public string Password { get; set; } = null!;
    public string RemoteDir { get; set; } = null!;
    /// <summary>
    /// This is the only boolean in these classes with a non-default initial value, so a newly
    /// created FTP setting is passive unless cleared.
    /// </summary>
    public bool Passive { get; set; } = true;
}

public sealed class SmtpSettingsDto
{
    public string Host { get; set; } = null!;
    public int Port { get; set; }
    public bool Ssl { get; set; }
    public string User { get; set; } = null!;
    public string Password { get; set; } = null!;
    public string From { get; set; } = null!;
    public string To { get; set; } = null!;
    public string Subject { get; set; } = null!;
    public string Body { get; set; } = null!;
    public string Footer { get; set; } = null!;
    public bool SendAfterTask { get; set; }
    public string SendWhen { get; set; } = null!;
}

public sealed class CloudAccountDto
{
    public string Provider { get; set; } = null!;
    public bool Enabled { get; set; }
    public string Bucket { get; set; } = null!;
    public string AccessKey { get; set; } = null!;
    public string SecretKey { get; set; } = null!;
    public string Zone { get; set; } = null!;
    public string AccessToken { get; set; } = null!;
    public string RefreshToken { get; set; } = null!;
    public DateTime? TokenExpiryUtc { get; set; }
    public string DisplayName { get; set; } = null!;

    /// <summary>
    /// Computed on every read from the current `AccessKey`, see `CloudMask.Mask`.
    /// </summary>
    public string MaskedAccessKey => CloudMask.Mask(AccessKey);

    /// <summary>
    /// Key-based readiness checks `Enabled`, `Bucket`, `AccessKey` and `SecretKey`. `Zone` and the
    /// token fields play no part.
    /// </summary>
    public bool IsReady =>
        Enabled && !string.IsNullOrWhiteSpace(Bucket)
        && !string.IsNullOrWhiteSpace(AccessKey) && !string.IsNullOrWhiteSpace(SecretKey);

    /// <summary>
    /// Token-based readiness needs only `Enabled` and a non-blank `RefreshToken`. Bucket and keys
    /// are ignored, and so is `TokenExpiryUtc`.
    /// </summary>
    public bool IsBaiduReady => Enabled && !string.IsNullOrWhiteSpace(RefreshToken);
}

public static class CloudMask
{
    /// <summary>
    /// Null or empty gives "". Values of 8 characters or fewer show only their first character, so
    /// a short secret is not mostly revealed. Example: "abcde" gives "a****", and "ABCDEFGHIJ"
    /// gives "ABCD****GHIJ".
    /// </summary>
    public static string Mask(string? value)
    {
        if (string.IsNullOrEmpty(value)) return "";
        if (value.Length <= 8) return value.Substring(0, 1) + "****";
        return value.Substring(0, 4) + "****" + value.Substring(value.Length - 4);
    }
}

public sealed class DeviceInfoDto
{
    public string DeviceId { get; set; } = null!;
    public DateTime CreatedUtc { get; set; }
}

public sealed class EngineStatusDto
{
    public bool Installed { get; set; }
    public bool Running { get; set; }
    public string DisplayText { get; set; } = null!;
    public string LastError { get; set; } = null!;
}

public sealed class FileTaskDto
{
    public long Id { get; set; }
    public string Name { get; set; } = null!;
    public bool Enabled { get; set; }
    public string SourceKind { get; set; } = null!;
    public string SourcePath { get; set; } = null!;
    public int RetryMinutes { get; set; }
    public int SortOrder { get; set; }
    public string CycleKind { get; set; } = null!;
    public int CycleInterval { get; set; }
    public DateTime? NextRunUtc { get; set; }
    public DateTime? LastRunUtc { get; set; }
    public int RunCount { get; set; }
    public bool DoNetwork { get; set; }
    public bool DoFtp { get; set; }
    public bool DoCloud { get; set; }
    public string CloudProvider { get; set; } = null!;
    public bool DoDeleteNow { get; set; }
    public bool DoEmail { get; set; }
    public string PostProgram { get; set; } = null!;
    public string PendingJson { get; set; } = null!;

    public string EnabledText => Enabled ? "是" : "否";
    /// <summary>
    /// Matching is exact and case-sensitive. Any other value, including null or "UNC", falls to the
    /// local-source label.
    /// </summary>
    public string SourceKindText => SourceKind switch
    {
        "unc" => "UNC",
        "ftp" => "FTP",
        _ => "本地",
    };
    /// <summary>
    /// A null time gives an empty string rather than a placeholder, unlike `LastRunLocal` on the
    /// other task classes.
    /// </summary>
    public string NextRunLocal => NextRunUtc?.ToLocalTime().ToString("yyyy-MM-dd HH:mm") ?? "";
    public string CycleText => $"{CycleLabel(CycleKind)} / {CycleInterval}";

    /// <summary>
    /// Maps the stored cycle unit to a label. Media, MSSQL and MySQL tasks call it too. An unknown
    /// kind is shown unchanged, and a null kind reaches the default arm and gives "".
    /// </summary>
    public static string CycleLabel(string kind) => kind switch
    {
        "minute" => "分钟",
        "hour" => "小时",
        "day" => "天",
        "week" => "每星期",
        "month" => "每月",
        "once" => "仅一次",
        _ => kind ?? "",
    };
}

public sealed class HomeCountsDto
{
    public int FileTaskCount { get; set; }
    public int FileExecutedCount { get; set; }
    public int MssqlTaskCount { get; set; }
    public int MssqlExecutedCount { get; set; }
    public int MysqlTaskCount { get; set; }
    public int MysqlExecutedCount { get; set; }
    public int TodayErrorCount { get; set; }
    public int AutoLogCount { get; set; }
    public int ManualLogCount { get; set; }
}

public sealed class LicenseStatusDto
{
    public DateTime FirstRunUtc { get; set; }
    public int RemainingDays { get; set; }
    public bool IsExpired { get; set; }
    public string Account { get; set; } = null!;
    public bool HasCachedLicense { get; set; }
}

public sealed class LogEntryDto
{
    public long Id { get; set; }
    public string Type { get; set; } = null!;
    public string Mode { get; set; } = null!;
    public string Result { get; set; } = null!;
    public string Message { get; set; } = null!;
    public string TaskName { get; set; } = null!;
    public DateTime CreatedUtc { get; set; }
}

public sealed class MediaRecordDto
{
    public long Id { get; set; }
    public string SerialNumber { get; set; } = null!;
    public string DiskSignature { get; set; } = null!;
    public int CapacityGb { get; set; }
    public string VolumeGuid { get; set; } = null!;
    public string RegisteredDeviceId { get; set; } = null!;
    public DateTime RegisteredUtc { get; set; }
    public DateTime? LastSeenUtc { get; set; }
    public bool TamperPending { get; set; }
    public bool AutoHeld { get; set; }
    public string LetterCmd { get; set; } = null!;
    public string LetterResult { get; set; } = null!;

    public string TamperText => TamperPending ? "是" : "否";
    /// <summary>
    /// A null part is shown as "-". Example: serial "S1", no signature and 500 give "S1 / - /
    /// 500GB".
    /// </summary>
    public string IdentityText => $"{SerialNumber ?? "-"} / {DiskSignature ?? "-"} / {CapacityGb}GB";

    /// <summary>
    /// Unlike the computed text properties above, this one is settable and holds whatever text was
    /// assigned.
    /// </summary>
    public string FreeSpaceText { get; set; } = null!;
    public string LetterText { get; set; } = null!;
}

public sealed class MediaTaskDto
{
    public long Id { get; set; }
    public string Name { get; set; } = null!;
    public long MediaId { get; set; }
    public bool Enabled { get; set; }
    public string SourcePath { get; set; } = null!;
    public string TargetFolder { get; set; } = null!;
    public string WindowStart { get; set; } = null!;
    public string WindowEnd { get; set; } = null!;
    public int WaitMinutes { get; set; }
    public int RetainVersions { get; set; }
    public int RetainDays { get; set; }
    public string ConflictMode { get; set; } = null!;
    public bool IsolateAfter { get; set; }
    public int IsolateLevel { get; set; }
    public bool UseSha256 { get; set; }
    public string CycleKind { get; set; } = null!;
    public int CycleInterval { get; set; }
    public DateTime? NextRunUtc { get; set; }
    public DateTime? LastRunUtc { get; set; }
    public DateTime? WaitingSinceUtc { get; set; }
    public int RunCount { get; set; }

    public string EnabledText => Enabled ? "是" : "否";
    public string CycleText => $"{FileTaskDto.CycleLabel(CycleKind)} / {CycleInterval}";
    public string NextRunLocal => NextRunUtc?.ToLocalTime().ToString("yyyy-MM-dd HH:mm") ?? "";
    /// <summary>
    /// A null time shows the "not executed" label instead of an empty string.
    /// </summary>
    public string LastRunLocal => LastRunUtc?.ToLocalTime().ToString("yyyy-MM-dd HH:mm") ?? "未执行";
    /// <summary>
    /// Joins the two stored strings with an en dash. It does no parsing or validation.
    /// </summary>
    public string WindowText => $"{WindowStart}–{WindowEnd}";
}

public sealed class LiveDiskDto
{
    public int DiskNumber { get; set; }
    public string SerialNumber { get; set; } = null!;
    public string DiskSignature { get; set; } = null!;
    public int CapacityGb { get; set; }
    public string BusType { get; set; } = null!;
    public string VolumeGuid { get; set; } = null!;
    public string DriveLetter { get; set; } = null!;
    public bool IsSystem { get; set; }
    public bool Online { get; set; }
    public string PnpDeviceId { get; set; } = null!;

    public long FreeBytes { get; set; }
    public string FreeSpaceText { get; set; } = null!;

    public string IdentityText => $"{SerialNumber ?? "-"} / {DiskSignature ?? "-"} / {CapacityGb}GB";
    /// <summary>
    /// Checks run in priority order: system disk, then assigned drive letter, then online, else
    /// isolated/offline. A system disk with letter C: still shows the system label.
    /// </summary>
    public string StatusText =>
        IsSystem ? "系统盘"
        : !string.IsNullOrEmpty(DriveLetter) ? $"已挂载 {DriveLetter}"
        : Online ? "在线" : "已隔离/离线";
}

public sealed class MssqlInstanceDto
{
    public long Id { get; set; }
    public string Name { get; set; } = null!;
    public string Server { get; set; } = null!;
    public int Port { get; set; }
    public string AuthKind { get; set; } = null!;
    public string Username { get; set; } = null!;
    public string PasswordProtected { get; set; } = null!;
    public int TimeoutSeconds { get; set; }
    public bool Enabled { get; set; }

    /// <summary>
    /// Only the exact lowercase value "sql" selects the SQL-account label. Anything else, including
    /// null, shows Windows.
    /// </summary>
    public string AuthText => AuthKind == "sql" ? "SQL 账户" : "Windows";
    /// <summary>
    /// Uses the SQL Server "host,port" form. A port of 0 or less is left out. Example: empty Server
    /// and port 1433 give "localhost,1433", and "db1" with port 0 gives "db1".
    /// </summary>
    public string ServerText
    {
        get
        {
            var host = string.IsNullOrEmpty(Server) ? "localhost" : Server;
            return Port > 0 ? $"{host},{Port}" : host;
        }
    }
}

public sealed class MssqlTaskDto
{
    public long Id { get; set; }
    public string Name { get; set; } = null!;
    public long InstanceId { get; set; }
    public bool Enabled { get; set; }
    public string DbScope { get; set; } = null!;
    public string SelectedDbs { get; set; } = null!;
    public int RetryMinutes { get; set; }
    public int SortOrder { get; set; }
    public string CycleKind { get; set; } = null!;
    public int CycleInterval { get; set; }
    public DateTime? NextRunUtc { get; set; }
    public DateTime? LastRunUtc { get; set; }
    public int RunCount { get; set; }
    public bool DoNetwork { get; set; }
    public bool DoFtp { get; set; }
    public bool DoCloud { get; set; }
    public string CloudProvider { get; set; } = null!;
    public bool DoDeleteNow { get; set; }
    public bool DoEmail { get; set; }
    public string PendingJson { get; set; } = null!;

    public string EnabledText => Enabled ? "是" : "否";
    /// <summary>
    /// Only the exact value "selected" means a chosen list. Any other value, including null, shows
    /// the all-user-databases label.
    /// </summary>
    public string ScopeText => DbScope == "selected" ? "指定库" : "全部用户库";
    public string CycleText => $"{FileTaskDto.CycleLabel(CycleKind)} / {CycleInterval}";
    public string NextRunLocal => NextRunUtc?.ToLocalTime().ToString("yyyy-MM-dd HH:mm") ?? "";
    public string LastRunLocal => LastRunUtc?.ToLocalTime().ToString("yyyy-MM-dd HH:mm") ?? "未执行";
}

public sealed class MysqlInstanceDto
{
    public long Id { get; set; }
    public string Name { get; set; } = null!;
    public string Server { get; set; } = null!;
    public int Port { get; set; }
    public string Username { get; set; } = null!;
    public string PasswordProtected { get; set; } = null!;
    public int TimeoutSeconds { get; set; }
    public bool Enabled { get; set; }

    /// <summary>
    /// Uses "host:port" and always includes a port, taking 3306 when Port is 0 or less. Example:
    /// "db1" with port 0 gives "db1:3306".
    /// </summary>
    public string ServerText
    {
        get
        {
            var host = string.IsNullOrEmpty(Server) ? "localhost" : Server;
            var port = Port > 0 ? Port : 3306;
            return $"{host}:{port}";
        }
    }
}

public sealed class MysqlTaskDto
{
    public long Id { get; set; }
    public string Name { get; set; } = null!;
    public long InstanceId { get; set; }
    public bool Enabled { get; set; }
    public string DbScope { get; set; } = null!;
    public string SelectedDbs { get; set; } = null!;
    public int RetryMinutes { get; set; }
    public int SortOrder { get; set; }
    public string CycleKind { get; set; } = null!;
    public int CycleInterval { get; set; }
    public DateTime? NextRunUtc { get; set; }
    public DateTime? LastRunUtc { get; set; }
    public int RunCount { get; set; }
    public bool DoNetwork { get; set; }
    public bool DoFtp { get; set; }
    public bool DoCloud { get; set; }
    public string CloudProvider { get; set; } = null!;
    public bool DoDeleteNow { get; set; }
    public bool DoEmail { get; set; }
    public string PendingJson { get; set; } = null!;

    public string EnabledText => Enabled ? "是" : "否";
    public string ScopeText => DbScope == "selected" ? "指定库" : "全部用户库";
    public string CycleText => $"{FileTaskDto.CycleLabel(CycleKind)} / {CycleInterval}";
    public string NextRunLocal => NextRunUtc?.ToLocalTime().ToString("yyyy-MM-dd HH:mm") ?? "";
    public string LastRunLocal => LastRunUtc?.ToLocalTime().ToString("yyyy-MM-dd HH:mm") ?? "未执行";
}

/// <summary>
/// Each naming option is one bit. Bits 1–8 control parts of the file name, and bits 16–128 control
/// folder levels.
/// </summary>
public sealed class NameParts
{
    /// <summary>
    /// 191 is 1|2|4|8|16|32|128, which is every option except `DirInstance` (64).
    /// </summary>
    public const int DefaultFlags = 191;
    public const int FileSoftwareId = 1;
    public const int FileTask = 2;
    public const int FileTime = 4;
    public const int FileDb = 8;
    public const int DirSoftwareId = 16;
    public const int DirKind = 32;
    public const int DirInstance = 64;
    public const int DirTask = 128;
    /// <summary>
    /// 15 is the union of the four file-name bits, 1|2|4|8.
    /// </summary>
    public const int FileMask = 15;

    public bool UseFileSoftwareId { get; set; }
    public bool UseFileTask { get; set; }
    public bool UseFileTime { get; set; }
    public bool UseFileDb { get; set; }
    public bool UseDirSoftwareId { get; set; }
    public bool UseDirKind { get; set; }
    public bool UseDirInstance { get; set; }
    public bool UseDirTask { get; set; }

    /// <summary>
    /// Each read builds a new instance, so changing the returned object never alters the default.
    /// </summary>
    public static NameParts Default => FromFlags(DefaultFlags);

    /// <summary>
    /// Only the eight defined bits are read, and higher bits are dropped. So
    /// `FromFlags(x).ToFlags()` equals `x &amp; 255`. For example, 191 round-trips to 191, and 447
    /// comes back as 191.
    /// </summary>
    public static NameParts FromFlags(int flags) => new()
    {
        UseFileSoftwareId = (flags & FileSoftwareId) != 0,
        UseFileTask = (flags & FileTask) != 0,
        UseFileTime = (flags & FileTime) != 0,
        UseFileDb = (flags & FileDb) != 0,
        UseDirSoftwareId = (flags & DirSoftwareId) != 0,
        UseDirKind = (flags & DirKind) != 0,
        UseDirInstance = (flags & DirInstance) != 0,
        UseDirTask = (flags & DirTask) != 0,
    };

    /// <summary>
    /// The exact inverse of `FromFlags` for values in 0–255. Each true property adds its bit, so
    /// all false gives 0.
    /// </summary>
    public int ToFlags()
    {
        var v = 0;
        if (UseFileSoftwareId) v |= FileSoftwareId;
        if (UseFileTask) v |= FileTask;
        if (UseFileTime) v |= FileTime;
        if (UseFileDb) v |= FileDb;
        if (UseDirSoftwareId) v |= DirSoftwareId;
        if (UseDirKind) v |= DirKind;
        if (UseDirInstance) v |= DirInstance;
        if (UseDirTask) v |= DirTask;
        return v;
    }
}

public sealed class ScheduledItemDto
{
    public string Kind { get; set; } = null!;
    public long Id { get; set; }
    public string Name { get; set; } = null!;
    public bool Enabled { get; set; }
    public DateTime? NextRunUtc { get; set; }
}
