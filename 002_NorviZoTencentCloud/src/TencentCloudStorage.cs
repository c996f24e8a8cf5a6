using System;
using NorviZo.Contracts.Cloud;

namespace NorviZo.TencentCloud
{
    public sealed class TencentCloudStorage : ICloudStorage
    {
        public string ProviderKey { get { return "tencent"; } }
        /// <summary>
        /// Reports false, consistent with TestConnection, Upload and DeleteExpired all throwing
        /// NotSupportedException.
        /// </summary>
        public bool IsImplemented { get { return false; } }

        public void TestConnection()
        {
            throw new NotSupportedException("腾讯云后续开通。");
        }

        /// <summary>
        /// Speed and parallel settings are accepted and ignored, so configuring this provider never
        /// throws.
        /// </summary>
        public void SetSpeed(int minKbps, int maxKbps)
        {
        }

        public void SetParallel(int parallel)
        {
        }

        public void Upload(string localPath, string remoteKey)
        {
            throw new NotSupportedException("腾讯云后续开通。");
        }

        /// <summary>
        /// Throws before any deletion, so onDeleted is never invoked and no count is returned.
        /// </summary>
        public int DeleteExpired(string prefix, DateTime olderThanUtc, Action<string> onDeleted)
        {
            throw new NotSupportedException("腾讯云后续开通。");
        }
    }
}
