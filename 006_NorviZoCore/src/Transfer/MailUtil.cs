/*
 * Builds and sends task-result notification mail over SMTP. ShouldSend combines the task's own
 * flag, SmtpReady, and the global SendAfterTask and SendWhen settings. SendResult runs Compose,
 * which fills the subject, body and footer templates through Fill, then hands the text to Send,
 * which opens an SmtpClient and delivers one message. Test goes straight to SendResult with a
 * success result, so configuration errors surface as exceptions to its caller.
 */
using System;
using System.Net;
using System.Net.Mail;
using NorviZo.Contracts.Dto;

namespace NorviZo.Core.Transfer
{
    /// <summary>
    /// 邮件通知：主题/正文模板 + 发送条件判断 + SMTP 发送。
    /// </summary>
    public static class MailUtil
    {
        /// <summary>
        /// Used when the configured subject is blank; Fill replaces its braced placeholders with
        /// the result and the task name.
        /// </summary>
        public const string DefaultSubject = "{结果} - {任务}";
        public const string DefaultBody = "任务：{任务}\r\n结果：{结果}\r\n时间：{时间}\r\n{详情}";

        // ---------------- 对外：测试 ----------------

        /// <summary>测试邮件：直接发送，异常外抛由调用方显示。</summary>
        public static void Test(SmtpSettingsDto settings)
        {
            SendResult(settings, "测试", true, "这是一封测试邮件。");
        }

        // ---------------- 对外：状态与条件判断 ----------------

        /// <summary>已配置 SMTP + From + To 时为 true。</summary>
        public static bool SmtpReady(SmtpSettingsDto settings)
        {
            return settings != null
                && !string.IsNullOrWhiteSpace(settings.Host)
                && !string.IsNullOrWhiteSpace(settings.From)
                && !string.IsNullOrWhiteSpace(settings.To);
        }

        /// <summary>
        /// Any value other than "success" or "all" (compared ignoring case), including null or a
        /// typo, becomes "fail", so an unrecognized setting sends mail only on failure.
        /// </summary>
        public static string NormalizeWhen(string value)
        {
            if (string.Equals(value, "success", StringComparison.OrdinalIgnoreCase)) return "success";
            if (string.Equals(value, "all", StringComparison.OrdinalIgnoreCase)) return "all";
            return "fail";
        }

        /// <summary>该任务是否应发邮件：任务本身"发送邮件"打钩 + SMTP 已配好 + （全局开且满足结果条件）。</summary>
        public static bool ShouldSend(SmtpSettingsDto settings, bool doEmail, bool success)
        {
            // All three gates must pass before SendWhen is consulted. Example: SendWhen "ALL"
            // normalizes to "all" and sends on any result, while SendWhen null normalizes to
            // "fail" and sends only when success is false.
            if (!doEmail || !SmtpReady(settings) || !settings.SendAfterTask) return false;
            string when = NormalizeWhen(settings.SendWhen);
            if (when == "all") return true;
            if (when == "success") return success;
            return !success;   // fail：失败才发
        }

        // ---------------- 对外：发送 ----------------

        public static void SendResult(SmtpSettingsDto settings, string taskName, bool ok, string detail)
        {
            string subject, body;
            Compose(settings, taskName, ok, detail, out subject, out body);
            Send(settings, subject, body);
        }

        public static void Compose(SmtpSettingsDto settings, string taskName, bool ok, string detail,
            out string subject, out string body)
        {
            string result = ok ? "成功" : "失败";
            // Uses local machine time, not UTC.
            string time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // Only the subject is trimmed; the body template keeps its own whitespace and line
            // breaks.
            string subjectTemplate = settings == null || string.IsNullOrWhiteSpace(settings.Subject) ? DefaultSubject : settings.Subject.Trim();
            string bodyTemplate = settings == null || string.IsNullOrWhiteSpace(settings.Body) ? DefaultBody : settings.Body;

            subject = Fill(subjectTemplate, taskName, result, time, detail);
            body = Fill(bodyTemplate, taskName, result, time, detail);

            // The footer gets the same placeholder filling, and a footer that fills to empty text
            // is not appended.
            string footer = settings == null || string.IsNullOrWhiteSpace(settings.Footer) ? "" : settings.Footer;
            footer = Fill(footer, taskName, result, time, detail);
            if (!string.IsNullOrEmpty(footer))
            {
                // Trailing whitespace is cut from the body first so exactly one blank line
                // separates it from the footer.
                body = body.TrimEnd() + "\r\n\r\n" + footer;
            }
        }

        private static string Fill(string template, string taskName, string result, string time, string detail)
        {
            // Null arguments become empty text, so a missing value still removes its placeholder
            // instead of leaving it in the mail.
            return (template ?? "")
                .Replace("{任务}", taskName ?? "")
                .Replace("{结果}", result ?? "")
                .Replace("{时间}", time ?? "")
                .Replace("{详情}", detail ?? "");
        }

        public static void Send(SmtpSettingsDto settings, string subject, string body)
        {
            // Checks only Host and To, since From may fall back to User below.
            if (settings == null || string.IsNullOrEmpty(settings.Host) || string.IsNullOrEmpty(settings.To))
                throw new InvalidOperationException("未配置邮件（SMTP / 收件人）。");

            // A port of 0 or below means the standard SMTP port 25, and the 30000 ms timeout
            // bounds a hung server.
            int port = settings.Port <= 0 ? 25 : settings.Port;
            using (SmtpClient client = new SmtpClient(settings.Host, port))
            {
                client.EnableSsl = settings.Ssl;
                client.Timeout = 30000;
                if (!string.IsNullOrEmpty(settings.User))
                    client.Credentials = new NetworkCredential(settings.User, settings.Password ?? "");

                // Example: with From empty and User set, the login name is used as the sender;
                // with both empty, this throws before any message is built.
                string from = string.IsNullOrEmpty(settings.From) ? settings.User : settings.From;
                if (string.IsNullOrEmpty(from))
                    throw new InvalidOperationException("请填写发件人。");

                using (MailMessage message = new MailMessage(from, settings.To, subject, body))
                {
                    client.Send(message);
                }
            }
        }
    }
}
