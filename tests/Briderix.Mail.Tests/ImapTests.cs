/*
 * Exercises the IMAP client against the local test server. It covers logging in with each
 * authentication and encryption mode, managing mailboxes and messages, idling while another
 * session adds mail, raw command invocation, a non-ASCII password, parser edge cases, and progress
 * reporting with logout. Each test that touches a mailbox first empties the account through
 * Servers.Empty. Most tests open their session through Login, which can attach a log of every Data
 * block the connection sends or receives.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Briderix.Mail.Tests
{
    public class ImapTests : LicensedTest
    {
        /// <summary>
        /// Encryption and authentication are set before Connect and Authenticate run. The log
        /// handler is attached before connecting, so the whole login exchange is recorded.
        /// </summary>
        private static Imap Login(int port, Encrypt encrypt, Authentication authentication, List<Data> log)
        {
            Imap imap = new Imap { Session = Servers.Session(port, "alice") };
            imap.Session.Security.Encrypt = encrypt;
            imap.Session.Authentication = authentication;
            if (log != null)
                imap.Connection.Log += (sender, e) => log.Add(e.Data);
            imap.Connect();
            imap.Authenticate();
            return imap;
        }

        private static Imap Login()
        {
            // Opens a plain connection on the IMAP port and lets the client pick the mechanism.
            return Login(Servers.Imap, Encrypt.None, Authentication.Auto, null);
        }

        private static Mailbox Inbox(Imap imap)
        {
            return imap.Mailboxes["INBOX"];
        }

        /// <summary>
        /// Each row pairs a mode with the command text expected in the outgoing log. ClearText
        /// sends LOGIN, and the named mechanisms send AUTHENTICATE with their name. Auto picks
        /// CRAM-MD5 both with explicit encryption and on the implicit-TLS port.
        /// </summary>
        [Theory]
        [InlineData(Authentication.ClearText, Encrypt.None, Servers.Imap, "LOGIN \"alice\" ")]
        [InlineData(Authentication.Login, Encrypt.None, Servers.Imap, "AUTHENTICATE LOGIN")]
        [InlineData(Authentication.Plain, Encrypt.None, Servers.Imap, "AUTHENTICATE PLAIN")]
        [InlineData(Authentication.CramMD5, Encrypt.None, Servers.Imap, "AUTHENTICATE CRAM-MD5")]
        [InlineData(Authentication.Auto, Encrypt.Explicit, Servers.Imap, "AUTHENTICATE CRAM-MD5")]
        [InlineData(Authentication.Auto, Encrypt.Implicit, Servers.Imaps, "AUTHENTICATE CRAM-MD5")]
        public void Authenticates(Authentication authentication, Encrypt encrypt, int port, string command)
        {
            Servers.Empty("alice");
            List<Data> log = new List<Data>();
            Imap imap = Login(port, encrypt, authentication, log);
            // The leading space skips the command tag, so only the command itself has to match.
            Assert.Contains(log, d => d.Direction == DataDirection.Out && d.ToString().Contains(" " + command));
            // Any encryption mode must leave the connection in the secure state.
            Assert.Equal(encrypt == Encrypt.None ? ConnectionState.Connected : ConnectionState.ConnectedAndSecure, imap.Connection.State);
            Assert.Equal(new[] { "INBOX" }, imap.Mailboxes.Select(m => m.Name).ToArray());
            imap.Close();

            // Reconnecting the same object with a bad password checks that a rejected login
            // surfaces as a ProtocolException.
            imap.Session.Password = "wrong";
            imap.Connect();
            Assert.Throws<ProtocolException>(() => imap.Authenticate());
        }

        [Fact]
        public void ManagesMailboxes()
        {
            Servers.Empty("alice");
            Imap imap = Login();
            // A mailbox added under another is named with '/' as the separator, as the FullName
            // check shows.
            Mailbox projects = imap.Mailboxes.Add("Projects");
            Mailbox alpha = projects.Mailboxes.Add("Alpha");
            Assert.Equal("Projects/Alpha", alpha.FullName);
            Assert.True(projects.IsSameTopLevel("Projects/Alpha"));
            // List with no arguments returns the top-level names only, while the reference
            // "Projects" with the % wildcard returns its direct children.
            Assert.Equal(new[] { "INBOX", "Projects" }, imap.List().Select(m => m.FullName).OrderBy(n => n).ToArray());
            Assert.Equal(new[] { "Projects/Alpha" }, imap.List("Projects", "%", false).Select(m => m.FullName).ToArray());

            // Setting Name keeps the parent path, while setting FullName moves the mailbox, and
            // Name then follows its last segment.
            alpha.Name = "Beta";
            Assert.Equal("Projects/Beta", alpha.FullName);
            Assert.Equal(new[] { "Projects/Beta" }, imap.List("Projects", "%", false).Select(m => m.FullName).ToArray());
            Mailbox archive = imap.Mailboxes.Add("Archive");
            archive.FullName = "Old";
            Assert.Equal("Old", archive.Name);

            alpha.Subscribe();
            // The third argument lists subscribed mailboxes only, so the result is empty again
            // after Unsubscribe.
            Assert.Equal(new[] { "Projects/Beta" }, imap.List("", "*", true).Select(m => m.FullName).ToArray());
            alpha.Unsubscribe();
            Assert.Empty(imap.List("", "*", true));

            // Selecting keeps the very same object, and null deselects.
            imap.SelectedMailbox = archive;
            Assert.True(ReferenceEquals(archive, imap.SelectedMailbox));
            imap.SelectedMailbox = null;
            Assert.Null(imap.SelectedMailbox);
            // The mailbox is deleted on the server with a raw command, so selecting it fails
            // there, and the failed select must leave nothing selected.
            imap.Invoke("DELETE Old");
            Assert.Throws<ProtocolException>(() => imap.SelectedMailbox = archive);
            Assert.Null(imap.SelectedMailbox);
            // The mailbox is recreated on the server before Remove, which must then drop it both
            // from the client's collection and from the server's list.
            imap.Invoke("CREATE Old");

            imap.Mailboxes.Remove(archive);
            Assert.DoesNotContain(imap.Mailboxes, m => m.FullName == "Old");
            Assert.Equal(new[] { "INBOX", "Projects" }, imap.List().Select(m => m.FullName).OrderBy(n => n).ToArray());
            imap.Close();
        }
    
        [Fact]
        public void ManagesMessages()
        {
            Servers.Empty("alice");
            Imap imap = Login();
            Mailbox inbox = Inbox(imap);
            MailMessage first = new MailMessage { From = "ann@example.test", To = Servers.Alice, Subject = "First note", Text = "First body" };
            first.Attachments.Add(new Attachment(new byte[] { 1, 2, 3, 4 }, "Four.bin"));
            // The composed message is appended and must give a non-null result. The second append
            // takes raw bytes together with a flag and an internal date.
            Assert.NotNull(inbox.Add(first));
            byte[] raw = Encoding.ASCII.GetBytes("From: Bob <bob@second.test>\r\nTo: alice@example.test\r\nSubject: Second note\r\n\r\nSecond body\r\n");
            inbox.Add(new MemoryStream(raw), ImapFlags.Flagged, new DateTime(2026, 1, 2, 3, 4, 5));

            ImapMessage[] messages = inbox.Get();
            Assert.Equal(2, messages.Length);
            Assert.Equal("First note", messages[0].Message.Subject);
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, messages[0].Message.Attachments.Single().ContentToArray());
            Assert.Equal("Second body\r\n", messages[1].Message.Text);
            Assert.True(messages[1].Flagged);
            Assert.False(messages[0].Flagged);
            Assert.Equal(new DateTime(2026, 1, 2), messages[1].Date.Date);
            // Size equals the length of the raw bytes appended, so the server stored them
            // unchanged.
            Assert.Equal(raw.Length, messages[1].Size);

            // The criteria are combined, so only the message whose subject and sender both match
            // is found. The result is the same ImapMessage object already held in messages, not a
            // new one.
            ImapMessage found = inbox.Search(new[] { new ImapSearchParameter(ImapCriterion.Subject, "note"), new ImapSearchParameter(ImapCriterion.From, "bob") }).Single();
            Assert.True(ReferenceEquals(messages[1], found));
            // A value holding quotes and a backslash must be quoted and escaped in the command. No
            // message matches it, but the search must not throw.
            Assert.Empty(inbox.Search(new[] { new ImapSearchParameter(ImapCriterion.Subject, "\"quoted\" \\ note") }));
            // Fetching flags for the range 1 to 2 returns the same objects already held.
            Assert.Equal(messages, inbox.Get(1, 2, ImapMessageInfo.Flags));
            CultureInfo culture = CultureInfo.CurrentCulture;
            try
            {
                // Turkish casing and the Thai calendar differ from the invariant culture, so these
                // calls check that search dates and fetched dates are written and parsed
                // independently of culture.
                CultureInfo.CurrentCulture = new CultureInfo("tr-TR");
                Assert.Equal(2, inbox.Search(new[] { new ImapSearchParameter(ImapCriterion.Since, "1-Jan-2000") }).Length);
                inbox.Get(messages, ImapMessageInfo.Uid);
                CultureInfo.CurrentCulture = new CultureInfo("th-TH");
                inbox.Get(messages, ImapMessageInfo.Date);
                Assert.Equal(new DateTime(2026, 1, 2), messages[1].Date.Date);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }

            // A second session must see the same INBOX. Its UidValidity and UidNext must match a
            // raw STATUS reply, and the regex expects UIDNEXT first in that reply.
            Imap other = Login();
            Mailbox otherInbox = Inbox(other);
            other.SelectedMailbox = otherInbox;
            Match status = Regex.Match(other.Invoke("STATUS INBOX (UIDVALIDITY UIDNEXT)").Single().ToString(), @"UIDNEXT (\d+) UIDVALIDITY (\d+)");
            Assert.Equal(status.Groups[2].Value, otherInbox.UidValidity.ToString());
            Assert.Equal(status.Groups[1].Value, otherInbox.UidNext.ToString());
            // This fetch returns the envelope, flags, size and UID without the body. The later
            // Header and Structure fetches fill in the same objects, which is how fetched[0] gains
            // its subject and attachment name.
            ImapMessage[] fetched = otherInbox.Get(otherInbox.ToArray(), ImapMessageInfo.Envelope | ImapMessageInfo.Flags | ImapMessageInfo.Size | ImapMessageInfo.Uid);
            Assert.Equal("Second note", fetched[1].Message.Subject);
            Assert.Equal("\"Bob\" <bob@second.test>", fetched[1].Message.From);
            Assert.Equal(raw.Length, fetched[1].Size);
            Assert.True(fetched[1].Flagged);
            otherInbox.Get(otherInbox.ToArray(), ImapMessageInfo.Header);
            Assert.Equal("First note", fetched[0].Message.Subject);
            otherInbox.Get(otherInbox.ToArray(), ImapMessageInfo.Structure);
            Assert.Equal("Four.bin", fetched[0].Message.Attachments.Single().FileName);

            // A third message is added through the first session, and the fetch that follows on
            // the second session must raise its Count to 3.
            inbox.Add(new MemoryStream(raw), ImapFlags.None, DateTime.Now);
            MemoryStream stream = new MemoryStream();
            fetched[1].Get(stream, ImapMessageInfo.Message);
            Assert.Equal(3, otherInbox.Count);
            Assert.Equal(raw, stream.ToArray());
            stream = new MemoryStream();
            // Fetching only flags and size writes nothing to the stream, and Size keeps its value.
            fetched[1].Get(stream, ImapMessageInfo.Flags | ImapMessageInfo.Size);
            Assert.Equal(0, stream.Length);
            Assert.Equal(raw.Length, fetched[1].Size);
            // With true, the returned stream holds the part's headers, a blank line and the
            // encoded body the test expects, while ContentToArray still gives the decoded bytes.
            Stream part = fetched[0].GetPart(fetched[0].Message.Attachments.Single(), true);
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, fetched[0].Message.Attachments.Single().ContentToArray());
            Assert.Contains("\r\n\r\nAQIDBA==\r\n", new StreamReader(part).ReadToEnd());

            // Update(true, …) adds flags and Update(false, …) removes them. The second session
            // sees the change only after it fetches flags again.
            messages[0].Update(true, ImapFlags.Seen | ImapFlags.Flagged);
            messages[1].Update(false, ImapFlags.Flagged);
            otherInbox.Get(otherInbox.ToArray(), ImapMessageInfo.Flags);
            Assert.True(fetched[0].Seen && fetched[0].Flagged);
            Assert.False(fetched[1].Flagged);

            Mailbox archive = imap.Mailboxes.Add("Archive");
            // Copy leaves the originals in INBOX. Marking the first message Deleted and purging
            // removes exactly that message, which leaves the two copies of the second raw message.
            inbox.Copy(messages, archive);
            Assert.Equal(2, archive.Get().Length);
            inbox.Update(new[] { messages[0] }, true, ImapFlags.Deleted);
            Assert.Single(inbox.Purge());
            Assert.Equal(new[] { "Second note", "Second note" }, inbox.Get().Select(m => m.Message.Subject).ToArray());
            archive.Clear();
            Assert.Empty(archive);
            imap.Close();
            other.Close();
        }
    
        [Fact]
        public void IdlesUntilAnotherThreadSendsNoopAndInvokesCommands()
        {
            Servers.Empty("alice");
            Imap imap = Login();
            Mailbox inbox = Inbox(imap);
            // Idle is refused first while no mailbox is selected, then while the capability list
            // lacks IDLE.
            Assert.Throws<InvalidOperationException>(() => imap.Idle());
            imap.SelectedMailbox = inbox;
            string[] capabilities = imap.Capabilities;
            imap.Capabilities = capabilities.Where(c => c != "IDLE").ToArray();
            Assert.Throws<NotSupportedException>(() => imap.Idle());
            Assert.Equal(10000, imap.Connection.SocketOption.ReceiveTimeout);
            imap.Capabilities = capabilities;
            ManualResetEvent idling = new ManualResetEvent(false);
            // The server's "+ " continuation shows that IDLE is active, so the other session adds
            // mail only after that point.
            imap.Connection.Log += (sender, e) => { if (e.Data.ToString().StartsWith("+ ")) idling.Set(); };
            ManualResetEvent updated = new ManualResetEvent(false);
            ImapMessage[] arrived = null;
            // Only the EXISTS update is kept, and its Messages are the new arrivals.
            imap.Update += (sender, e) => { if (e.Response.Operation == "EXISTS") { arrived = e.Messages; updated.Set(); } };

            // Idle blocks, so it runs on a pool thread. Noop from this thread then ends it, and
            // both calls must finish with OK.
            Task<ImapResponse> idle = Task.Run(() => imap.Idle());
            Assert.True(idling.WaitOne(10000));
            Imap other = Login();
            Inbox(other).Add(new MailMessage { From = Servers.Alice, To = Servers.Alice, Subject = "While idle", Text = "x" });
            other.Close();
            Assert.True(updated.WaitOne(10000));
            Assert.Equal(ImapStatus.Ok, imap.Noop().Status);
            Assert.Equal(ImapStatus.Ok, idle.Result.Status);
            // Get fills in the arrived message so its subject can be read.
            arrived.Single().Get();
            Assert.Equal("While idle", arrived.Single().Message.Subject);

            ImapResponse[] capability = imap.Invoke("CAPABILITY");
            Assert.Equal("CAPABILITY", capability.Single().Operation);
            byte[] literal = Encoding.ASCII.GetBytes("Subject: Invoked\r\n\r\nliteral\r\n");
            // With a byte array, Invoke sends it as a literal after the command, and the untagged
            // EXISTS reply carries the new count of 2.
            ImapResponse[] append = imap.Invoke("APPEND INBOX", literal);
            Assert.Contains(append, r => r.Operation == "EXISTS" && r.Value == "2");
            Assert.Equal("Invoked", inbox.Get()[1].Message.Subject);
            imap.Close();
        }

        [Fact]
        public void LogsInWithANonAsciiPassword()
        {
            Imap imap = new Imap { Session = Servers.Session(Servers.Imap, "carol") };
            // The encoding is set before the ClearText login so the non-ASCII character of the
            // password goes out as UTF-8 bytes.
            imap.Connection.Encoding = Encoding.UTF8;
            imap.Session.Password = "c\u00e4rolpass";
            imap.Session.Authentication = Authentication.ClearText;
            imap.Connect();
            imap.Authenticate();
            Assert.Contains(imap.Mailboxes, m => m.Name == "INBOX");
            imap.Close();
        }

        [Fact]
        public void ParsesQuotedTokensAndMailboxNames()
        {
            string token = null;
            // GetToken runs on a pool thread with a five-second limit, so if an unterminated quote
            // made it loop, the test fails instead of hanging the run.
            Assert.True(Task.Run(() => ImapCommands.ImapParser.GetToken("\"no closing quote", ref token)).Wait(5000));
            // Mailbox names use IMAP's modified UTF-7, where '&' opens an encoded run and ','
            // replaces base64's '/'. The last check confirms that decoding leaves the raw bytes
            // untouched.
            byte[] name = Encoding.ASCII.GetBytes("&A,A-");
            Assert.Equal("\u03f0", new ImapUTF7().GetString(name));
            Assert.Equal("&A,A-", Encoding.ASCII.GetString(name));
        }

        [Fact]
        public void ReportsProgressAndLogsOut()
        {
            Servers.Empty("alice");
            // A fixed seed gives the same 200000-byte attachment on every run, large enough to
            // arrive in many progress steps.
            byte[] content = new byte[200000];
            new Random(1).NextBytes(content);
            MailMessage large = new MailMessage { From = Servers.Alice, To = Servers.Alice, Subject = "Large", Text = "big" };
            large.Attachments.Add(new Attachment(content, "large.bin"));
            List<Data> log = new List<Data>();
            Imap imap = Login(Servers.Imap, Encrypt.None, Authentication.Auto, log);
            Inbox(imap).Add(large);
            List<ImapProgressEventArgs> progress = new List<ImapProgressEventArgs>();
            imap.Progress += (sender, e) => progress.Add(e);
            ImapMessage message = Inbox(imap).Get().Single();
            Assert.Equal(content, message.Message.Attachments.Single().ContentToArray());
            // The last event must be final and must report the whole message size along with the
            // same ImapMessage that Get returned.
            Assert.True(progress.Count > 10);
            Assert.True(progress.Last().Final);
            Assert.Equal(message.Size, progress.Last().Position);
            Assert.True(ReferenceEquals(message, progress.Last().Message));

            // Close logs out, so the tagged LOGOUT appears in the log and the connection ends up
            // Closed.
            Assert.Equal(ImapStatus.Ok, imap.Close().Status);
            Assert.Equal(ConnectionState.Closed, imap.Connection.State);
            Assert.Contains(log, d => d.ToString().EndsWith(" LOGOUT\r\n"));
        }
    }
}
