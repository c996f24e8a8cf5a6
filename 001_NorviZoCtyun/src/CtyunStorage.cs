/*
 * Implements ICloudStorage under the key "ctyun" but reports itself as not implemented: connection
 * tests, uploads and expired-object deletion throw NotSupportedException, while speed and
 * parallelism settings are accepted and ignored.
 */
using System;
using NorviZo.Contracts.Cloud;

namespace NorviZo.Ctyun
{
    public sealed class CtyunStorage : ICloudStorage
    {
        public string ProviderKey
        {
            get { return "ctyun"; }
        }
        public bool IsImplemented
        {
            // Reads false so callers can tell before calling the throwing members.
            get { return false; }
        }
        public void TestConnection()
        {
            throw new NotSupportedException("天翼云后续开通。");
        }
        /// <summary>
        /// Does nothing, so applying settings never throws.
        /// </summary>
        public void SetSpeed(int minKbps, int maxKbps) { }
        public void SetParallel(int parallel) { }
        public void Upload(string localPath, string remoteKey)
        {
            throw new NotSupportedException("天翼云后续开通。");
        }
        public int DeleteExpired(string prefix, DateTime olderThanUtc, Action<string> onDeleted)
        {
            throw new NotSupportedException("天翼云后续开通。");
        }
    }
}
