/*
 * Maps a provider key, matched case-insensitively, to a new ICloudStorage instance, and throws
 * NotSupportedException naming the key when it matches none of them.
 */
using System;
using NorviZo.Baidu;
using NorviZo.Contracts.Cloud;
using NorviZo.Contracts.Dto;
using NorviZo.Ctyun;
using NorviZo.Qiniu;
using NorviZo.TencentCloud;

namespace NorviZo.Cloud
{
    public static class CloudStorageFactory
    {
        public static ICloudStorage Create(string providerKey)
        {
            // Without an account, qiniu and baidu storages are returned unconfigured.
            return Create(providerKey, null);
        }

        public static ICloudStorage Create(string providerKey, CloudAccountDto account)
        {
            if (string.Equals(providerKey, "qiniu", StringComparison.OrdinalIgnoreCase)) { var q = new QiniuStorage(); if (account != null) q.Configure(account); return q; }
            if (string.Equals(providerKey, "baidu", StringComparison.OrdinalIgnoreCase)) { var b = new BaiduStorage(); if (account != null) b.Configure(account); return b; }
            // Only qiniu and baidu receive the account. The tencent and ctyun instances are
            // returned without it even when one is passed.
            if (string.Equals(providerKey, "tencent", StringComparison.OrdinalIgnoreCase)) return new TencentCloudStorage();
            if (string.Equals(providerKey, "ctyun", StringComparison.OrdinalIgnoreCase)) return new CtyunStorage();
            throw new NotSupportedException("未知云服务商：" + providerKey);
        }
    }
}
