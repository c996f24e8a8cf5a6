using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using NorviZo.Contracts.Cloud;
using NorviZo.Contracts.Dto;
using NorviZo.Core;
using NorviZo.Core.Transfer;
using NorviZo.Core.Security;

namespace NorviZo.Baidu
{
    /// <summary>
    /// Baidu netdisk through its open API: OAuth2 refresh-token grant, chunked upload (precreate,
    /// superfile2 parts, create) that resumes from BaiduUploadCheckpoint, listall and filemanager
    /// delete. Hosts come from appSettings (NorviZo.Baidu.OAuthHost, .PanHost, .PcsHost) and default
    /// to the public hosts. Client id and secret are the account's AccessKey and SecretKey.
    /// </summary>
    public sealed class BaiduStorage : ICloudStorage
    {
        private const int PartSize = 4 * 1024 * 1024;
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        private CloudAccountDto _account = new CloudAccountDto();
        private int _kbps;
        private int _parallel = 1;

        /// <summary>One line per uploaded part and per failure; failure lines contain "失败".</summary>
        public Action<string> OnLog { get; set; }

        /// <summary>Called with the account whenever its tokens were refreshed.</summary>
        public Action<CloudAccountDto> PersistAccount { get; set; }

        public string ProviderKey { get { return "baidu"; } }
        public bool IsImplemented { get { return true; } }

        public void Configure(CloudAccountDto account)
        {
            _account = account;
        }

        /// <summary>Reads the user info, which needs a valid access token.</summary>
        public void TestConnection()
        {
            Check(Call(Host("PanHost", "https://pan.baidu.com") + "/rest/2.0/xpan/nas?method=uinfo", null));
        }

        /// <summary>The upper limit paces the bytes of all parts together; 0 means unlimited.</summary>
        public void SetSpeed(int minKbps, int maxKbps)
        {
            _kbps = maxKbps;
        }

        /// <summary>How many parts go at once, at least 1.</summary>
        public void SetParallel(int parallel)
        {
            _parallel = Math.Max(1, parallel);
        }

        public void Upload(string localPath, string remoteKey)
        {
            var path = CloudObjectKeys.BaiduRemotePath(_account.Bucket, remoteKey);
            var file = new FileInfo(localPath);
            var pan = Host("PanHost", "https://pan.baidu.com");
            var checkpoint = BaiduUploadCheckpoint.Load(AppPaths.DataDirectory, localPath);
            // A checkpoint only counts for the same target and the unchanged file.
            if (checkpoint == null || checkpoint.RemotePath != path || checkpoint.Length != file.Length
                || checkpoint.LastWriteUtcTicks != file.LastWriteTimeUtc.Ticks)
            {
                var md5s = PartDigests(localPath);
                var created = Check(Call(pan + "/rest/2.0/xpan/file?method=precreate", Form(
                    "path", path, "size", file.Length.ToString(), "isdir", "0", "autoinit", "1", "rtype", "3",
                    "block_list", JsonUtil.ToJson(md5s))));
                checkpoint = new BaiduUploadCheckpoint
                {
                    LocalPath = localPath,
                    RemotePath = path,
                    Length = file.Length,
                    LastWriteUtcTicks = file.LastWriteTimeUtc.Ticks,
                    UploadId = Convert.ToString(created["uploadid"]),
                    BlockMd5 = md5s,
                    Done = new List<int>()
                };
                checkpoint.Save(AppPaths.DataDirectory);
            }

            var total = checkpoint.BlockMd5.Count;
            var missing = new Queue<int>(Enumerable.Range(0, total).Where(i => !checkpoint.Done.Contains(i)));
            var token = AccessToken();
            var pacer = new BytePacer(_kbps);
            var gate = new object();
            Exception failure = null;
            ThreadStart worker = () =>
            {
                while (true)
                {
                    int part;
                    lock (gate)
                    {
                        if (failure != null || missing.Count == 0) return;
                        part = missing.Dequeue();
                    }
                    try
                    {
                        SendPart(localPath, path, checkpoint.UploadId, part, token, pacer);
                        lock (gate)
                        {
                            checkpoint.Done.Add(part);
                            checkpoint.Save(AppPaths.DataDirectory);
                            Log("分片 " + (part + 1) + "/" + total + " 已上传：" + file.Name + "。");
                        }
                    }
                    catch (Exception ex)
                    {
                        lock (gate)
                        {
                            if (failure == null) failure = ex;
                            Log("分片 " + (part + 1) + "/" + total + " 上传失败：" + file.Name + "，" + ex.Message);
                        }
                    }
                }
            };
            var threads = Enumerable.Range(0, Math.Max(1, Math.Min(_parallel, missing.Count))).Select(i => new Thread(worker)).ToList();
            threads.ForEach(t => t.Start());
            threads.ForEach(t => t.Join());
            if (failure != null)
            {
                // After a lost connection the checkpoint stays, so the next run of the unchanged file sends only
                // the missing parts; a part the service refused drops it, so the next run starts a new upload.
                if (failure is InvalidOperationException && !(failure is WebException)) BaiduUploadCheckpoint.Delete(AppPaths.DataDirectory, localPath);
                throw new InvalidOperationException("百度网盘分片上传失败，下次续传：" + failure.Message);
            }

            try
            {
                Check(Call(pan + "/rest/2.0/xpan/file?method=create", Form(
                    "path", path, "size", file.Length.ToString(), "isdir", "0", "rtype", "3",
                    "uploadid", checkpoint.UploadId, "block_list", JsonUtil.ToJson(checkpoint.BlockMd5))));
            }
            finally
            {
                // Whether the file was made or the parts were refused, this upload id is used up.
                BaiduUploadCheckpoint.Delete(AppPaths.DataDirectory, localPath);
            }
        }

