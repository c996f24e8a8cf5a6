// Stand-in for the Baidu netdisk open API, for runs and tests on this machine, all on one port of 127.0.0.1:
// the OAuth2 refresh-token grant (/oauth/2.0/token, the openapi host), user info, precreate, create, listall
// and filemanager delete (/rest/2.0/xpan/..., the pan host) and the part upload (/rest/2.0/pcs/superfile2,
// the pcs host). Client id and secret come from the command line; every refresh hands out a new access and
// refresh token and retires the old ones; access tokens are checked on every call and refusals answer with
// the service's kind of body (error/error_description, errno/errmsg, error_code/error_msg). Files are kept
// under <data>/<path>; the file time is the upload time.
// Controls for tests: GET /stub/grant returns a new refresh token as text (in place of the user's browser
// login); GET /stub/fail?partseq=N makes the next upload of part N fail once (the connection is dropped).
// Usage: mono BaiduStandIn.exe <port> <dataDir> <clientId> <clientSecret>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

/// <summary>
/// All requests are served one at a time by a single HttpListener loop over plain HTTP, whereas the
/// real service answers on separate HTTPS hosts.
/// </summary>
internal static class BaiduStandIn
{
    private sealed class Upload
    {
        public string Path;
        public long Size;
    }

    private static string _data, _clientId, _clientSecret;
    private static int? _failPart;
    // Refresh token -> the access token handed out with it (empty for a fresh grant).
    private static readonly Dictionary<string, string> Grants = new Dictionary<string, string>();
    private static readonly HashSet<string> AccessTokens = new HashSet<string>();
    private static readonly Dictionary<string, Upload> Uploads = new Dictionary<string, Upload>();
    private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    private static void Main(string[] args)
    {
        _data = args[1];
        _clientId = args[2];
        _clientSecret = args[3];
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
        listener.Start();
        while (true)
        {
            var context = listener.GetContext();
            var status = 200;
            object reply;
            try
            {
                reply = Handle(context, ref status);
            }
            catch (Exception ex)
            {
                status = 500;
                reply = new Dictionary<string, object> { { "errno", 2 }, { "errmsg", ex.Message } };
            }
            if (reply == null) continue;
            var bytes = Encoding.UTF8.GetBytes(reply as string ?? new JavaScriptSerializer().Serialize(reply));
            context.Response.StatusCode = status;
            context.Response.ContentType = reply is string ? "text/plain" : "application/json";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }

    private static object Handle(HttpListenerContext context, ref int status)
    {
        var request = context.Request;
        byte[] body;
        using (var buffer = new MemoryStream())
        {
            request.InputStream.CopyTo(buffer);
            body = buffer.ToArray();
        }
        var path = request.RawUrl.Split('?')[0];
        var query = Pairs(request.RawUrl.Contains("?") ? request.RawUrl.Substring(request.RawUrl.IndexOf('?') + 1) : "");
        var form = (request.ContentType ?? "").StartsWith("application/x-www-form-urlencoded") ? Pairs(Encoding.UTF8.GetString(body)) : new Dictionary<string, string>();
        var method = Get(query, "method");

        if (path == "/stub/grant")
        {
            var grant = Guid.NewGuid().ToString("N");
            Grants[grant] = "";
            return grant;
        }
        if (path == "/stub/fail")
        {
            _failPart = int.Parse(query["partseq"]);
            return "ok";
        }
        if (path == "/oauth/2.0/token")
        {
            var given = query.Concat(form).GroupBy(p => p.Key).ToDictionary(g => g.Key, g => g.Last().Value);
            if (Get(given, "grant_type") != "refresh_token") return OAuthError(ref status, "unsupported_grant_type", "The authorization grant type is not supported");
            if (Get(given, "client_id") != _clientId) return OAuthError(ref status, "invalid_client", "unknown client id");
            if (Get(given, "client_secret") != _clientSecret) return OAuthError(ref status, "invalid_client", "Client authentication failed");
            string retired;
            if (!Grants.TryGetValue(Get(given, "refresh_token"), out retired)) return OAuthError(ref status, "expired_token", "refresh token has been used");
            // A refresh token works once; it and the access token handed out with it are retired.
            Grants.Remove(given["refresh_token"]);
            AccessTokens.Remove(retired);
            var access = Guid.NewGuid().ToString("N");
            var refresh = Guid.NewGuid().ToString("N");
            AccessTokens.Add(access);
            Grants[refresh] = access;
            // expires_in is reported but never enforced: an access token stays valid here until
            // the refresh that retires it, however much time passes.
            return new Dictionary<string, object> { { "expires_in", 2592000 }, { "refresh_token", refresh }, { "access_token", access } };
        }

        if (!AccessTokens.Contains(Get(query, "access_token")))
        {
            if (path.StartsWith("/rest/2.0/pcs/"))
            {
                status = 400;
                return new Dictionary<string, object> { { "error_code", 110 }, { "error_msg", "Access token invalid or no longer valid" } };
            }
            return Errno(-6, "身份验证失败");
        }

        if (path == "/rest/2.0/xpan/nas" && method == "uinfo")
            return new Dictionary<string, object> { { "errno", 0 } };
        if (path == "/rest/2.0/xpan/file" && method == "precreate")
        {
            if (!Get(form, "path").StartsWith("/apps/")) return Errno(-7, "文件或目录名错误或无权访问");
            var id = "N1-" + Guid.NewGuid().ToString("N");
            Uploads[id] = new Upload { Path = form["path"], Size = long.Parse(form["size"]) };
            // block_list, autoinit and rtype are ignored, and the reply holds only uploadid, while
            // the real precreate also returns return_type and the block_list of parts to send.
            return new Dictionary<string, object> { { "errno", 0 }, { "uploadid", id } };
        }
        if (path == "/rest/2.0/pcs/superfile2" && method == "upload")
        {
            var id = Get(query, "uploadid");
            if (!Uploads.ContainsKey(id))
            {
                status = 400;
                return new Dictionary<string, object> { { "error_code", 31299 }, { "error_msg", "uploadid not found" } };
            }
            var part = int.Parse(query["partseq"]);
            if (_failPart == part)
            {
                _failPart = null;
                context.Response.Abort();
                return null;
            }
            var data = FilePart(request.ContentType, body);
            var partFile = Path.Combine(_data, ".parts", id, part.ToString());
            Directory.CreateDirectory(Path.GetDirectoryName(partFile));
            File.WriteAllBytes(partFile, data);
            // The real superfile2 reply carries the part's md5; this one is an empty object, and
            // part digests are only checked later, by create.
            return new Dictionary<string, object>();
        }
        if (path == "/rest/2.0/xpan/file" && method == "create")
        {
            Upload upload;
            if (!Uploads.TryGetValue(Get(form, "uploadid"), out upload)) return Errno(31299, "uploadid not found");
            var blocks = new JavaScriptSerializer().Deserialize<string[]>(form["block_list"]);
            var folder = Path.Combine(_data, ".parts", form["uploadid"]);
            var parts = blocks.Select((b, i) => Path.Combine(folder, i.ToString())).ToList();
            // Every listed part must have arrived with that digest, and together they must make the size.
            if (parts.Any(p => !File.Exists(p)) || parts.Select(p => Md5(File.ReadAllBytes(p))).Where((m, i) => m != blocks[i]).Any()
                || parts.Sum(p => new FileInfo(p).Length) != upload.Size || form["path"] != upload.Path)
                return Errno(31363, "block miss in superfile2");
            var target = Local(upload.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            using (var output = File.Create(target))
                foreach (var p in parts) output.Write(File.ReadAllBytes(p), 0, (int)new FileInfo(p).Length);
            Directory.Delete(folder, true);
            Uploads.Remove(form["uploadid"]);
            // The real create reply returns the new file's metadata, such as fs_id, size, md5 and
            // path; this stub returns errno alone.
            return new Dictionary<string, object> { { "errno", 0 } };
        }
        if (path == "/rest/2.0/xpan/multimedia" && method == "listall")
        {
            var dir = Local(Get(query, "path"));
            if (!Directory.Exists(dir)) return Errno(-9, "文件或目录不存在");
            var start = int.Parse(Get(query, "start", "0"));
            var limit = int.Parse(Get(query, "limit", "1000"));
            var all = Directory.GetFileSystemEntries(dir, "*", SearchOption.AllDirectories).OrderBy(e => e, StringComparer.Ordinal).ToList();
            return new Dictionary<string, object>
            {
                { "errno", 0 }, { "has_more", all.Count > start + limit ? 1 : 0 }, { "cursor", Math.Min(all.Count, start + limit) },
                { "list", all.Skip(start).Take(limit).Select(e => new Dictionary<string, object>
                    {
                        { "path", "/" + e.Substring(_data.Length).Replace(Path.DirectorySeparatorChar, '/').TrimStart('/') },
                        { "isdir", Directory.Exists(e) ? 1 : 0 },
                        { "server_mtime", (long)(File.GetLastWriteTimeUtc(e) - Epoch).TotalSeconds }
                    }).ToList() }
            };
        }
        if (path == "/rest/2.0/xpan/file" && method == "filemanager" && Get(query, "opera") == "delete")
        {
            var failed = false;
            foreach (var item in new JavaScriptSerializer().Deserialize<string[]>(Get(form, "filelist", "[]")))
            {
                var local = Local(item);
                // Only plain files are deleted: a directory in filelist counts as a failure and
                // gives errno 12, whereas the real filemanager delete also removes directories.
                if (File.Exists(local)) File.Delete(local);
                else failed = true;
            }
            return new Dictionary<string, object> { { "errno", failed ? 12 : 0 }, { "errmsg", failed ? "批量处理错误" : "" } };
        }
        return Errno(3, "不支持此接口");
    }

    private static object OAuthError(ref int status, string error, string description)
    {
        status = 400;
        return new Dictionary<string, object> { { "error", error }, { "error_description", description } };
    }

    private static Dictionary<string, object> Errno(int errno, string message)
    {
        return new Dictionary<string, object> { { "errno", errno }, { "errmsg", message } };
    }

    private static string Local(string remotePath)
    {
        return Path.Combine(_data, remotePath.TrimStart('/'));
    }

    private static string Get(Dictionary<string, string> pairs, string key, string fallback = "")
    {
        string value;
        return pairs.TryGetValue(key, out value) ? value : fallback;
    }

    private static Dictionary<string, string> Pairs(string text)
    {
        var result = new Dictionary<string, string>();
        foreach (var pair in text.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var kv = pair.Split(new[] { '=' }, 2);
            result[Uri.UnescapeDataString(kv[0])] = kv.Length > 1 ? Uri.UnescapeDataString(kv[1].Replace('+', ' ')) : "";
        }
        return result;
    }

    /// <summary>The content of the multipart field "file".</summary>
    private static byte[] FilePart(string contentType, byte[] body)
    {
        var boundary = Encoding.ASCII.GetBytes("\r\n--" + Regex.Match(contentType ?? "", "boundary=\"?([^\";]+)").Groups[1].Value);
        var text = Encoding.GetEncoding(28591).GetString(body);
        var head = text.IndexOf("name=\"file\"", StringComparison.Ordinal);
        var start = text.IndexOf("\r\n\r\n", head, StringComparison.Ordinal) + 4;
        var end = text.IndexOf(Encoding.GetEncoding(28591).GetString(boundary), start, StringComparison.Ordinal);
        var data = new byte[end - start];
        Buffer.BlockCopy(body, start, data, 0, data.Length);
        return data;
    }

    private static string Md5(byte[] data)
    {
        using (var md5 = MD5.Create())
            return BitConverter.ToString(md5.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
    }
}
