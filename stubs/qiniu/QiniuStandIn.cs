// Stand-in for Qiniu object storage (Kodo), for runs and tests on this machine: serves the form upload
// (POST / on the upload host), the object listing (GET /list on the rsf host) and the delete
// (POST /delete/<entry> on the rs host), all on one port of 127.0.0.1. Upload tokens and QBox access
// tokens are checked against the AccessKey/SecretKey given on the command line; refusals answer with
// the service's {"error": "..."} body. Objects are kept as files <data>/<bucket>/<key>; the file time is
// the upload time. Usage: mono QiniuStandIn.exe <port> <dataDir> <accessKey> <secretKey>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

internal static class QiniuStandIn
{
    private static string _data, _accessKey, _secretKey;
    private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    private static void Main(string[] args)
    {
        _data = args[1];
        _accessKey = args[2];
        _secretKey = args[3];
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
                reply = Handle(context.Request, ref status);
            }
            catch (Exception ex)
            {
                status = 599;
                reply = Error(ex.Message);
            }
            var bytes = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(reply));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }

    private static object Handle(HttpListenerRequest request, ref int status)
    {
        byte[] body;
        using (var buffer = new MemoryStream())
        {
            request.InputStream.CopyTo(buffer);
            body = buffer.ToArray();
        }
        var path = request.RawUrl.Split('?')[0];
        if (request.HttpMethod == "POST" && path == "/") return Upload(request, body, ref status);

        // Management: "QBox <AccessKey>:<urlsafe base64 HMAC-SHA1 of path?query\n[form body]>".
        var auth = (request.Headers["Authorization"] ?? "").Split(new[] { ' ', ':' });
        var form = (request.ContentType ?? "").StartsWith("application/x-www-form-urlencoded");
        if (auth.Length != 3 || auth[0] != "QBox" || auth[1] != _accessKey)
            return Refuse(ref status, 401, auth.Length == 3 ? "app/accesskey is not found" : "bad token");
        if (auth[2] != Sign(request.RawUrl + "\n" + (form ? Encoding.UTF8.GetString(body) : "")))
            return Refuse(ref status, 401, "bad token");

        if (request.HttpMethod == "GET" && path == "/list")
        {
            var query = Query(request.RawUrl);
            var prefix = query.ContainsKey("prefix") ? query["prefix"] : "";
            var marker = query.ContainsKey("marker") ? query["marker"] : "";
            var limit = query.ContainsKey("limit") ? int.Parse(query["limit"]) : 1000;
            var folder = Path.Combine(_data, query["bucket"]);
            var keys = (Directory.Exists(folder) ? Directory.GetFiles(folder, "*", SearchOption.AllDirectories) : new string[0])
                .Select(f => f.Substring(folder.Length + 1).Replace(Path.DirectorySeparatorChar, '/'))
                .Where(k => k.StartsWith(prefix, StringComparison.Ordinal) && string.CompareOrdinal(k, marker) > 0)
                .OrderBy(k => k, StringComparer.Ordinal).ToList();
            // Each listed item carries only key and putTime here, whereas the Qiniu list API also
            // returns hash, fsize and mimeType for each item.
            var page = keys.Take(limit).Select(k => new Dictionary<string, object>
            {
                { "key", k },
                { "putTime", (File.GetLastWriteTimeUtc(Path.Combine(folder, k)) - Epoch).Ticks }
            }).ToList();
            return new Dictionary<string, object>
            {
                { "marker", keys.Count > limit ? (string)page.Last()["key"] : "" },
                { "items", page }
            };
        }
        if (request.HttpMethod == "POST" && path.StartsWith("/delete/"))
        {
            var entry = Encoding.UTF8.GetString(FromUrlSafe(path.Substring("/delete/".Length))).Split(new[] { ':' }, 2);
            var file = Path.Combine(_data, entry[0], entry[1]);
            if (!File.Exists(file)) return Refuse(ref status, 612, "no such file or directory");
            File.Delete(file);
            return new Dictionary<string, object>();
        }
        return Refuse(ref status, 404, "no such api");
    }

    /// <summary>Form upload: fields token, key and file; the token is AccessKey:sign:encodedPutPolicy.</summary>
    private static object Upload(HttpListenerRequest request, byte[] body, ref int status)
    {
        var fields = Multipart(request.ContentType, body);
        if (!fields.ContainsKey("token") || !fields.ContainsKey("key") || !fields.ContainsKey("file")) return Refuse(ref status, 400, "invalid multipart format");
        var token = Encoding.UTF8.GetString(fields["token"]).Split(':');
        if (token.Length != 3) return Refuse(ref status, 401, "bad token");
        if (token[0] != _accessKey) return Refuse(ref status, 401, "app/accesskey is not found");
        if (token[1] != Sign(token[2])) return Refuse(ref status, 401, "bad token");
        var policy = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(FromUrlSafe(token[2])));
        var expiredFor = (long)(DateTime.UtcNow - Epoch).TotalSeconds - Convert.ToInt64(policy["deadline"]);
        if (expiredFor > 0) return Refuse(ref status, 401, "token expired " + expiredFor + " seconds ago");
        var scope = Convert.ToString(policy["scope"]).Split(new[] { ':' }, 2);
        var key = Encoding.UTF8.GetString(fields["key"]);
        if (scope.Length == 2 && scope[1] != key) return Refuse(ref status, 403, "key doesn't match with scope");
        var file = Path.Combine(_data, scope[0], key);
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        File.WriteAllBytes(file, fields["file"]);
        // A successful upload answers with an empty JSON object here, whereas Qiniu by default
        // answers with the stored object's hash and key. Put-policy fields other than deadline and
        // scope, such as returnBody, are ignored here.
        return new Dictionary<string, object>();
    }

    private static Dictionary<string, byte[]> Multipart(string contentType, byte[] body)
    {
        var result = new Dictionary<string, byte[]>();
        var boundary = Encoding.ASCII.GetBytes("--" + Regex.Match(contentType ?? "", "boundary=\"?([^\";]+)").Groups[1].Value);
        var at = IndexOf(body, boundary, 0);
        while (at >= 0)
        {
            var next = IndexOf(body, boundary, at + boundary.Length);
            if (next < 0) break;
            var headEnd = IndexOf(body, Encoding.ASCII.GetBytes("\r\n\r\n"), at);
            var head = Encoding.UTF8.GetString(body, at, headEnd - at);
            var value = new byte[next - 2 - (headEnd + 4)];
            Buffer.BlockCopy(body, headEnd + 4, value, 0, value.Length);
            result[Regex.Match(head, "name=\"([^\"]*)\"").Groups[1].Value] = value;
            at = next;
        }
        return result;
    }

    private static int IndexOf(byte[] data, byte[] find, int from)
    {
        for (var i = from; i <= data.Length - find.Length; i++)
        {
            var j = 0;
            while (j < find.Length && data[i + j] == find[j]) j++;
            if (j == find.Length) return i;
        }
        return -1;
    }

    private static Dictionary<string, string> Query(string rawUrl)
    {
        var result = new Dictionary<string, string>();
        var at = rawUrl.IndexOf('?');
        if (at < 0) return result;
        foreach (var pair in rawUrl.Substring(at + 1).Split('&'))
        {
            var kv = pair.Split(new[] { '=' }, 2);
            result[Uri.UnescapeDataString(kv[0])] = kv.Length > 1 ? Uri.UnescapeDataString(kv[1].Replace('+', ' ')) : "";
        }
        return result;
    }

    private static string Sign(string data)
    {
        using (var hmac = new HMACSHA1(Encoding.UTF8.GetBytes(_secretKey)))
            return UrlSafe(hmac.ComputeHash(Encoding.UTF8.GetBytes(data)));
    }

    private static string UrlSafe(byte[] data)
    {
        return Convert.ToBase64String(data).Replace('+', '-').Replace('/', '_');
    }

    private static byte[] FromUrlSafe(string text)
    {
        var s = text.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }

    private static object Refuse(ref int status, int code, string message)
    {
        status = code;
        return Error(message);
    }

    private static Dictionary<string, object> Error(string message)
    {
        return new Dictionary<string, object> { { "error", message } };
    }
}