        /// <summary>
        /// Lists the folder that holds the prefix recursively and deletes the files under the prefix
        /// whose server time is before the cutoff. onDeleted gets the object key (the path below the
        /// app folder).
        /// </summary>
        public int DeleteExpired(string prefix, DateTime olderThanUtc, Action<string> onDeleted)
        {
            var root = CloudObjectKeys.BaiduRemotePath(_account.Bucket, "");
            var wanted = CloudObjectKeys.BaiduRemotePath(_account.Bucket, prefix);
            var cutoff = (olderThanUtc - Epoch).TotalSeconds;
            var pan = Host("PanHost", "https://pan.baidu.com");
            var doomed = new List<string>();
            var start = 0L;
            while (true)
            {
                var page = Call(pan + "/rest/2.0/xpan/multimedia?method=listall&recursion=1&limit=1000&start=" + start
                    + "&path=" + Uri.EscapeDataString(wanted.Substring(0, wanted.LastIndexOf('/'))), null);
                // errno -9 or 31066: the folder does not exist, so nothing has expired.
                if (Convert.ToInt32(page.ContainsKey("errno") ? page["errno"] : 0) is -9 or 31066) break;
                Check(page);
                foreach (Dictionary<string, object> item in (IEnumerable)page["list"])
                {
                    var itemPath = Convert.ToString(item["path"]);
                    if (Convert.ToInt32(item["isdir"]) == 0 && itemPath.StartsWith(wanted, StringComparison.Ordinal)
                        && Convert.ToDouble(item["server_mtime"]) < cutoff)
                        doomed.Add(itemPath);
                }
                if (Convert.ToInt32(page.ContainsKey("has_more") ? page["has_more"] : 0) == 0) break;
                start = Convert.ToInt64(page["cursor"]);
            }
            for (var i = 0; i < doomed.Count; i += 100)
            {
                var batch = doomed.Skip(i).Take(100).ToList();
                Check(Call(pan + "/rest/2.0/xpan/file?method=filemanager&opera=delete",
                    Form("async", "0", "filelist", JsonUtil.ToJson(batch))));
                if (onDeleted != null) batch.ForEach(p => onDeleted(p.Substring(root.Length)));
            }
            return doomed.Count;
        }

        /// <summary>Sends one part as multipart form data, pacing its bytes through the shared pacer.</summary>
        private void SendPart(string localPath, string path, string uploadId, int part, string token, BytePacer pacer)
        {
            byte[] data;
            using (var file = File.OpenRead(localPath))
            {
                file.Position = (long)part * PartSize;
                data = new byte[(int)Math.Min(PartSize, file.Length - file.Position)];
                var read = 0;
                while (read < data.Length) read += file.Read(data, read, data.Length - read);
            }
            var boundary = "----NorviZo" + Guid.NewGuid().ToString("N");
            var head = Encoding.UTF8.GetBytes("--" + boundary + "\r\nContent-Disposition: form-data; name=\"file\"; filename=\"part"
                + part + "\"\r\nContent-Type: application/octet-stream\r\n\r\n");
            var tail = Encoding.ASCII.GetBytes("\r\n--" + boundary + "--\r\n");
            var request = (HttpWebRequest)WebRequest.Create(Host("PcsHost", "https://d.pcs.baidu.com")
                + "/rest/2.0/pcs/superfile2?method=upload&type=tmpfile&access_token=" + Uri.EscapeDataString(token)
                + "&path=" + Uri.EscapeDataString(path) + "&uploadid=" + Uri.EscapeDataString(uploadId) + "&partseq=" + part);
            request.Method = "POST";
            request.ContentType = "multipart/form-data; boundary=" + boundary;
            request.ContentLength = head.Length + data.Length + tail.Length;
            request.AllowWriteStreamBuffering = false;
            request.Timeout = Timeout.Infinite;
            using (var body = request.GetRequestStream())
            {
                body.Write(head, 0, head.Length);
                for (var at = 0; at < data.Length; at += 65536)
                {
                    var n = Math.Min(65536, data.Length - at);
                    pacer.Take(n);
                    body.Write(data, at, n);
                }
                body.Write(tail, 0, tail.Length);
            }
            var reply = Send(request);
            if (reply.ContainsKey("error_code"))
                throw new InvalidOperationException("百度网盘拒绝分片（" + reply["error_code"] + "）：" + reply["error_msg"] + "。");
        }

