/*
 * Builds the remote object keys and Baidu storage paths that uploads use, turns a task's cloud
 * settings into one provider id, and defines the interface each storage provider implements. Each
 * path segment passes through `Safe`, which turns separators and invalid file-name characters into
 * underscores, so one segment cannot add extra folder levels. Provider ids are lowercase
 * constants, and every comparison against them ignores case.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace NorviZo.Contracts.Cloud;

/// <summary>
/// Provider abstraction: `ProviderKey` returns one of the `CloudProviders` ids. Rate limits and
/// parallelism are set by calls that are separate from `Upload`.
/// </summary>
public interface ICloudStorage
{
    string ProviderKey { get; }
    bool IsImplemented { get; }

    void TestConnection();
    void SetSpeed(int minKbps, int maxKbps);
    void SetParallel(int parallel);
    void Upload(string localPath, string remoteKey);
    int DeleteExpired(string prefix, DateTime olderThanUtc, Action<string>? onDeleted);
}

/// <summary>
/// Ids are lowercase, but `CloudChoice` compares them ignoring case, so a stored "Baidu" still
/// matches.
/// </summary>
public static class CloudProviders
{
    public const string Qiniu = "qiniu";
    public const string Baidu = "baidu";
    public const string Tencent = "tencent";
    public const string Ctyun = "ctyun";
}

public static class CloudObjectKeys
{
    /// <summary>
    /// A blank or whitespace-only id falls back to a fixed default name. Example: "A/B" becomes
    /// "A_B/".
    /// </summary>
    public static string ProductPrefix(string softwareId) =>
        Safe(string.IsNullOrWhiteSpace(softwareId) ? "用心云循备" : softwareId) + "/";

    /// <summary>
    /// Example: ("app", "mssql", "Nightly", "D:/bak/x.zip") gives "app/mssql/Nightly/x.zip". Only
    /// the file name survives, and it is not passed through `Safe`. Unlike the prefix, an empty
    /// kind or task name gets a fallback, but a whitespace-only one is kept.
    /// </summary>
    public static string ForZip(string softwareId, string kind, string taskName, string fileName) =>
        ProductPrefix(softwareId)
        + Safe(string.IsNullOrEmpty(kind) ? "file" : kind) + "/"
        + Safe(string.IsNullOrEmpty(taskName) ? "task" : taskName) + "/"
        + Path.GetFileName(fileName);

    /// <summary>Storage path for Baidu Open API (relative to the app folder root).</summary>
    public static string BaiduRemotePath(string appFolder, string objectKey)
    {
        // Only the root folder is sanitized. The object key keeps its inner slashes so its folder
        // structure is preserved. Example: blank appFolder and "\app\x.zip" give
        // "/apps/<default>/app/x.zip".
        var root = Safe(string.IsNullOrWhiteSpace(appFolder) ? "用心云循备" : appFolder);
        var key = (objectKey ?? "").Replace('\\', '/').TrimStart('/');
        return "/apps/" + root + "/" + key;
    }

    private static string Safe(string text)
    {
        // The last two `Replace` calls make sure both slash kinds are removed, even on platforms
        // whose invalid-character list leaves one of them out. A null input gives "".
        var bad = Path.GetInvalidFileNameChars();
        var s = text ?? "";
        foreach (var c in bad)
            s = s.Replace(c, '_');
        return s.Replace('\\', '_').Replace('/', '_');
    }
}

public static class CloudChoice
{
    /// <summary>
    /// Returns null when cloud is off or no provider is ready. Otherwise it returns the ready entry
    /// that matches `selected` ignoring case, or the first ready entry as the fallback. Example:
    /// ready ["qiniu", "baidu"] with "BAIDU" gives "baidu", and with "ctyun" gives "qiniu".
    /// </summary>
    public static string? Resolve(IList<string>? ready, bool doCloud, string? selected)
    {
        if (!doCloud || ready == null || ready.Count == 0) return null;
        if (!string.IsNullOrWhiteSpace(selected))
        {
            foreach (var r in ready)
                if (string.Equals(r, selected, StringComparison.OrdinalIgnoreCase))
                    return r;
        }
        return ready[0];
    }

    /// <summary>
    /// Only two providers get localized labels. Any other id is shown as given, and null becomes
    /// "".
    /// </summary>
    public static string Label(string? provider)
    {
        if (string.Equals(provider, CloudProviders.Baidu, StringComparison.OrdinalIgnoreCase)) return "百度网盘";
        if (string.Equals(provider, CloudProviders.Qiniu, StringComparison.OrdinalIgnoreCase)) return "七牛云";
        return provider ?? "";
    }
}
