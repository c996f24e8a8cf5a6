/*
 * Signs the user in to a website account over JSON POST requests, and keeps only the returned
 * token and a key=value session file in the data directory. Login and SoftVerify pass each server
 * reply to Save, which writes the token file and then builds the session file through
 * WriteSession. Load reads the session back and reports it as logged in only while the token file
 * exists and an email is recorded. ListDevices and KickDevice reuse the stored token, and
 * ListDevices also refreshes the edition fields of an existing session through RememberEdition.
 * ReconcileDeviceSession combines the device-id store, the device list and SignOut to decide
 * whether the local session may stay, and Prompt builds a WPF dialog over Login and SendCode. JSON
 * is built by string concatenation with Escape and read back with regular expressions rather than
 * a parser.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using NorviZo.Core;
using NorviZo.Core.Data;
using NorviZo.Core.Device;

namespace NorviZo.Client
{
    /// <summary>网站账号登录，只保存令牌。</summary>
    public static class SiteLogin
    {
        /// <summary>
        /// Post takes its root from the contents of site.url through SiteUrlFile.Read, not from
        /// this property, so RegisterUrl is always built on this fixed root.
        /// </summary>
        public static string WebsiteRoot { get { return "https://backup.sitecloud.example"; } }
        public static string RegisterUrl { get { return WebsiteRoot + "/register"; } }
        /// <summary>
        /// SignOut deletes both files, and Load needs the token file to exist before it reports a
        /// login.
        /// </summary>
        public static string TokenFile { get { return Path.Combine(AppPaths.DataDirectory, "site.token"); } }
        public static string SessionFile { get { return Path.Combine(AppPaths.DataDirectory, "site.session"); } }

        /// <summary>
        /// Each line is split at its first '=', so values may themselves contain '='. Lines with no
        /// '=', or that start with '=' (i &lt;= 0), are skipped, and unknown keys are ignored. A
        /// missing file yields an empty session with LoggedIn false. For example "days=7" sets
        /// NextCheckDays to 7, while "days=x" leaves it at its default.
        /// </summary>
        public static SiteSession Load()
        {
            var s = new SiteSession();
            try
            {
                if (!File.Exists(SessionFile)) return s;
                var lines = File.ReadAllLines(SessionFile);
                foreach (var line in lines)
                {
                    int i = line.IndexOf('=');
                    if (i <= 0) continue;
                    string k = line.Substring(0, i);
                    string v = line.Substring(i + 1);
                    if (k == "email") s.Email = v;
                    else if (k == "name") s.Name = v;
                    else if (k == "nickname") s.Nickname = v;
                    else if (k == "company") s.CompanyName = v;
                    else if (k == "valid") s.Valid = v == "true";
                    else if (k == "status") s.AuthStatus = v;
                    else if (k == "productNo") s.ProductNo = v;
                    else if (k == "productName") s.ProductName = v;
                    else if (k == "maxDevices")
                    {
                        int m;
                        if (int.TryParse(v, out m)) s.MaxDevices = m;
                    }
                    else if (k == "days")
                    {
                        int d;
                        if (int.TryParse(v, out d)) s.NextCheckDays = d;
                    }
                    else if (k == "end")
                    {
                        DateTime end;
                        // RoundtripKind keeps a trailing Z or offset, so the conversion to UTC is
                        // exact. A value with no zone marker parses as Unspecified, and
                        // ToUniversalTime treats it as local time.
                        if (DateTime.TryParse(v, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out end))
                        {
                            s.AuthEndUtc = end.ToUniversalTime();
                        }
                    }
                }
                // Both conditions are required, so a session file left behind without a token
                // reads as logged out.
                s.LoggedIn = File.Exists(TokenFile) && !string.IsNullOrEmpty(s.Email);
            }
            catch (IOException) { }
            return s;
        }

        /// <summary>软件退出登录：只删除本机令牌与会话信息。</summary>
        public static void SignOut()
        {
            // The token is deleted first, so Load already reports logged out even if deleting the
            // session file then fails with an IOException.
            try
            {
                if (File.Exists(TokenFile)) File.Delete(TokenFile);
                if (File.Exists(SessionFile)) File.Delete(SessionFile);
            }
            catch (IOException) { }
        }

        /// <summary>
        /// Public access to the hashed device id that is sent with every login and verify request.
        /// </summary>
        public static string LocalDeviceId()
        {
            return DeviceId();
        }

        /// <summary>
        /// 本机与网站设备对账：无 device.id → 强制退出；已登录时向服务器确认本机仍在授权列表，
        /// 若已被踢出或查询失败则退出登录。
        /// </summary>
        public static bool ReconcileDeviceSession(SqliteDb db)
        {
            // Returns true when it has signed the user out and false when the session stays. When
            // GetOrCreate reports that it created the id, the session is dropped without
            // contacting the server.
            bool created;
            DeviceIdStore.GetOrCreate(db, out created);
            if (created)
            {
                SignOut();
                return true;
            }
            SiteSession session = Load();
            // With no login there is nothing to reconcile, so nothing is removed.
            if (!session.LoggedIn) return false;
            try
            {
                // ListDevices throws when the token is missing or the server returns an error. The
                // catch below treats every failure, network outages included, as a reason to sign
                // out. The ids are compared case-insensitively, just as IsThisDevice is set.
                SiteDeviceList list = ListDevices();
                string me = DeviceId();
                for (int i = 0; i < list.Items.Count; i++)
                {
                    if (string.Equals(list.Items[i].DeviceId, me, StringComparison.OrdinalIgnoreCase))
                    {
                        // The device is still authorised, so the session is refreshed. SoftVerify
                        // swallows its own failures, which means a device found in the list always
                        // keeps its session.
                        SoftVerify(session.Email);
                        return false;
                    }
                }
                // The device is absent from the account's list, so the local login is removed.
                SignOut();
                return true;
            }
            catch (Exception)
            {
                SignOut();
                return true;
            }
        }

        /// <summary>
        /// Posts the token, device id and display name to the verify endpoint and hands the reply
        /// to Save with the already stored email. It returns quietly when there is no email, no
        /// token file or a blank token. Every exception is swallowed, including Save's failure on a
        /// reply that carries no token; that check runs before any write, so the files stay
        /// unchanged.
        /// </summary>
        private static void SoftVerify(string email)
        {
            try
            {
                if (string.IsNullOrEmpty(email) || !File.Exists(TokenFile)) return;
                string token = File.ReadAllText(TokenFile).Trim();
                if (String.IsNullOrEmpty(token)) return;
                string body = Post("/api/client/verify", "{\"token\":\"" + Escape(token) + "\",\"deviceId\":\"" + Escape(DeviceId()) + "\",\"displayName\":\"" + Escape(DeviceDisplayName()) + "\"}");
                Save(email, body);
            }
            catch (Exception) { }
        }

        /// <summary>查询当前账号已授权设备。</summary>
        public static SiteDeviceList ListDevices()
        {
            // The token is read fresh from the file on each call, and an empty or missing token
            // throws before any request is made.
            string token = File.Exists(TokenFile) ? File.ReadAllText(TokenFile).Trim() : "";
            if (string.IsNullOrEmpty(token)) throw new InvalidOperationException("请先登录。");
            string body = Post("/api/client/devices", "{\"token\":\"" + Escape(token) + "\"}");
            // maxDevices is matched anywhere in the body as plain digits; if it is absent it stays
            // null and is stored as an empty value.
            string maxText = Match(body, "\"maxDevices\"\\s*:\\s*(\\d+)");
            int maxValue;
            int? maxDevices = null;
            if (int.TryParse(maxText, out maxValue)) maxDevices = maxValue;
            string productNo = Match(body, "\"productNo\"\\s*:\\s*\"([^\"]*)\"");
            string productName = Match(body, "\"productName\"\\s*:\\s*\"([^\"]*)\"");
            // The product fields are written even when they are empty, which replaces earlier
            // values in the session.
            RememberEdition(productNo, productName, maxDevices);
            string curId = DeviceId();
            var items = new System.Collections.Generic.List<SiteDeviceItem>();
            // Matches innermost objects, those with no nested braces, that contain a non-empty
            // deviceId; each match becomes one item. For example
            // {"deviceId":"ab","displayName":"PC"} yields id "ab" shown as "PC".
            var blockRe = new Regex("\\{[^{}]*\"deviceId\"\\s*:\\s*\"([^\"]+)\"[^{}]*\\}");
            foreach (Match block in blockRe.Matches(body ?? ""))
            {
                string id = block.Groups[1].Value;
                // The fields are searched only inside the matched block, so values from
                // neighbouring device objects cannot leak in. An empty display name falls back to
                // the id.
                String display = Match(block.Value, "\"displayName\"\\s*:\\s*\"([^\"]*)\"");
                items.Add(new SiteDeviceItem
                {
                    DeviceId = id,
                    DisplayName = String.IsNullOrEmpty(display) ? id : display,
                    FirstSeenLocal = FormatUtcLocal(Match(block.Value, "\"firstSeenAt\"\\s*:\\s*\"([^\"]*)\"")),
                    LastSeenLocal = FormatUtcLocal(Match(block.Value, "\"lastSeenAt\"\\s*:\\s*\"([^\"]*)\"")),
                    IsThisDevice = String.Equals(id, curId, StringComparison.OrdinalIgnoreCase)
                });
            }
            return new SiteDeviceList { MaxDevices = maxDevices, ProductNo = productNo, ProductName = productName, Items = items };
        }

        /// <summary>踢指定设备（须已登录）。</summary>
        public static void KickDevice(string deviceId)
        {
            // Any non-2xx reply makes Post throw with the server's message; a successful reply
            // body is discarded.
            string token = File.Exists(TokenFile) ? File.ReadAllText(TokenFile).Trim() : "";
            if (string.IsNullOrEmpty(token)) throw new InvalidOperationException("请先登录。");
            if (String.IsNullOrWhiteSpace(deviceId)) throw new InvalidOperationException("缺少设备标识");
            Post("/api/client/devices/kick", "{\"token\":\"" + Escape(token) + "\",\"deviceId\":\"" + Escape(deviceId) + "\"}");
        }

        /// <summary>
        /// Empty or unparsable text is returned unchanged (null becomes ""). A timestamp with no
        /// zone is taken as UTC before it is converted, so at UTC+8 a value of 10:00 is shown as
        /// 18:00 in yyyy-MM-dd HH:mm form.
        /// </summary>
        private static string FormatUtcLocal(string raw)
        {
            DateTime utc;
            if (string.IsNullOrEmpty(raw) || !DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out utc))
            {
                return raw ?? "";
            }
            if (utc.Kind == DateTimeKind.Unspecified) utc = DateTime.SpecifyKind(utc, DateTimeKind.Utc);
            return utc.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
        }
        /// <summary>
        /// Builds the modal dialog in code with password mode selected first. The callback runs
        /// only after Login succeeds and before the dialog closes. Any error appears in the red
        /// text block and leaves the dialog open for another try.
        /// </summary>
        public static void Prompt(Window owner, Action saved)
        {
            // BrushOf lets keys in the application's resources override these fallback colours.
            Window dialog = new Window
            {
                Title = "登录", Owner = owner, Width = 440, Height = 460,
                WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.NoResize,
                Background = BrushOf("PageBg", "#F7F9FC"), FontFamily = new FontFamily("Microsoft YaHei")
            };
            Border card = new Border
            {
                Background = BrushOf("CardBg", "#FFFFFF"), BorderBrush = BrushOf("CardLine", "#E5E7EB"),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
                Margin = new Thickness(20), Padding = new Thickness(20)
            };
            StackPanel panel = new StackPanel();
            panel.Children.Add(new TextBlock { Text = "网站账号登录", FontSize = 20, FontWeight = FontWeights.SemiBold });
            panel.Children.Add(new TextBlock { Text = "不保存密码，只保存登录令牌。", Foreground = BrushOf("Muted", "#6B7280"), Margin = new Thickness(0, 6, 0, 14) });
            RadioButton pwdMode = new RadioButton { Content = "密码登录", IsChecked = true, Margin = new Thickness(0, 0, 16, 8) };
            RadioButton codeMode = new RadioButton { Content = "验证码登录", Margin = new Thickness(0, 0, 0, 8) };
            StackPanel mode = new StackPanel { Orientation = Orientation.Horizontal };
            mode.Children.Add(pwdMode); mode.Children.Add(codeMode);
            panel.Children.Add(mode);
            panel.Children.Add(Label("邮箱"));
            TextBox email = new TextBox { Height = 36, Margin = new Thickness(0, 4, 0, 10) };
            panel.Children.Add(email);
            TextBlock pwdLabel = Label("密码");
            panel.Children.Add(pwdLabel);
            PasswordBox password = new PasswordBox { Height = 36, Margin = new Thickness(0, 4, 0, 10) };
            panel.Children.Add(password);
            TextBlock codeLabel = Label("验证码"); codeLabel.Visibility = Visibility.Collapsed; panel.Children.Add(codeLabel);
            TextBox code = new TextBox { Height = 36, Margin = new Thickness(0, 4, 0, 8), Visibility = Visibility.Collapsed };
            panel.Children.Add(code);
            Button send = new Button { Content = "获取邮箱验证码", Height = 34, Margin = new Thickness(0, 0, 0, 10), Visibility = Visibility.Collapsed };
            panel.Children.Add(send);
            TextBlock error = new TextBlock { Foreground = Brushes.Firebrick, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
            panel.Children.Add(error);
            Button login = new Button { Content = "登录", Height = 40, IsDefault = true, Background = BrushOf("Accent", "#0E7490"), Foreground = Brushes.White };
            panel.Children.Add(login);
            card.Child = panel;
            dialog.Content = card;
            // Shared by the button click and the Return key. Password mode passes a null code so
            // that Login picks the password endpoint; code mode passes a null password.
            Action SubmitLogin = delegate
            {
                try
                {
                    bool byCode = codeMode.IsChecked == true;
                    Login(email.Text, byCode ? null : password.Password, byCode ? code.Text : null);
                    if (saved != null) saved();
                    dialog.Close();
                }
                catch (Exception ex) { error.Text = ex.Message; }
            };
            // The two Checked handlers only swap which inputs are visible; the text typed into
            // hidden boxes is kept.
            pwdMode.Checked += delegate { pwdLabel.Visibility = Visibility.Visible; password.Visibility = Visibility.Visible; codeLabel.Visibility = Visibility.Collapsed; code.Visibility = Visibility.Collapsed; send.Visibility = Visibility.Collapsed; };
            codeMode.Checked += delegate { pwdLabel.Visibility = Visibility.Collapsed; password.Visibility = Visibility.Collapsed; codeLabel.Visibility = Visibility.Visible; code.Visibility = Visibility.Visible; send.Visibility = Visibility.Visible; };
            send.Click += delegate
            {
                try {
                    string devCode = SendCode(email.Text);
                    // A code is returned only when the server reply includes devCode, and then it
                    // is filled in; otherwise the message says the code was sent by email.
                    if (!string.IsNullOrEmpty(devCode)) code.Text = devCode;
                    error.Text = string.IsNullOrEmpty(devCode) ? "验证码已发送。" : "开发环境验证码已填入。";
                } catch (Exception ex) { error.Text = ex.Message; }
            };
            login.Click += delegate { SubmitLogin(); };
            // Return is caught in the tunnelling preview phase on the window, so it submits from
            // any field, the password box included. Marking it handled stops the key from reaching
            // the focused control.
            dialog.PreviewKeyDown += delegate(object sender, System.Windows.Input.KeyEventArgs args)
            {
                if (args.Key != System.Windows.Input.Key.Return) return;
                args.Handled = true;
                SubmitLogin();
            };
            dialog.ShowDialog();
        }

        /// <summary>
        /// An empty or null code selects the password endpoint, and anything else selects the code
        /// endpoint. Both requests carry the device id and display name. A non-2xx reply throws
        /// inside Post with the server's text; otherwise Save stores the token and session, and it
        /// throws when the reply has no token.
        /// </summary>
        public static void Login(string email, string password, string code)
        {
            string path; string body;
            string dev = Escape(DeviceDisplayName());
            string devId = Escape(DeviceId());
            if (string.IsNullOrEmpty(code))
            {
                path = "/api/client/login";
                body = "{\"email\":\"" + Escape(email) + "\",\"password\":\"" + Escape(password) + "\",\"deviceId\":\"" + devId + "\",\"displayName\":\"" + dev + "\"}";
            }
            else
            {
                path = "/api/client/login-code";
                body = "{\"email\":\"" + Escape(email) + "\",\"code\":\"" + Escape(code) + "\",\"deviceId\":\"" + devId + "\",\"displayName\":\"" + dev + "\"}";
            }
            string result = Post(path, body);
            Save(email, result);
        }

        /// <summary>
        /// The "login" scene is sent with the email. The method returns the server's devCode when
        /// the reply contains one and "" otherwise.
        /// </summary>
        public static string SendCode(string email)
        {
            string body = "{\"email\":\"" + Escape(email) + "\",\"scene\":\"login\"}";
            string text = Post("/api/account/send-code", body);
            Match match = Regex.Match(text, "\"devCode\"\\s*:\\s*\"([^\"]+)\"");
            return match.Success ? match.Groups[1].Value : "";
        }

        /// <summary>
        /// TLS settings are applied and site.url is re-read on every call. Both timeouts are 30000
        /// ms, and KeepAlive false closes the connection after each request. An error status
        /// arrives as a WebException that carries a response, whose body goes to ReadLoginBody for
        /// the server's message. Failures with no response are wrapped with the root so the user
        /// sees which site could not be reached.
        /// </summary>
        private static string Post(string path, string json)
        {
            TlsPolicy.Apply();
            string urlFile = Path.Combine(AppPaths.DataDirectory, "site.url");
            string configured = File.Exists(urlFile) ? File.ReadAllText(urlFile) : "";
            string root = SiteUrlFile.Read(configured, "https://backup.sitecloud.example");
            string url = root.TrimEnd('/') + path;
            byte[] data = Encoding.UTF8.GetBytes(json ?? "");
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "POST";
                request.ContentType = "application/json; charset=utf-8";
                request.Timeout = 30000;
                request.ReadWriteTimeout = 30000;
                request.KeepAlive = false;
                request.ContentLength = data.Length;
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(data, 0, data.Length);
                }
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    using (StreamReader reader = new StreamReader(response.GetResponseStream() ?? Stream.Null, Encoding.UTF8))
                    {
                        // ReadLoginBody throws an InvalidOperationException for non-2xx codes; the
                        // second catch rethrows it unchanged rather than wrapping it as a
                        // connection error.
                        return ReadLoginBody(response.StatusCode, reader.ReadToEnd());
                    }
                }
            }
            catch (WebException ex)
            {
                HttpWebResponse resp = ex.Response as HttpWebResponse;
                if (resp != null)
                {
                    using (StreamReader reader = new StreamReader(resp.GetResponseStream() ?? Stream.Null, Encoding.UTF8))
                    {
                        return ReadLoginBody(resp.StatusCode, reader.ReadToEnd());
                    }
                }
                throw new InvalidOperationException("无法连接网站 " + root + "：" + ExceptionText.RootMessage(ex));
            }
            catch (Exception ex)
            {
                if (ex is InvalidOperationException) throw;
                throw new InvalidOperationException("无法连接网站 " + root + "：" + ExceptionText.RootMessage(ex));
            }
        }

        /// <summary>
        /// A 2xx status returns the body. Otherwise the error and errorCode fields decide the
        /// message. For example a 403 reply with error "x" and errorCode DEVICE_LIMIT throws "x"
        /// followed by the advice to remove a device or upgrade. Other failures show the server's
        /// error text or a generic login-failed message.
        /// </summary>
        private static string ReadLoginBody(HttpStatusCode status, string body)
        {
            int code = (int)status;
            if (code >= 200 && code < 300) return body;
            Match msg = Regex.Match(body ?? "", "\"error\"\\s*:\\s*\"([^\"]*)\"");
            Match errCode = Regex.Match(body ?? "", "\"errorCode\"\\s*:\\s*\"([^\"]*)\"");
            if (errCode.Success && errCode.Groups[1].Value == "DEVICE_LIMIT")
            {
                string dmsg = msg.Success ? msg.Groups[1].Value : "设备数已达上限";
                throw new InvalidOperationException(dmsg + "。请在网站「我的设备」踢出设备，或升级更高版本后再登录。");
            }
            throw new InvalidOperationException(msg.Success ? msg.Groups[1].Value : "登录失败");
        }

        /// <summary>
        /// The token is required and is written before the session. Each other field comes from the
        /// first match anywhere in the reply, not scoped to any object, and becomes "" when absent.
        /// The quote before "name" in the pattern keeps it from matching keys such as displayName.
        /// </summary>
        private static void Save(string email, string body)
        {
            string token = Match(body, "\"token\"\\s*:\\s*\"([^\"]+)\"");
            if (string.IsNullOrEmpty(token))
            {
                throw new InvalidOperationException("登录失败");
            }
            AppPaths.EnsureDirectories();
            File.WriteAllText(TokenFile, token);
            string valid = Match(body, "\"valid\"\\s*:\\s*(true|false)");
            string end = Match(body, "\"authEndTime\"\\s*:\\s*\"([^\"]+)\"");
            string status = Match(body, "\"authStatus\"\\s*:\\s*\"([^\"]+)\"");
            string days = Match(body, "\"nextCheckDays\"\\s*:\\s*(\\d+)");
            string name = Match(body, "\"name\"\\s*:\\s*\"([^\"]*)\"");
            string nick = Match(body, "\"nickname\"\\s*:\\s*\"([^\"]*)\"");
            string company = Match(body, "\"companyName\"\\s*:\\s*\"([^\"]*)\"");
            string productNo = Match(body, "\"productNo\"\\s*:\\s*\"([^\"]*)\"");
            string productName = Match(body, "\"productName\"\\s*:\\s*\"([^\"]*)\"");
            string maxDevices = Match(body, "\"maxDevices\"\\s*:\\s*(\\d+)");
            WriteSession(email, name, nick, company, valid, end, status, days, productNo, productName, maxDevices);
        }

        /// <summary>
        /// Acts only on an existing session that Load reports as logged in. All stored fields are
        /// written back with only the product fields replaced. The end time is written in
        /// round-trip "o" form so that Load parses it back as UTC.
        /// </summary>
        private static void RememberEdition(string productNo, string productName, int? maxDevices)
        {
            try
            {
                if (!File.Exists(SessionFile)) return;
                SiteSession s = Load();
                if (!s.LoggedIn) return;
                WriteSession(s.Email, s.Name, s.Nickname, s.CompanyName,
                    s.Valid ? "true" : "false",
                    s.AuthEndUtc.HasValue ? s.AuthEndUtc.Value.ToString("o") : "",
                    s.AuthStatus, s.NextCheckDays.ToString(),
                    productNo, productName, maxDevices.HasValue ? maxDevices.Value.ToString() : "");
            }
            catch (IOException) { }
        }

        /// <summary>
        /// The whole file is rewritten as CRLF-separated key=value lines. These key names must
        /// match the ones Load looks for, or the values are silently lost.
        /// </summary>
        private static void WriteSession(string email, string name, string nickname, string company, string valid, string end, string status, string days, string productNo, string productName, string maxDevices)
        {
            AppPaths.EnsureDirectories();
            // OneLine removes line breaks from each value, so no value can split into extra key
            // lines.
            string session = "email=" + OneLine(email) + "\r\n"
                + "name=" + OneLine(name) + "\r\n"
                + "nickname=" + OneLine(nickname) + "\r\n"
                + "company=" + OneLine(company) + "\r\n"
                + "valid=" + OneLine(valid) + "\r\nend=" + OneLine(end)
                + "\r\nstatus=" + OneLine(status) + "\r\ndays=" + OneLine(days)
                + "\r\nproductNo=" + OneLine(productNo) + "\r\nproductName=" + OneLine(productName)
                + "\r\nmaxDevices=" + OneLine(maxDevices) + "\r\n";
            File.WriteAllText(SessionFile, session);
        }

        private static string OneLine(string value)
        {
            // Null becomes "", and surrounding whitespace is trimmed as well.
            return (value ?? "").Replace("\r", "").Replace("\n", "").Trim();
        }

        /// <summary>
        /// Returns the first capture group of the first match, or "" when nothing matches or the
        /// body is null. Every pattern passed in must therefore contain a group.
        /// </summary>
        private static string Match(string body, string pattern)
        {
            Match match = Regex.Match(body ?? "", pattern);
            return match.Success ? match.Groups[1].Value : "";
        }

        /// <summary>
        /// Hashes the raw bytes of the device-id file with SHA-256 into 64 lowercase hex
        /// characters. When the file is missing or unreadable it returns the fixed "pc", which
        /// every such machine shares.
        /// </summary>
        private static string DeviceId()
        {
            try
            {
                if (!File.Exists(AppPaths.DeviceIdFile)) return "pc";
                byte[] data = File.ReadAllBytes(AppPaths.DeviceIdFile);
                using (SHA256 sha = SHA256.Create())
                {
                    byte[] hash = sha.ComputeHash(data);
                    StringBuilder sb = new StringBuilder(hash.Length * 2);
                    foreach (byte b in hash) sb.Append(b.ToString("x2"));
                    return sb.ToString();
                }
            }
            catch (IOException) { return "pc"; }
        }

        /// <summary>设备显示名：电脑名 + MAC + 登录账户（用于网站设备管理，无单独填写项）。</summary>
        public static string DeviceDisplayName()
        {
            string pc = Environment.MachineName ?? "";
            string user = Environment.UserName ?? "";
            string mac = PrimaryMacAddress();
            // The parts are joined with " · ", and Trim removes leftover separators around empty
            // parts. For example, an empty machine name gives "mac · user" rather than " · mac ·
            // user".
            return (pc + " · " + mac + " · " + user).Trim(' ', '·');
        }

        /// <summary>
        /// Chooses the fastest interface that is up and is neither loopback nor tunnel. Its address
        /// is formatted as uppercase hex pairs joined by hyphens, so bytes 0x0A,0x1B give "0A-1B".
        /// Any failure, or no address at all, gives the "无MAC" placeholder.
        /// </summary>
        private static string PrimaryMacAddress()
        {
            try
            {
                var nic = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == OperationalStatus.Up
                                && n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                                && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                    .OrderByDescending(n => n.Speed)
                    .FirstOrDefault();
                if (nic == null) return "无MAC";
                var bytes = nic.GetPhysicalAddress().GetAddressBytes();
                if (bytes == null || bytes.Length == 0) return "无MAC";
                return string.Join("-", bytes.Select(b => b.ToString("X2")));
            }
            catch { return "无MAC"; }
        }

        private static string Escape(string value)
        {
            string text = value ?? "";
            StringBuilder sb = new StringBuilder(text.Length);
            foreach (char c in text)
            {
                if (c == '\\' || c == '"') sb.Append('\\').Append(c);
                else if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                else sb.Append(c);
            }
            return sb.ToString();
        }

        private static TextBlock Label(string text)
        {
            return new TextBlock { Text = text, FontSize = 13 };
        }

        /// <summary>
        /// The resource lookup needs a running Application and assumes the stored value is a Brush.
        /// Otherwise a new brush is parsed from the hex fallback on each call.
        /// </summary>
        private static Brush BrushOf(string key, string fallback)
        {
            if (Application.Current != null && Application.Current.Resources.Contains(key))
            {
                return (Brush)Application.Current.Resources[key];
            }
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString(fallback));
        }
    }
}
