/*
 * Tests the POP client against the local test servers. Each test first empties alice's mailbox and
 * delivers fresh messages through Smtp, then connects a Pop session with a chosen port, encryption
 * and authentication. It then checks the listed messages, the commands captured by a Log handler,
 * and the content fetched whole, as raw bytes or as headers with a few body lines. DeletesOnClose
 * keeps two sessions open at once to show when a deletion takes effect. The last test uses Pop's
 * worker and event plumbing without any connection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace Briderix.Mail.Tests
{
    public class PopTests : LicensedTest
    {
        /// <summary>
        /// Empties alice's mailbox, then sends her the messages with Smtp and waits until they are delivered.
        /// </summary>
        internal static void DeliverToAlice(params MailMessage[] messages)
        {
            // Emptying first lets later Single and index-based assertions count only the messages
            // sent here.
            Servers.Empty("alice");
            Smtp smtp = new Smtp { Session = Servers.Session(Servers.Smtp, "alice") };
            foreach (MailMessage message in messages)
            {
                smtp.Send(message);
                // Delivered polls the maildir up to 100 times, 100 ms apart, so the Pop session
                // opened next already lists the message; Single also fails if two copies arrived.
                Assert.Single(Servers.Delivered("alice", message.Subject));
            }
            smtp.Close();
        }

        private static Pop Authenticate(int port, Encrypt encrypt, Authentication authentication, List<Data> log)
        {
            Pop pop = new Pop { Session = Servers.Session(port, "alice") };
            pop.Session.Security.Encrypt = encrypt;
            pop.Session.Authentication = authentication;
            // The handler is attached before Connect, so the greeting and every authentication
            // command land in the log.
            pop.Connection.Log += (sender, e) => log.Add(e.Data);
            pop.Connect();
            pop.Authenticate(true, true);
            return pop;
        }

        [Theory]
        [InlineData(Authentication.ClearText, "USER alice\r\n")]
        [InlineData(Authentication.Apop, "APOP alice ")]
        [InlineData(Authentication.Login, "AUTH LOGIN\r\n")]
        [InlineData(Authentication.Plain, "AUTH PLAIN\r\n")]
        [InlineData(Authentication.CramMD5, "AUTH CRAM-MD5\r\n")]
        [InlineData(Authentication.Auto, "AUTH CRAM-MD5\r\n")]
        public void Authenticates(Authentication authentication, string command)
        {
            DeliverToAlice(new MailMessage { From = Servers.Alice, To = Servers.Alice, Subject = "Login " + authentication, Text = "x" });
            List<Data> log = new List<Data>();
            Pop pop = Authenticate(Servers.Pop, Encrypt.None, authentication, log);
            Assert.Single(pop.Messages);
            // Only a prefix is compared because APOP puts a digest after the user name; with Auto
            // this server is expected to end up with CRAM-MD5.
            Assert.Contains(log, d => d.Direction == DataDirection.Out && d.ToString().StartsWith(command));
            pop.Close();

            // The same Pop object is reconnected after Close, so a failed login is checked on a
            // reused session rather than a new one.
            pop.Session.Password = "wrong";
            pop.Connect();
            Assert.Throws<ProtocolException>(() => pop.Authenticate(false, false));
        }

        [Theory]
        [InlineData(Encrypt.Explicit, Servers.Pop)]
        [InlineData(Encrypt.Implicit, Servers.Pops)]
        public void AuthenticatesOverTls(Encrypt encrypt, int port)
        {
            List<Data> log = new List<Data>();
            Pop pop = Authenticate(port, encrypt, Authentication.Plain, log);
            Assert.Equal(ConnectionState.ConnectedAndSecure, pop.Connection.State);
            // STLS is logged only for explicit TLS; the implicit port is encrypted from the start,
            // so the bool comparison covers both rows.
            Assert.Equal(encrypt == Encrypt.Explicit, log.Any(d => d.ToString() == "STLS\r\n"));
            pop.Close();
        }

        [Fact]
        public void ReadsMessages()
        {
            // The line starting with a dot checks that dot-stuffing added on the wire is removed
            // again when the message is read.
            MailMessage sent = new MailMessage { From = Servers.Alice, To = Servers.Alice, Subject = "Read me", Text = "first\r\n.dotted line\r\nthird\r\nfourth" };
            sent.Attachments.Add(new Attachment(new byte[] { 1, 2, 3 }, "three.bin"));
            DeliverToAlice(sent);
            Pop pop = Authenticate(Servers.Pop, Encrypt.None, Authentication.Auto, new List<Data>());
            PopMessage message = pop.Messages.Single();
            Assert.True(message.Size > 0);
            // With a single message in the mailbox, the collection's total Size equals that
            // message's Size.
            Assert.Equal(message.Size, pop.Messages.Size);
            Assert.NotEmpty(message.Uid);

            List<PopProgressEventArgs> progress = new List<PopProgressEventArgs>();
            pop.Progress += (sender, e) => progress.Add(e);
            message.Get();
            Assert.Equal(PopMessageInfo.Message, message.Info);
            Assert.Equal("Read me", message.Message.Subject);
            Assert.Equal("first\r\n.dotted line\r\nthird\r\nfourth", message.Message.Text);
            Assert.Equal(new byte[] { 1, 2, 3 }, message.Message.Attachments.Single().ContentToArray());
            Assert.True(progress.Last().Final);

            // A MemoryStream over a fixed 16-byte array cannot grow, so writing the larger message
            // into it throws NotSupportedException, which Get lets through.
            Assert.Throws<NotSupportedException>(() => message.Get(new MemoryStream(new byte[16])));
            MemoryStream raw = new MemoryStream();
            message.Get(raw);
            // Only one dot remains and the length equals Size, so the raw copy is the message with
            // its stuffing undone.
            Assert.Contains("\r\n.dotted line\r\n", Encoding.ASCII.GetString(raw.ToArray()));
            Assert.Equal(message.Size, raw.Length);

            // Get with a line count fetches the headers plus that many body lines, so Info becomes
            // BodyLines while the subject is still parsed.
            message.Get(2);
            Assert.Equal(PopMessageInfo.BodyLines, message.Info);
            Assert.Equal("Read me", message.Message.Subject);
            raw = new MemoryStream();
            message.Get(raw, 2);
            string top = Encoding.ASCII.GetString(raw.ToArray());
            // The body starts after the first blank line; splitting on CRLF and subtracting one
            // counts line ends, e.g. "first\r\n.dotted line\r\n" splits into 3 pieces, giving 2.
            string body = top.Substring(top.IndexOf("\r\n\r\n") + 4);
            Assert.Equal(2, body.Split(new[] { "\r\n" }, StringSplitOptions.None).Length - 1);
            pop.Close();
        }

        [Fact]
        public void DeletesOnClose()
        {
            DeliverToAlice(new MailMessage { From = Servers.Alice, To = Servers.Alice, Subject = "Delete me", Text = "x" },
                new MailMessage { From = Servers.Alice, To = Servers.Alice, Subject = "Keep me", Text = "y" });
            Pop pop = Authenticate(Servers.Pop, Encrypt.None, Authentication.Auto, new List<Data>());
            Pop other = Authenticate(Servers.Pop, Encrypt.None, Authentication.Auto, new List<Data>());
            // Index 0 is "Delete me", the first message delivered.
            pop.Messages[0].Deleted = true;
            pop.Close();
            Assert.Equal(ConnectionState.Closed, pop.Connection.State);
            // Once pop has closed, the other session's index 0 fails, while index 1 keeps its
            // number and can still be read.
            Assert.Throws<ProtocolException>(() => other.Messages[0].Get());
            other.Messages[1].Get();
            Assert.Equal("Keep me", other.Messages[1].Message.Subject);
            other.Close();
            pop.Connect();
            pop.Authenticate(false, false);
            // A line count of 0 fetches only the headers, which is enough to read the subject of
            // the one remaining message.
            pop.Messages.Single().Get(0);
            Assert.Equal("Keep me", pop.Messages.Single().Message.Subject);
            pop.Close();
        }

        [Fact]
        public void RunsWorkersAndMarshalsEvents()
        {
            Pop pop = new Pop();
            ManualResetEvent done = new ManualResetEvent(false);
            object received = null;
            Exception error = null;
            UserStateEventArgs userState = null;
            pop.Error += (sender, e) => { error = e.GetException(); done.Set(); };
            pop.UserState += (sender, e) => userState = e;

            // The delegate runs as a worker with the given state; its exception reaches the Error
            // event, which signals done, and the test waits at most 5 seconds.
            pop.Start(state => { received = state; throw new InvalidOperationException("worker failed"); }, "state");
            Assert.True(done.WaitOne(5000));
            Assert.Equal("state", received);
            Assert.Equal("worker failed", error.Message);

            // The asserts run right after Marshal returns, so the test relies on the UserState
            // handler having run by then.
            pop.Marshal("message", 7);
            Assert.Equal("message", userState.Message);
            Assert.Equal(7, userState.UserState);
        }
    }
}