        /// <summary>The access token, refreshed with the refresh token when it is missing or about to expire.</summary>
        private string AccessToken()
        {
            if (!string.IsNullOrEmpty(_account.AccessToken) && _account.TokenExpiryUtc.HasValue
                && _account.TokenExpiryUtc.Value > DateTime.UtcNow.AddMinutes(10))
                return _account.AccessToken;
            var reply = Send((HttpWebRequest)WebRequest.Create(Host("OAuthHost", "https://openapi.baidu.com")
                + "/oauth/2.0/token?grant_type=refresh_token&refresh_token=" + Uri.EscapeDataString(_account.RefreshToken ?? "")
                + "&client_id=" + Uri.EscapeDataString(_account.AccessKey ?? "")
                + "&client_secret=" + Uri.EscapeDataString(_account.SecretKey ?? "")));
            if (reply.ContainsKey("error") || !reply.ContainsKey("access_token"))
                throw new InvalidOperationException("百度网盘授权刷新失败："
                    + (reply.ContainsKey("error_description") ? reply["error_description"] : reply.ContainsKey("error") ? reply["error"] : "") + "。");
            _account.AccessToken = Convert.ToString(reply["access_token"]);
            _account.RefreshToken = Convert.ToString(reply["refresh_token"]);
            _account.TokenExpiryUtc = DateTime.UtcNow.AddSeconds(Convert.ToDouble(reply["expires_in"]));
            if (PersistAccount != null) PersistAccount(_account);
            return _account.AccessToken;
        }

        /// <summary>An authorised GET (form null) or form POST to the open API.</summary>
        private Dictionary<string, object> Call(string url, string form)
        {
            var request = (HttpWebRequest)WebRequest.Create(url + "&access_token=" + Uri.EscapeDataString(AccessToken()));
            if (form != null)
            {
                var body = Encoding.UTF8.GetBytes(form);
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                request.ContentLength = body.Length;
                using (var stream = request.GetRequestStream()) stream.Write(body, 0, body.Length);
            }
            return Send(request);
        }

        /// <summary>A reply with a non-zero errno or error_code throws with the service's code and message.</summary>
        private static Dictionary<string, object> Check(Dictionary<string, object> reply)
        {
            var errno = reply.ContainsKey("errno") ? Convert.ToInt32(reply["errno"]) : 0;
            if (errno != 0)
                throw new InvalidOperationException("百度网盘返回错误 " + errno + "：" + (reply.ContainsKey("errmsg") ? reply["errmsg"] : "") + "。");
            if (reply.ContainsKey("error_code") && Convert.ToInt32(reply["error_code"]) != 0)
                throw new InvalidOperationException("百度网盘返回错误 " + reply["error_code"] + "：" + (reply.ContainsKey("error_msg") ? reply["error_msg"] : "") + "。");
            return reply;
        }

        private static Dictionary<string, object> Send(HttpWebRequest request)
        {
            WebResponse response;
            try
            {
                response = request.GetResponse();
            }
            catch (WebException ex)
            {
                // Refusals come back as JSON with an HTTP error status; they are read like answers.
                if (ex.Response == null) throw;
                response = ex.Response;
            }
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                var text = reader.ReadToEnd();
                // An empty or non-JSON reply (what a dropped part gives under Mono) fails like a lost connection,
                // not as a refusal (InvalidOperationException), so an upload's checkpoint stays.
                if (!text.Trim().StartsWith("{"))
                    throw new IOException("百度网盘答复" + (text.Trim().Length == 0 ? "为空" : "不是 JSON")
                        + "（HTTP " + (int)((HttpWebResponse)response).StatusCode + "）。");
                return JsonUtil.FromJson<Dictionary<string, object>>(text);
            }
        }

        private void Log(string line)
        {
            var log = OnLog;
            if (log != null) log(line);
        }

        private static string Form(params string[] pairs)
        {
            var text = new StringBuilder();
            for (var i = 0; i + 1 < pairs.Length; i += 2)
                text.Append(i == 0 ? "" : "&").Append(pairs[i]).Append('=').Append(Uri.EscapeDataString(pairs[i + 1]));
            return text.ToString();
        }

        private static List<string> PartDigests(string localPath)
        {
            var list = new List<string>();
            var buffer = new byte[PartSize];
            using (var md5 = MD5.Create())
            using (var file = File.OpenRead(localPath))
            {
                int read;
                do
                {
                    read = 0;
                    int n;
                    while (read < PartSize && (n = file.Read(buffer, read, PartSize - read)) > 0) read += n;
                    if (read > 0 || list.Count == 0)
                        list.Add(BitConverter.ToString(md5.ComputeHash(buffer, 0, read)).Replace("-", "").ToLowerInvariant());
                }
                while (read == PartSize);
            }
            return list;
        }

        private static string Host(string name, string fallback)
        {
            var configured = ConfigurationManager.AppSettings["NorviZo.Baidu." + name];
            return (string.IsNullOrWhiteSpace(configured) ? fallback : configured.Trim()).TrimEnd('/');
        }
    }
}
