/*
 * Sends a plain-text email over SMTP using caller-supplied server settings. SendEmail is the entry
 * point and never throws: it delegates to SendEmailInner and turns any exception into a logged
 * error and a false result. SendEmailInner builds the message from semicolon-separated recipient
 * lists and expands %DATE% and %DATETIME% in the subject and body. It can attach a stream, then
 * sends everything in one blocking call.
 */
using System.IO;
using System.Net.Mail;

namespace NTFSPermissionsAuditor.Utils
{
    public class EmailHelper
    { 
        /// <summary>
        /// SendEmailInner reads these connection and sender details. An empty Username means no
        /// credentials are set on the client, and Password is only used together with a Username.
        /// </summary>
        public class EmailSettings
        {
            public string SMTPAddress { get; set; }
            public int Port { get; set; }
            public bool SSL { get; set; }
            public string Username { get; set; }
            public string Password { get; set; }
            public string FromEmail { get; set; }
        }

        /// <summary>
        /// Returns true after a successful send and false on any exception. Exceptions raised by a
        /// null recipient list, subject or message are logged here rather than passed on.
        /// </summary>
        public static bool SendEmail(EmailSettings settings, string emailTo, string emailCC, string subject, string message, Stream? attachment = null, string? attachmentName = null)
        {
            try
            {
                return SendEmailInner(settings, emailTo, emailCC, subject, message, attachment, attachmentName);
            }
            catch (Exception ex)
            {
                GlobalLogger.LogError(ex, "Unexpected error while sending email.");
                return false;
            }
        }

        public static bool SendEmailInner(EmailSettings settings, string emailTo, string emailCC, string subject, string message, Stream? attachment = null, string? attachmentName = null)
        {       
            using (MailMessage mail = new MailMessage())
            {
                mail.From = new MailAddress(settings.FromEmail);
                // Recipients are separated by ';' and blank pieces are skipped, so "first;
                // ;second;" yields two To entries, each trimmed.
                foreach (var to in emailTo.Split(';'))
                {
                    if (!string.IsNullOrWhiteSpace(to))
                        mail.To.Add(to.Trim());
                }
                // CC is optional: a null or empty value skips it. Blank pieces are skipped and the
                // rest are added as they stand, without trimming.
                if (!String.IsNullOrEmpty(emailCC))
                {
                    foreach (var cc in emailCC.Split(';'))
                    {
                        if (!string.IsNullOrWhiteSpace(cc))
                            mail.CC.Add(cc);
                    }
                }

                // %DATE% becomes today's date in the current culture's short date pattern and
                // %DATETIME% becomes the current time in its short date-and-time pattern. The same
                // substitution is repeated for the body.
                if (subject.Contains("%DATE%"))
                    subject = subject.Replace("%DATE%", DateTime.Today.ToString("d"));

                if (subject.Contains("%DATETIME%"))
                    subject = subject.Replace("%DATETIME%", DateTime.Now.ToString("g"));

                mail.Subject = subject;

                if (message.Contains("%DATE%"))
                    message = message.Replace("%DATE%", DateTime.Today.ToString("d"));

                if (message.Contains("%DATETIME%"))
                    message = message.Replace("%DATETIME%", DateTime.Now.ToString("g"));

                mail.Body = message;
                mail.IsBodyHtml = false;

                using (SmtpClient smtp = new SmtpClient(settings.SMTPAddress, settings.Port))
                {
                    // Credentials are only attached when a username is configured; otherwise the
                    // client sends without them.
                    if (!String.IsNullOrEmpty(settings.Username))
                        smtp.Credentials = new System.Net.NetworkCredential(settings.Username, settings.Password);

                    smtp.EnableSsl = settings.SSL;

                    if (attachment != null)
                    {
                        // Rewinds the stream so content the caller has just written is attached
                        // from its first byte rather than from the current position.
                        attachment.Seek(0, SeekOrigin.Begin);
                        mail.Attachments.Add(new Attachment(attachment, attachmentName));
                    }
                  
                    smtp.Send(mail);
                    return true;
                }
            }
        }
    }
}
