/*
 * Tests EmailHelper.SendEmail against a small SMTP server that the test runs itself on the
 * loopback address. The server task is started first and awaited only after the send, so it
 * accepts the client's session while SendEmail is running. It answers each command with a fixed
 * reply and returns everything the client sent, and the assertions search that text for envelope
 * commands, headers and the encoded attachment. The second test binds a port and closes it again,
 * so the send finds nothing listening and must return false.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using NTFSPermissionsAuditor.Utils;
using Xunit;

namespace NTFSPermissionsAuditor.Tests
{
    public class EmailHelperTests
    {
        // Minimal SMTP server on 127.0.0.1: answers one session and returns the envelope and the message.
        private static async Task<string> ServeOneMailAsync(TcpListener listener)
        {
            // Holds every line the client sends, both the commands and the message body, so one
            // string carries the envelope and the headers.
            var log = new StringBuilder();
            using var client = await listener.AcceptTcpClientAsync();
            using var stream = client.GetStream();
            using var reader = new StreamReader(stream, Encoding.ASCII);
            using var writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true };
            // The 220 greeting goes first because the client waits for it before it sends its
            // first command.
            await writer.WriteLineAsync("220 localhost");
            string? line;
            while ((line = await reader.ReadLineAsync()) != null)
            {
                log.AppendLine(line);
                // After DATA the client sends the message up to a line holding only a dot; that
                // line ends the loop and is not logged.
                if (line.StartsWith("DATA"))
                {
                    await writer.WriteLineAsync("354 go ahead");
                    while ((line = await reader.ReadLineAsync()) != null && line != ".")
                        log.AppendLine(line);
                    await writer.WriteLineAsync("250 queued");
                }
                else if (line.StartsWith("QUIT"))
                {
                    // Answering QUIT and breaking ends the session; the using declarations then
                    // close the connection.
                    await writer.WriteLineAsync("221 bye");
                    break;
                }
                else
                {
                    // Every other command gets 250, with no checking.
                    await writer.WriteLineAsync("250 ok");
                }
            }
            return log.ToString();
        }

        [Fact]
        public async Task SendEmail_DeliversRecipientsSubjectDateAndAttachment()
        {
            // Port 0 lets the system pick a free port, which is read back from the bound endpoint.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            var server = ServeOneMailAsync(listener);

            var settings = new EmailHelper.EmailSettings { SMTPAddress = "127.0.0.1", Port = port, FromEmail = "auditor@example.test" };
            var attachmentBytes = Encoding.ASCII.GetBytes("Folder;Account\r\nD:\\Data;Everyone\r\n");
            var attachment = new MemoryStream();
            attachment.Write(attachmentBytes); // left at its end: SendEmail rewinds it

            // The To list is split on the semicolon, so the first address, the second and the Cc
            // address should each get their own RCPT command.
            bool sent = await Task.Run(() => EmailHelper.SendEmail(settings, "a@example.test; b@example.test", "c@example.test", "Audit report", "Report of %DATE%", attachment, "report.csv"));
            string mail = await server;
            listener.Stop();

            Assert.True(sent);
            Assert.Contains("RCPT TO:<a@example.test>", mail);
            Assert.Contains("RCPT TO:<b@example.test>", mail);
            Assert.Contains("RCPT TO:<c@example.test>", mail);
            Assert.Contains("Cc: c@example.test", mail);
            Assert.Contains("Subject: Audit report", mail);
            // The %DATE% placeholder in the body is expected to become today's date in the current
            // culture's short format.
            Assert.Contains("Report of " + DateTime.Today.ToString("d"), mail);
            Assert.DoesNotContain("%DATE%", mail);
            Assert.Contains("report.csv", mail);
            // The mail wraps its base64 lines, so line breaks are removed before the encoded bytes
            // are searched for.
            Assert.Contains(Convert.ToBase64String(attachmentBytes), mail.Replace("\r\n", string.Empty));
        }

        [Fact]
        public void SendEmail_ReturnsFalseWhenNoServerListens()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // Stopping the listener leaves a port that is known and has nothing listening, so the
            // connection is refused.
            listener.Stop();

            var settings = new EmailHelper.EmailSettings { SMTPAddress = "127.0.0.1", Port = port, FromEmail = "auditor@example.test" };

            // With a null Cc, attachment and attachment name, the refused connection must give
            // false rather than an exception.
            Assert.False(EmailHelper.SendEmail(settings, "a@example.test", null, "Audit report", "Report", null, null));
        }
    }
}
