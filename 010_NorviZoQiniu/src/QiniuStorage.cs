/*
 * Uploads files to Qiniu and removes objects older than a cutoff. Configure and SetSpeed set the
 * account and rate that later calls read. Upload signs a put policy into an upload token and
 * streams a multipart form, pacing the file bytes at _kbps. DeleteExpired pages through List on
 * the rsf host and deletes each old key through Manage on the rs host. Every request ends in Send,
 * which turns an HTTP status of 300 or more into an InvalidOperationException carrying the
 * service's error text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using NorviZo.Contracts.Cloud;
using NorviZo.Contracts.Dto;
using NorviZo.Core.Transfer;
using NorviZo.Core.Security;

namespace NorviZo.Qiniu
{
    /// <summary>
    /// Qiniu object storage: form upload with an upload token to the zone's upload host, listing and
    /// deleting with QBox-signed management requests. Hosts come from appSettings
    /// (NorviZo.Qiniu.UpHost, .RsHost, .RsfHost) and default to the zone's public hosts.
    /// </summary>
    public sealed class QiniuStorage : ICloudStorage
    {
        /// <summary>
        /// The Unix epoch, used for the token deadline in seconds and for the putTime cutoff in
        /// ticks.
        /// </summary>
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// Host also falls back to z0 when the zone is blank, so URLs resolve even before Configure
        /// runs.
        /// </summary>
        private CloudAccountDto _account = new CloudAccountDto { Zone = "z0" };
        private int _kbps;

        public string ProviderKey { get { return "qiniu"; } }
        public bool IsImplemented { get { return true; } }

        public void Configure(CloudAccountDto account)
        {
            _account = account;
        }

        /// <summary>Lists one object of the bucket, which the service answers only for valid keys.</summary>
        public void TestConnection()
        {
            List("", "", 1);
        }

        /// <summary>The upper limit paces the upload; 0 means unlimited.</summary>
        public void SetSpeed(int minKbps, int maxKbps)
        {
            _kbps = maxKbps;
        }

        /// <summary>A form upload sends the whole file in one request, so there are no parts to run at once.</summary>
        public void SetParallel(int parallel)
        {
        }

        public void Upload(string localPath, string remoteKey)
        {
            // The length sets the exact ContentLength and stretches the token deadline, e.g.
            // 104857600 bytes at 1024 kbps gives 102400 KB / 1024 = 100 extra seconds beyond the
            // 3600.
            var length = new FileInfo(localPath).Length;
            // The token must outlive the upload, so a paced upload gets its expected duration on top.
            var deadline = (long)(DateTime.UtcNow - Epoch).TotalSeconds + 3600 + (_kbps > 0 ? length / 1024 / _kbps : 0);
            // The scope ties the token to this one bucket:key pair, and the deadline is in Unix
            // seconds.
            var policy = JsonUtil.ToJson(new Dictionary<string, object>
            {
                { "scope", _account.Bucket + ":" + remoteKey },
                { "deadline", deadline }
            });
            // The HMAC covers the URL-safe base64 text of the policy, not the raw JSON, and that
            // same text ends the token.
            var encodedPolicy = UrlSafe(Encoding.UTF8.GetBytes(policy));
            var token = _account.AccessKey + ":" + Sign(encodedPolicy) + ":" + encodedPolicy;

            // A fresh GUID boundary makes it unlikely that the marker appears inside the file
            // bytes.
            var boundary = "----NorviZo" + Guid.NewGuid().ToString("N");
            // The token and key fields come before the file field, so the file can be streamed
            // straight between head and tail.
            var head = Encoding.UTF8.GetBytes(
                "--" + boundary + "\r\nContent-Disposition: form-data; name=\"token\"\r\n\r\n" + token + "\r\n"
                + "--" + boundary + "\r\nContent-Disposition: form-data; name=\"key\"\r\n\r\n" + remoteKey + "\r\n"
                + "--" + boundary + "\r\nContent-Disposition: form-data; name=\"file\"; filename=\"" + Path.GetFileName(localPath) + "\"\r\n"
                + "Content-Type: application/octet-stream\r\n\r\n");
            var tail = Encoding.ASCII.GetBytes("\r\n--" + boundary + "--\r\n");

            var request = (HttpWebRequest)WebRequest.Create(Host("NorviZo.Qiniu.UpHost", "https://up-{0}.qiniup.com") + "/");
            request.Method = "POST";
            request.ContentType = "multipart/form-data; boundary=" + boundary;
            // With buffering off, the bytes written must add up to exactly this length, or the
            // request fails.
            request.ContentLength = head.Length + length + tail.Length;
            // Disabling buffering keeps a large file out of memory, which is why ContentLength is
            // set beforehand.
            request.AllowWriteStreamBuffering = false;
            // A paced upload can take far longer than the default timeout, so none applies.
            request.Timeout = Timeout.Infinite;
            using (var file = File.OpenRead(localPath))
            using (var body = request.GetRequestStream())
            {
                body.Write(head, 0, head.Length);
                StreamPace.Copy(file, body, _kbps);
                body.Write(tail, 0, tail.Length);
            }
            // The reply body is discarded; only the throw for an error status matters here.
            Send(request);
        }

        /// <summary>
        /// Deletes the objects under the prefix whose upload time (putTime, in 100 ns units since
        /// 1970) is before the cutoff.
        /// </summary>
        public int DeleteExpired(string prefix, DateTime olderThanUtc, Action<string> onDeleted)
        {
            // Ticks are 100 ns units, the same unit as putTime, e.g. a cutoff of 1970-01-02 gives
            // 864000000000.
            var cutoff = (olderThanUtc - Epoch).Ticks;
            var rs = Host("NorviZo.Qiniu.RsHost", "https://rs-{0}.qiniuapi.com");
            var count = 0;
            var marker = "";
            do
            {
                var page = List(prefix ?? "", marker, 1000);
                foreach (Dictionary<string, object> item in (IEnumerable)page["items"])
                {
                    // Objects uploaded at or after the cutoff are kept.
                    if (Convert.ToInt64(item["putTime"]) >= cutoff) continue;
                    var key = Convert.ToString(item["key"]);
                    // The object is named in the path as URL-safe base64 of bucket:key, which
                    // keeps slashes in the key from splitting the path.
                    Manage(rs, "/delete/" + UrlSafe(Encoding.UTF8.GetBytes(_account.Bucket + ":" + key)), "POST");
                    count++;
                    if (onDeleted != null) onDeleted(key);
                }
                // Each page's marker feeds the next List call, and a missing or empty marker ends
                // the paging.
                marker = page.ContainsKey("marker") ? Convert.ToString(page["marker"]) : "";
            }
            while (!string.IsNullOrEmpty(marker));
            return count;
        }

        private Dictionary<string, object> List(string prefix, string marker, int limit)
        {
            return Manage(Host("NorviZo.Qiniu.RsfHost", "https://rsf-{0}.qiniuapi.com"),
                "/list?bucket=" + Uri.EscapeDataString(_account.Bucket ?? "") + "&prefix=" + Uri.EscapeDataString(prefix)
                + "&marker=" + Uri.EscapeDataString(marker) + "&limit=" + limit, "GET");
        }

        /// <summary>A management request signed with the QBox access token over its path, query and empty body.</summary>
        private Dictionary<string, object> Manage(string host, string pathAndQuery, string method)
        {
            var request = (HttpWebRequest)WebRequest.Create(host + pathAndQuery);
            request.Method = method;
            request.ContentType = "application/x-www-form-urlencoded";
            // The signed string is the path and query as actually sent plus a newline, with no
            // body, so the escaped form is what gets signed.
            request.Headers["Authorization"] = "QBox " + _account.AccessKey + ":" + Sign(request.RequestUri.PathAndQuery + "\n");
            // A bodiless POST needs an explicit zero length, because no request stream is ever
            // written.
            if (method == "POST") request.ContentLength = 0;
            return Send(request);
        }

        /// <summary>Reads the JSON reply; a refusal throws with the service's own error text.</summary>
        private static Dictionary<string, object> Send(HttpWebRequest request)
        {
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex)
            {
                // Without a response (DNS or connection failure) the WebException propagates; with
                // one, the error body is read for its message.
                if (ex.Response == null) throw;
                response = (HttpWebResponse)ex.Response;
            }
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                var text = reader.ReadToEnd();
                // A non-JSON reply yields an empty dictionary, so a success with such a body
                // returns no fields.
                var reply = text.Trim().StartsWith("{")
                    ? JsonUtil.FromJson<Dictionary<string, object>>(text)
                    : new Dictionary<string, object>();
                if ((int)response.StatusCode >= 300)
                {
                    object error;
                    reply.TryGetValue("error", out error);
                    throw new InvalidOperationException("七牛云拒绝请求（" + (int)response.StatusCode + "）：" + (error ?? text) + "。");
                }
                return reply;
            }
        }

        private string Host(string setting, string pattern)
        {
            var configured = ConfigurationManager.AppSettings[setting];
            var zone = string.IsNullOrWhiteSpace(_account.Zone) ? "z0" : _account.Zone.Trim();
            // The trailing slash is trimmed because callers append paths that start with "/".
            return (string.IsNullOrWhiteSpace(configured) ? string.Format(pattern, zone) : configured.Trim()).TrimEnd('/');
        }

        private string Sign(string data)
        {
            // A null secret key signs with an empty key.
            using (var hmac = new HMACSHA1(Encoding.UTF8.GetBytes(_account.SecretKey ?? "")))
            {
                return UrlSafe(hmac.ComputeHash(Encoding.UTF8.GetBytes(data)));
            }
        }

        private static string UrlSafe(byte[] data)
        {
            // The padding '=' is kept; only '+' and '/' are swapped.
            return Convert.ToBase64String(data).Replace('+', '-').Replace('/', '_');
        }
    }
}
