/*
 * Sends mail through the local SMTP server and checks both delivery, by polling the users'
 * maildirs, and the exact commands written, captured by the Log handler that NewSmtp attaches.
 * Unique adds a GUID to each subject, so Delivered finds only this run's messages without emptying
 * any mailbox. Most tests reuse one Smtp across several sends. They check that it reconnects after
 * Close, or after a refused command has closed the connection, and that Send connects and
 * authenticates by itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Text;
using Xunit;

namespace Briderix.Mail.Tests
{
    public class SmtpTests : LicensedTest
    {
        private static Smtp NewSmtp(int port, List<Data> log)
        {
            Smtp smtp = new Smtp { Session = Servers.Session(port, "alice") };
            smtp.Connection.Log += (sender, e) => log.Add(e.Data);
            return smtp;
        }

        private static string Sent(List<Data> log)
        {
            // Outgoing data is joined in order, so an assertion can match commands that span
            // several log entries.
            return string.Concat(log.Where(d => d.Direction == DataDirection.Out).Select(d => d.ToString()));
        }

        private static string Unique(string subject)
        {
            // The "N" format gives 32 hex digits without dashes.
            return subject + " " + Guid.NewGuid().ToString("N");
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void SendsToTwoRecipients(bool pipeline)
        {
            List<Data> log = new List<Data>();
            Smtp smtp = NewSmtp(Servers.Smtp, log);
            // With pipelining, MAIL, both RCPT and DATA go out together, which the pipelined
            // branch below checks as a single log entry.
            smtp.AutoPipeline = pipeline;
            List<SmtpProgressEventArgs> progress = new List<SmtpProgressEventArgs>();
            smtp.Progress += (sender, e) => progress.Add(e);

            string subject = Unique("Two recipients");
            MailMessage message = new MailMessage { From = Servers.Alice, To = Servers.Alice + ", " + Servers.Bob, Subject = subject, Text = "Hello both\r\n.leading dot\r\n" };
            SmtpResult result = smtp.Send(message);
            Assert.Equal(new[] { Servers.Alice, Servers.Bob }, result.Recipients.Select(a => a.Address).ToArray());
            Assert.Equal(message.ToArray(true).Length + 1 - 2, result.SentLength); // a dot stuffed; the last CRLF goes with the end mark
            Assert.True(progress.Last().Final);
            // Progress starts from the unstuffed length and ends at the stuffed SentLength, e.g.
            // 500 bytes give a last Position of 499.
            Assert.Equal(message.ToArray(true).Length, progress.First().Length);
            Assert.Equal(result.SentLength, progress.Last().Position);
            foreach (string user in new[] { "alice", "bob" })
                Assert.Contains("\n\nHello both\n.leading dot\n", Servers.Delivered(user, subject).Single());

            string batch = log.Select(d => d.ToString()).First(d => d.StartsWith("MAIL FROM:"));
            if (pipeline)
            {
                // SIZE carries the same length as ToArray(true), the length the first progress
                // event reports.
                Assert.Equal("MAIL FROM:<alice@example.test> BODY=8BITMIME SIZE=" + message.ToArray(true).Length + "\r\nRCPT TO:<alice@example.test>\r\nRCPT TO:<bob@second.test>\r\nDATA\r\n", batch);
            }
            else
            {
                Assert.StartsWith("MAIL FROM:<alice@example.test> BODY=8BITMIME SIZE=", batch);
                Assert.Contains(log, d => d.ToString() == "DATA\r\n");
            }
            Assert.Contains(log, d => d.Direction == DataDirection.In && d.ToString().StartsWith("354 "));
            // The unknown recipient is refused at RCPT, yet Send still succeeds, and the result
            // lists only the accepted address.
            result = smtp.Send(new MailMessage { From = Servers.Alice, To = Servers.Alice + ", nobody@example.test", Subject = Unique("One refused"), Text = "x" });
            Assert.Equal(new[] { Servers.Alice }, result.Recipients.Select(a => a.Address).ToArray());

            // When the only recipient is refused, Send throws and leaves the connection Closed;
            // the next Send reconnects on its own.
            Assert.Throws<ProtocolException>(() => smtp.Send("nobody@example.test", Servers.Alice, Unique("Refused"), "body"));
            Assert.Equal(ConnectionState.Closed, smtp.Connection.State);
            subject = Unique("Short form");
            smtp.Send(Servers.Bob, Servers.Alice, subject, "Short body");
            Assert.Contains("\n\nShort body", Servers.Delivered("bob", subject).Single());

            subject = Unique("Raw stream");
            byte[] raw = Encoding.ASCII.GetBytes("From: alice@example.test\r\nSubject: " + subject + "\r\n\r\nRaw body\r\n");
            result = smtp.Send(new MemoryStream(raw), Servers.Alice, Servers.Alice + ", " + Servers.Bob);
            // No line starts with a dot, so nothing is stuffed, and the final CRLF goes with the
            // end mark: SentLength is two bytes short of the input.
            Assert.Equal(raw.Length - 2, result.SentLength);
            Assert.Contains("\n\nRaw body\n", Servers.Delivered("alice", subject).Single());
            Assert.Single(Servers.Delivered("bob", subject));
            smtp.Close();
            Assert.Equal(ConnectionState.Closed, smtp.Connection.State);
        }

        [Fact]
        public void SendsDeliveryStatusNotificationAndSize()
        {
            List<Data> log = new List<Data>();
            Smtp smtp = NewSmtp(Servers.Smtp, log);
            // These settings appear below as RET=FULL and ENVID on MAIL FROM, and as
            // NOTIFY=FAILURE,DELAY with ORCPT on RCPT TO.
            smtp.DeliveryStatusNotification.Options = DeliveryNotificationOptions.OnFailure | DeliveryNotificationOptions.Delay;
            smtp.DeliveryStatusNotification.EnvelopeID = "envelope-1";
            smtp.DeliveryStatusNotification.ReturnMessage = true;
            string subject = Unique("Notified");
            MailMessage message = new MailMessage { From = Servers.Alice, To = Servers.Bob, Subject = subject, Text = "DSN body" };
            message.Attachments.Add(new Attachment(new byte[] { 1, 2, 3 }, "data.bin"));
            smtp.Send(message);
            Assert.Single(Servers.Delivered("bob", subject));
            string sent = Sent(log);
            Assert.Contains("MAIL FROM:<alice@example.test> BODY=8BITMIME SIZE=" + message.ToArray(true).Length + " RET=FULL ENVID=envelope-1\r\n", sent);
            Assert.Contains("RCPT TO:<bob@second.test> NOTIFY=FAILURE,DELAY ORCPT=rfc822;bob@second.test\r\n", sent);

            // With DSN off and AutoSize false, after Close the next Send opens a new session, and
            // its envelope carries no SIZE, RET, ENVID, NOTIFY or ORCPT.
            smtp.DeliveryStatusNotification.Options = DeliveryNotificationOptions.None;
            smtp.AutoSize = false;
            smtp.Close();
            log.Clear();
            subject = Unique("Plain envelope");
            smtp.Send(Servers.Bob, Servers.Alice, subject, "body");
            Assert.Contains("MAIL FROM:<alice@example.test> BODY=8BITMIME\r\nRCPT TO:<bob@second.test>\r\n", Sent(log));
            smtp.Close();
        }

        [Theory]
        [InlineData(Encrypt.Explicit, Servers.Smtp)]
        [InlineData(Encrypt.Implicit, Servers.Smtps)]
        public void SendsOverTls(Encrypt encrypt, int port)
        {
            List<Data> log = new List<Data>();
            Smtp smtp = NewSmtp(port, log);
            smtp.Session.Security.Encrypt = encrypt;
            // The accept-all callback is set aside so that default validation rejects the
            // self-signed server certificate, then it is restored for the real send; ThrowsAny
            // does not pin the exception type.
            System.Net.Security.RemoteCertificateValidationCallback accept = smtp.Session.Security.ValidationCallback;
            smtp.Session.Security.ValidationCallback = null;
            Assert.ThrowsAny<Exception>(() => smtp.Send(Servers.Bob, Servers.Alice, Unique("Refused certificate"), "body"));
            smtp.Session.Security.ValidationCallback = accept;
            log.Clear();
            string subject = Unique("Secure " + encrypt);
            smtp.Send(Servers.Bob, Servers.Alice, subject, "Secure body");
            // After Send the connection stays open and secure, which the Close at the end then
            // ends.
            Assert.Equal(ConnectionState.ConnectedAndSecure, smtp.Connection.State);
            Assert.Single(Servers.Delivered("bob", subject));
            if (encrypt == Encrypt.Explicit)
                Assert.Contains("STARTTLS\r\n", Sent(log));
            smtp.Close();
        }

        [Theory]
        [InlineData(Authentication.Auto, "AUTH CRAM-MD5")]
        [InlineData(Authentication.CramMD5, "AUTH CRAM-MD5")]
        [InlineData(Authentication.Login, "AUTH LOGIN")]
        [InlineData(Authentication.Plain, "AUTH PLAIN ")]
        public void Authenticates(Authentication authentication, string command)
        {
            List<Data> log = new List<Data>();
            Smtp smtp = NewSmtp(Servers.Smtp, log);
            smtp.Session.Authentication = authentication;
            smtp.Connect();
            smtp.Authenticate();
            // Exactly one AUTH line must be sent; the PLAIN row expects a space, so its
            // credentials follow on the same line.
            Assert.StartsWith(command, log.Select(d => d.ToString()).Single(d => d.StartsWith("AUTH")));
            // The last logged item is the server's 235 reply, so authentication ended
            // successfully.
            Assert.StartsWith("235 ", log.Last().ToString());
            smtp.Close();

            smtp.Session.Password = "wrong";
            smtp.Connect();
            Assert.Throws<ProtocolException>(() => smtp.Authenticate());
            smtp.Close();
            // With the wrong password still set, Send connects and authenticates itself, so it
            // fails in the same way as Authenticate did above.
            Assert.Throws<ProtocolException>(() => smtp.Send(Servers.Bob, Servers.Alice, Unique("Refused login"), "body"));
            smtp.Session.Password = "alicepass";
            log.Clear();
            smtp.Send(Servers.Bob, Servers.Alice, Unique("After a refused login"), "body");
            // After the password is corrected, a plain Send logs 235, showing it logged in without
            // a separate Authenticate call.
            Assert.Contains(log, d => d.ToString().StartsWith("235 "));
        }

        [Fact]
        public void SendsDirectToEachMxHost()
        {
            // The test DNS server is added to the resolver's list unless an entry on its port is
            // already present.
            ImapCommands.DnsClient dns = new ImapCommands.DnsClient();
            if (!dns.Servers.Any(s => s.Port == Servers.Dns))
                dns.Servers.Add(new IPEndPoint(Servers.Host, Servers.Dns));
            List<Data> log = new List<Data>();
            Smtp smtp = NewSmtp(Servers.Smtp, log);
            smtp.SendDirectToMx = true;
            string subject = Unique("Direct");
            SmtpResult result = smtp.Send(new MailMessage { From = Servers.Alice, To = Servers.Alice + ", " + Servers.Bob, Subject = subject, Text = "Direct body" });
            Assert.Equal(2, result.Recipients.Count);
            // The session's endpoint ends up as the host name that the MX lookup returned.
            Assert.Equal("localhost", smtp.Session.RemoteEndPoint.HostNameOrAddress);
            // Two greetings mean one connection was made for each recipient domain.
            Assert.Equal(2, log.Count(d => d.ToString().StartsWith("220 ")));
            foreach (string user in new[] { "alice", "bob" })
                Assert.Contains("\n\nDirect body", Servers.Delivered(user, subject).Single());
            smtp.Close();
        }

        [Fact]
        public void SendsThroughASocksProxy()
        {
            Smtp smtp = NewSmtp(Servers.Smtp, new List<Data>());
            // The SOCKS5 proxy's endpoint is set on the session, and the target endpoint remains
            // the SMTP server's.
            smtp.Session.Proxy = new Proxy { Type = ProxyType.Socks5, RemoteEndPoint = new IPEndPoint(Servers.Host, Servers.Socks) };
            string subject = Unique("Proxied");
            smtp.Send(Servers.Bob, Servers.Alice, subject, "Proxied body");
            // The connection's remote end is the proxy, so its port is the SOCKS port rather than
            // the SMTP port.
            Assert.Equal(Servers.Socks, smtp.Connection.RemoteEndPoint.Port);
            Assert.Single(Servers.Delivered("bob", subject));
            smtp.Close();
        }
    }
}
