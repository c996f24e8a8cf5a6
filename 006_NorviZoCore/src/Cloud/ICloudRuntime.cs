using System;
using NorviZo.Core.Data;

namespace NorviZo.Core.Cloud
{
    /// <summary>Cloud upload and cleanup as the cloud module provides them to Core.</summary>
    public interface ICloudRuntime
    {
        bool IsReady(SqliteDb db, string provider);
        void Upload(SqliteDb db, string provider, string localPath, string remoteKey);
        int DeleteExpired(SqliteDb db, string provider, string prefix, DateTime olderThanUtc, Action<string> onDeleted);
        void DiscardUpload(string localPath);
    }
}
