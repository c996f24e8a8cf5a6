/*
 * Picks per-file transfer rates in KB/s, where 0 means unlimited: upload uses the upload limit,
 * else the download limit; download uses only the download limit.
 */
using System.IO.Compression;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using NorviZo.Contracts;
using NorviZo.Contracts.Dto;

namespace NorviZo.Core
{
    // 云盘流量谨慎策略。整单文件速度 KB/s，不含每日次数。
    public static class CloudSpeed
    {
        public static int UploadKbps(int upKbps, int downKbps)
        {
            if (upKbps > 0) return upKbps;
            if (downKbps > 0) return downKbps;
            return 0;
        }

        public static int DownloadKbps(int upKbps, int downKbps)
        {
            if (downKbps > 0) return downKbps;
            return 0;
        }
    }
}
