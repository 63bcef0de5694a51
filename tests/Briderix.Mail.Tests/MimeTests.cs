/*
 * Tests MIME handling in MailMessage. It covers composing a message with HTML, an embedded
 * resource and attachments and checking its exact wire form, and reading saved files back. It also
 * covers parsing a hand-written part tree, converting System.Net.Mail messages, and cloning,
 * forwarding and replying. Header encoding, folding and dates, bodies without a usual header, the
 * part class chosen for each content type, and S/MIME signing and encryption through the current
 * user's certificate stores are checked as well. Files go into a fresh random temp directory, and
 * changed static settings are saved and restored.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Mime;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace Briderix.Mail.Tests
{
    public class MimeTests : LicensedTest
    {
        /// <summary>
        /// A fixed byte array used as image content and compared byte for byte after composing and
        /// parsing.
        /// </summary>
        private static readonly byte[] Gif = { 71, 73, 70, 56, 57, 97, 1, 0, 1, 0, 0, 0, 0, 59 };

        internal static string TempDirectory()
        {
            // A random name under the temp path keeps tests and earlier runs from colliding, and
            // the directory is not deleted afterwards.
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            return dir;
        }

        private static MailMessage Compose(string dir)
        {
            File.WriteAllBytes(Path.Combine(dir, "logo.gif"), Gif);
            File.WriteAllText(Path.Combine(dir, "notes.txt"), "line one\r\nline two\r\n");
            // The constructor takes the plain text, the HTML and the files to embed. The HTML
            // refers to the embedded file by cid, and later checks expect the Content-ID to be the
            // file name.
            MailMessage message = new MailMessage("Plain body", "<p>Hi <img src=\"cid:logo.gif\"></p>", new[] { new FileInfo(Path.Combine(dir, "logo.gif")) });
            message.From = "Ann <ann@example.test>";
            message.To = "bob@example.test";
            // The non-ASCII characters in the display name and the subject force encoded words in
            // the headers.
            message.Cc = "Cécile <cc@example.test>";
            message.Subject = "Grüße";
            message.Priority = Priority.High;
            message.Attachments.Add(new Attachment(Path.Combine(dir, "notes.txt")));
            message.Attachments.Add(new Attachment(new byte[] { 1, 2, 3, 250 }, "data.bin"));
            return message;
        }

        [Fact]
        public void ComposesAndSavesMime()
        {
            string dir = TempDirectory();
            MailMessage message = Compose(dir);
            // Saving to a stream and saving to a file must both give exactly the bytes that
            // ToArray(true) returns.
            string text = Encoding.ASCII.GetString(message.ToArray(true));
            MemoryStream saved = new MemoryStream();
            message.Save(saved);
            message.Save(Path.Combine(dir, "saved.eml"));
            Assert.Equal(text, Encoding.ASCII.GetString(saved.ToArray()));
            Assert.Equal(text, File.ReadAllText(Path.Combine(dir, "saved.eml")));

            // Every line break must be CRLF, with no bare LF.
            Assert.DoesNotMatch("[^\r]\n", text);
            Assert.Contains("X-Priority: 2\r\n", text);
            // Only the non-ASCII run becomes an encoded word, and the plain letters around it stay
            // as they are.
            Assert.Contains("Subject: Gr=?utf-8?B?" + Convert.ToBase64String(Encoding.UTF8.GetBytes("üß")) + "?=e\r\n", text);
            string boundary = message.ContentType.Boundary;
            Assert.Contains("Content-Type: multipart/mixed; boundary=\"" + boundary + "\"\r\n", text);
            // Three opening lines of the top-level boundary mean three direct children, followed
            // by one closing line with two trailing dashes.
            Assert.Equal(3, Regex.Matches(text, "\r\n--" + Regex.Escape(boundary) + "\r\n").Count);
            Assert.EndsWith("\r\n--" + boundary + "--\r\n", text);
            Assert.Contains("Content-Type: text/html\r\n\r\n<p>Hi <img src=\"cid:logo.gif\"></p>\r\n--", text);
            // The resource's headers are expected in this exact order: transfer encoding, then
            // Content-ID in angle brackets, then the type with its name.
            Assert.Contains("Content-Transfer-Encoding: base64\r\nContent-ID: <logo.gif>\r\nContent-Type: image/gif; name=logo.gif\r\n\r\n" + Convert.ToBase64String(Gif) + "\r\n", text);
            Assert.Contains("filename=\"data.bin\"\r\n\r\nAQID+g==\r\n", text);

            // With no transfer encoding set, non-ASCII text is written as quoted-printable UTF-8,
            // while an explicit SevenBit keeps ASCII lines unchanged.
            MailMessage quoted = new MailMessage();
            quoted.Text = "Grüße\r\n";
            Assert.Contains("Content-Transfer-Encoding: quoted-printable\r\nContent-Type: text/plain; charset=utf-8\r\n\r\nGr=C3=BC=C3=9Fe\r\n", Encoding.ASCII.GetString(quoted.ToArray(true)));
            MailMessage sevenBit = new MailMessage();
            sevenBit.Parts.Add(new Textpart("one\r\ntwo") { TransferEncoding = Mail.TransferEncoding.SevenBit });
            Assert.Contains("Content-Transfer-Encoding: 7bit\r\nContent-Type: text/plain\r\n\r\none\r\ntwo\r\n", Encoding.ASCII.GetString(sevenBit.ToArray(true)));
            // A 1500-character line is split after 998 characters, the longest line SMTP allows
            // before its CRLF.
            sevenBit.Parts.Add(new Textpart(new string('a', 1500)) { TransferEncoding = Mail.TransferEncoding.SevenBit });
            Assert.Contains("\r\n\r\n" + new string('a', 998) + "\r\n" + new string('a', 502) + "\r\n", Encoding.ASCII.GetString(sevenBit.ToArray(true)));
        }

        [Fact]
        public void SavedMessageReadsBack()
        {
            string dir = TempDirectory();
            Compose(dir).Save(Path.Combine(dir, "saved.eml"));
            MailMessage opened = new MailMessage();
            opened.Open(Path.Combine(dir, "saved.eml"));
            // Open on a path and the stream constructor must yield equal messages from the same
            // file.
            MailMessage fromStream = new MailMessage(File.OpenRead(Path.Combine(dir, "saved.eml")));
            foreach (MailMessage back in new[] { opened, fromStream })
            {
                Assert.Equal("Grüße", back.Subject);
                // The address comes back with its display name quoted.
                Assert.Equal("\"Cécile\" <cc@example.test>", back.Cc);
                Assert.Equal(Priority.High, back.Priority);
                Assert.Equal("Plain body", back.Text);
                // Filter must find the HTML and the resource even though both sit below multipart
                // levels.
                Assert.Equal("<p>Hi <img src=\"cid:logo.gif\"></p>", back.Parts.Filter(typeof(Htmlpart), true, false).Cast<Htmlpart>().Single().Content);
                Resource logo = back.Parts.Filter(typeof(Resource), true, false).Cast<Resource>().Single();
                Assert.Equal("<logo.gif>", logo.ContentId);
                Assert.Equal(Gif, logo.Content);
                Assert.Equal(new[] { "notes.txt", "data.bin" }, back.Attachments.Select(a => a.FileName).ToArray());
            }
        }

        /// <summary>
        /// A hand-made message holds a preamble, a nested alternative multipart, an inline image
        /// with a Content-ID, a named PDF-typed attachment, an embedded message and an attachment
        /// whose body is not valid base64. Its subject mixes two charsets with plain text and
        /// adjacent encoded words.
        /// </summary>
        private const string Tree =
            "From: =?iso-8859-1?Q?Andr=E9?= <andre@example.test>\r\n" +
            "Subject: =?iso-8859-1?Q?Caf=E9?= und =?utf-8?B?bmHDr3Zl?= =?utf-8?Q?_Tee?=; report\r\n" +
            "Content-Type: multipart/mixed; boundary=\"outer\"\r\n\r\n" +
            "preamble\r\n" +
            "--outer\r\nContent-Type: multipart/alternative; boundary=\"inner\"\r\n\r\n" +
            "--inner\r\nContent-Type: text/plain; charset=iso-8859-1\r\nContent-Transfer-Encoding: quoted-printable\r\n\r\nCaf=E9 au lait\r\n" +
            "--inner\r\nContent-Type: text/html\r\n\r\n<b>Caf&eacute;</b>\r\n" +
            "--inner--\r\n" +
            "--outer\r\nContent-Type: image/gif\r\nContent-Transfer-Encoding: base64\r\nContent-ID: <dot>\r\n\r\nR0lGODlhAQABAAAAADs=\r\n" +
            "--outer\r\nContent-Type: application/pdf; name=\"report.pdf\"\r\nContent-Transfer-Encoding: base64\r\n\r\nJVBERi0xLjQ=\r\n" +
            "--outer\r\nContent-Type: message/rfc822\r\n\r\nFrom: inner@example.test\r\nSubject: Inner\r\nContent-Type: text/plain\r\n\r\nInner body\r\n" +
            "--outer\r\nContent-Type: application/octet-stream\r\nContent-Disposition: attachment; filename=\"broken.bin\"\r\nContent-Transfer-Encoding: base64\r\n\r\n@@@not*base64!!\r\n" +
            "--outer--\r\n";

        [Fact]
        public void ParsesThePartTree()
        {
            // Both static settings are saved because this test changes them and other tests rely
            // on their values.
            bool toMemory = Attachment.DecodeToMemory;
            string directory = Attachment.Directory;
            try
            {
                Attachment.DecodeToMemory = true;
                MailMessage message = new MailMessage(Tree);
                Assert.Equal("André <andre@example.test>", message.From);
                // The whitespace between adjacent encoded words is dropped, plain text between
                // words is kept, and an underscore in Q encoding stands for a space.
                Assert.Equal("Café und naïve Tee; report", message.Subject);
                // The text before the first boundary becomes Parts.Text.
                Assert.Equal("preamble", message.Parts.Text);
                // The part class follows from content type and disposition: the image becomes a
                // Resource, the two application parts become Attachments and message/rfc822
                // becomes a Messagepart.
                Assert.Equal(new[] { typeof(Multipart), typeof(Resource), typeof(Attachment), typeof(Messagepart), typeof(Attachment) }, message.Parts.Select(p => p.GetType()).ToArray());
                Multipart alternative = (Multipart)message.Parts[0];
                Assert.Equal("Café au lait", ((Textpart)alternative.Parts[0]).Content);
                Assert.Equal("<b>Caf&eacute;</b>", ((Htmlpart)alternative.Parts[1]).Content);
                Assert.Equal(Gif, ((Resource)message.Parts[1]).Content);
                Attachment pdf = (Attachment)message.Parts[2];
                Assert.Equal("report.pdf", pdf.FileName);
                Assert.Equal(Encoding.ASCII.GetBytes("%PDF-1.4"), pdf.ContentToArray());
                MailMessage inner = ((Messagepart)message.Parts[3]).Content;
                Assert.Equal("Inner", inner.Subject);
                Assert.Equal("Inner body", inner.Text);
                // A bad base64 body is recorded in DecodeErrors instead of throwing, and a good
                // body leaves that list empty.
                Assert.NotEmpty(message.Parts[4].DecodeErrors);
                Assert.Empty(pdf.DecodeErrors);

                // With DecodeToMemory off, attachment content is written to a file in
                // Attachment.Directory.
                Attachment.DecodeToMemory = false;
                Attachment.Directory = TempDirectory();
                Attachment onDisk = (Attachment)new MailMessage(Tree).Parts[2];
                Assert.Equal(Attachment.Directory, onDisk.Content.DirectoryName);
                Assert.Equal("%PDF-1.4", File.ReadAllText(onDisk.Content.FullName));
                // The clone must keep its content readable after the original is disposed.
                Attachment copy = (Attachment)onDisk.Clone();
                onDisk.Dispose();
                Assert.Equal(Encoding.ASCII.GetBytes("%PDF-1.4"), copy.ContentToArray());
            }
            finally
            {
                Attachment.DecodeToMemory = toMemory;
                Attachment.Directory = directory;
            }
        }

        [Fact]
        public void ConvertsASystemNetMailMessage()
        {
            System.Net.Mail.MailMessage source = new System.Net.Mail.MailMessage("ann@example.test", "bob@example.test", "Converted", "Plain view");
            System.Net.Mail.AlternateView html = System.Net.Mail.AlternateView.CreateAlternateViewFromString("<img src=\"cid:dot\">", null, MediaTypeNames.Text.Html);
            html.LinkedResources.Add(new System.Net.Mail.LinkedResource(new MemoryStream(Gif), "image/gif") { ContentId = "dot" });
            source.AlternateViews.Add(html);
            source.Attachments.Add(new System.Net.Mail.Attachment(new MemoryStream(new byte[] { 9, 8, 7 }), "file.bin"));
            source.Priority = System.Net.Mail.MailPriority.High;

            MailMessage message = new MailMessage(source);
            // The converted message is written out and parsed again, so the checks cover both the
            // conversion and the encoding.
            MailMessage back = new MailMessage(Encoding.ASCII.GetString(message.ToArray(true)));
            Assert.Equal("Converted", back.Subject);
            Assert.Equal("bob@example.test", back.To);
            Assert.Equal(Priority.High, back.Priority);
            Assert.Equal("Plain view", back.Text);
            // The HTML view with a linked resource becomes a related multipart inside the
            // alternative one, and the resource's ContentId gains angle brackets.
            Multipart alternative = (Multipart)back.Parts[0];
            Assert.Equal(Multipart.Alternative, alternative.ContentType.MediaType);
            Multipart related = (Multipart)alternative.Parts[0];
            Assert.Equal("<img src=\"cid:dot\">", ((Htmlpart)related.Parts[0]).Content);
            Assert.Equal(Gif, ((Resource)related.Parts[1]).Content);
            Assert.Equal("<dot>", ((Resource)related.Parts[1]).ContentId);
            Assert.Equal(new byte[] { 9, 8, 7 }, back.Attachments.Single().ContentToArray());
            // A source with no sender gives an empty From rather than null.
            Assert.Equal("", new MailMessage(new System.Net.Mail.MailMessage { Subject = "No sender", Body = "x" }).From);
        }

        [Fact]
        public void ClonesForwardsAndReplies()
        {
            MailMessage original = new MailMessage();
            original.From = "ann@example.test";
            original.To = "bob@example.test, me@example.test";
            original.Cc = "cy@example.test";
            original.Bcc = "hidden@example.test";
            original.Subject = "Plan";
            original.Text = "Original text";
            original.Attachments.Add(new Attachment(new byte[] { 5 }, "plan.bin"));

            // Changing the clone's text leaves the original's text unchanged, and the clone keeps
            // Bcc and the attachment bytes.
            MailMessage clone = (MailMessage)original.Clone();
            clone.Text = "changed";
            Assert.Equal("Original text", original.Text);
            Assert.Equal("Plan", clone.Subject);
            Assert.Equal("hidden@example.test", clone.Bcc);
            Assert.Equal(new byte[] { 5 }, clone.Attachments.Single().ContentToArray());

            // Standard forwarding adds "Fwd: " to the subject, puts the given text before the
            // original body and keeps the attachments.
            MailMessage standard = original.Forward("me@example.test", "dee@example.test", "FYI: ", ForwardFormat.Standard);
            Assert.Equal("Fwd: Plan", standard.Subject);
            Assert.Equal("FYI: Original text", standard.Text);
            Assert.Equal("plan.bin", standard.Attachments.Single().FileName);

            // Alternative format puts the new text first and nests the original as a multipart
            // after it.
            MailMessage alternative = original.Forward("me@example.test", "dee@example.test", "FYI", ForwardFormat.Alternative);
            Assert.Equal(Multipart.Alternative, alternative.ContentType.MediaType);
            Assert.Equal("FYI", ((Textpart)alternative.Parts[0]).Content);
            Assert.Equal("Original text", ((Textpart)((Multipart)alternative.Parts[1]).Parts[0]).Content);

            // Attachment format wraps the original as an .eml named after its subject. It is
            // checked once with content in memory and once with an Attachment.Directory that does
            // not exist yet.
            bool toMemory = Attachment.DecodeToMemory;
            Attachment.DecodeToMemory = true;
            MailMessage attached = original.Forward("me@example.test", "dee@example.test", "FYI", ForwardFormat.Attachment);
            Attachment.DecodeToMemory = toMemory;
            Attachment eml = attached.Attachments.Single();
            Assert.Equal("Plan.eml", eml.FileName);
            Assert.Equal("Original text", new MailMessage(new MemoryStream(eml.ContentToArray())).Text);
            string directory = Attachment.Directory;
            Attachment.Directory = Path.Combine(TempDirectory(), "new");
            eml = original.Forward("me@example.test", "dee@example.test", "FYI", ForwardFormat.Attachment).Attachments.Single();
            Attachment.Directory = directory;
            Assert.Equal("Original text", new MailMessage(new MemoryStream(eml.ContentToArray())).Text);

            // Redirect sends to the new address only, drops Cc and keeps the subject unchanged.
            MailMessage redirect = original.Forward("me@example.test", "dee@example.test", "FYI", ForwardFormat.Redirect);
            Assert.Equal("dee@example.test", redirect.To);
            Assert.Equal("", redirect.Cc);
            Assert.Equal("Plan", redirect.Subject);
            Assert.Equal("FYI", ((Textpart)redirect.Parts[0]).Content);

            // A reply goes to the sender with "Re: " and keeps the original text as the second
            // part. ReplyAll puts the other recipients in Cc and leaves out the replying address.
            MailMessage reply = original.Reply("me@example.test", "Agreed");
            Assert.Equal("ann@example.test", reply.To);
            Assert.Equal("Re: Plan", reply.Subject);
            Assert.Equal("Agreed", reply.Text);
            Assert.Equal("Original text", ((Textpart)reply.Parts[1]).Content);

            MailMessage replyAll = original.ReplyAll("me@example.test", "Agreed");
            Assert.Equal("ann@example.test", replyAll.To);
            Assert.Equal("bob@example.test, cy@example.test", replyAll.Cc);
        }

        [Fact]
        public void DecodesFoldsAndDatesHeaders()
        {
            // Adjacent UTF-8 encoded words must be decoded together to give the single character
            // asserted, and an ISO-8859-1 word follows plain text.
            Assert.Equal("\u00e9 and \u00e0", new MailMessage("Subject: =?utf-8?B?ww==?= =?utf-8?B?qQ==?= and =?iso-8859-1?Q?=E0?=\r\n\r\nx\r\n").Subject);
            // An unquoted parameter value is read as well.
            Assert.Equal("a.txt", new HeaderField("Content-Disposition", "attachment; filename=a.txt").Parameters["filename"]);

            // An 800-character non-ASCII subject must be folded so that each header line starts
            // with a field name or a space, and it must parse back unchanged.
            MailMessage message = new MailMessage { Subject = new string('\u00e9', 800), Text = "x" };
            string text = Encoding.ASCII.GetString(message.ToArray(true));
            Assert.All(text.Substring(0, text.IndexOf("\r\n\r\n")).Split(new[] { "\r\n" }, StringSplitOptions.None), line => Assert.Matches("^([A-Za-z-]+:| )", line));
            Assert.Equal(message.Subject, new MailMessage(text).Subject);

            // TZ is set to a zone with a half-hour offset and the zone cache is cleared, so the
            // Date header shows +0530. Both are restored afterwards.
            string zone = Environment.GetEnvironmentVariable("TZ");
            Environment.SetEnvironmentVariable("TZ", "Asia/Kolkata");
            TimeZoneInfo.ClearCachedData();
            try
            {
                message.Date = new DateTime(2026, 1, 2, 3, 4, 5);
                Assert.Contains("Date: Fri, 02 Jan 2026 03:04:05 +0530\r\n", Encoding.ASCII.GetString(message.ToArray(true)));
            }
            finally
            {
                Environment.SetEnvironmentVariable("TZ", zone);
                TimeZoneInfo.ClearCachedData();
            }
        }

        [Fact]
        public void ReadsABodyWithoutContentType()
        {
            // The header gives no charset, so the check confirms that the ISO-8859-1 body, which
            // names its charset only in a meta tag, still reads back as the asserted text.
            byte[] html = Encoding.GetEncoding("iso-8859-1").GetBytes("Content-Type: text/html\r\n\r\n<meta charset=\"iso-8859-1\">caf\u00e9\r\n");
            Assert.Equal("<meta charset=\"iso-8859-1\">caf\u00e9\r\n", ((Textpart)new MailMessage(new MemoryStream(html)).Parts.Single()).Content);
            // A uuencoded block inside plain text becomes an attachment, and the text after "end"
            // stays a separate text part.
            MailMessage uuencoded = new MailMessage("Subject: uu\r\n\r\nIntro\r\nbegin 644 file.txt\r\n#86)C\r\n`\r\nend\r\nAfter the file\r\n");
            Assert.Equal(Encoding.ASCII.GetBytes("abc"), uuencoded.Attachments.Single().ContentToArray());
            Assert.Equal("After the file\r\n", ((Textpart)uuencoded.Parts.Last()).Content);
        }

        [Theory]
        [InlineData("", typeof(Textpart))]
        [InlineData("Content-Type: text/plain\r\n", typeof(Textpart))]
        [InlineData("Content-Type: text/html\r\n", typeof(Htmlpart))]
        [InlineData("Content-Type: text/html\r\nContent-Disposition: attachment\r\n", typeof(Attachment))]
        [InlineData("Content-Type: application/zip\r\n", typeof(Attachment))]
        [InlineData("Content-Type: application/zip\r\nContent-Disposition: inline\r\n", typeof(Resource))]
        [InlineData("Content-Type: image/gif\r\n", typeof(Resource))]
        [InlineData("Content-Type: message/rfc822\r\n", typeof(Messagepart))]
        [InlineData("Content-Type: multipart/related; boundary=b\r\n", typeof(Multipart))]
        public void EachContentTypeGivesItsPartClass(string headers, Type expected)
        {
            // Each row's headers become the only child of a mixed multipart, and a child with no
            // headers at all comes back as a Textpart.
            MailMessage message = new MailMessage("Content-Type: multipart/mixed; boundary=x\r\n\r\n--x\r\n" + headers + "\r\nbody\r\n--x--\r\n");
            Assert.IsType(expected, message.Parts.Single());
        }

        [Fact]
        public void SinglePartMessageHasNoMultipartWrapper()
        {
            // A message with only text is written as a single text/plain body with no multipart
            // wrapper, and its text reads back with a trailing CRLF.
            MailMessage message = new MailMessage();
            message.Subject = "One part";
            message.Text = "Only text";
            string text = Encoding.ASCII.GetString(message.ToArray(true));
            Assert.DoesNotContain("multipart", text);
            Assert.Matches("\r\nContent-Type: text/plain\r\n\r\nOnly text\r\n$", text);
            MailMessage back = new MailMessage(text);
            Assert.Equal("Only text\r\n", back.Text);
            Assert.IsType<Textpart>(back.Parts.Single());

            // Even an empty message writes a text/plain header followed by an empty body.
            Assert.EndsWith("\r\nContent-Type: text/plain\r\n\r\n\r\n", Encoding.ASCII.GetString(new MailMessage().ToArray(true)));
            Assert.Equal("Hello there\r\n", new MailMessage("From: a@example.test\r\nSubject: plain\r\n\r\nHello there\r\n").Text);
        }
    
        private static void Store(StoreName name, X509Certificate2 certificate, bool add)
        {
            // Opens the current user's store read-write to add or remove one certificate.
            X509Store store = new X509Store(name, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            if (add)
                store.Add(certificate);
            else
                store.Remove(certificate);
            store.Close();
        }

        [Fact]
        public void SignsAndEncryptsWithTheCertificateStores()
        {
            // A random suffix keeps the addresses unique to this run.
            string id = Path.GetRandomFileName().Replace(".", "");
            string ann = "ann" + id + "@example.test", bob = "bob" + id + "@example.test";
            X509Certificate2 annCertificate = Servers.MakeCertificate("/CN=Ann/emailAddress=" + ann, true);
            X509Certificate2 bobCertificate = Servers.MakeCertificate("/CN=Bob/emailAddress=" + bob);
            // The signer's certificate goes into Root. Only the public data of the recipient's
            // certificate goes into AddressBook, where encryption can find it.
            Store(StoreName.Root, annCertificate, true);
            Store(StoreName.AddressBook, new X509Certificate2(bobCertificate.RawData), true);
            try
            {
                MailMessage signed = new MailMessage { From = "\"Ann\" <" + ann + ">", To = bob, Subject = "Signed", Text = "Signed text" };
                signed.SecureSign();
                string text = Encoding.ASCII.GetString(signed.ToArray(true));
                MailMessage received = new MailMessage(text);
                Assert.Equal(SecureEncoding.SignedDetached, received.SecureEncoding);
                SignerInfoCollection signers = received.SecureDecode();
                Assert.Equal(annCertificate.Thumbprint, signers[0].Certificate.Thumbprint);
                // SecureDecode checks and unwraps the detached signature, leaving the message not
                // secure with its text readable. Altered text must fail verification.
                Assert.False(received.IsSecure);
                Assert.Equal("Signed text", received.Text);
                Assert.Throws<CryptographicException>(() => new MailMessage(text.Replace("Signed text", "Forged text")).SecureDecode());

                MailMessage encrypted = new MailMessage { From = ann, To = bob, Subject = "Secret", Text = "Secret text" };
                encrypted.SecureEncrypt();
                text = Encoding.ASCII.GetString(encrypted.ToArray(true));
                // Encryption must keep the plain text out of the wire form.
                Assert.DoesNotContain("Secret text", text);
                received = new MailMessage(text);
                Assert.Equal(SecureEncoding.Encrypted, received.SecureEncoding);
                // Mono's EnvelopedCms.Decrypt() finds no key in the My store, so the certificate is passed.
                received.SecureDecode(new X509Certificate2Collection(bobCertificate), false);
                Assert.Equal("Secret text", received.Text);
            }
            finally
            {
                // These removals run even when an assertion fails, so the user's stores are not
                // left holding test certificates.
                Store(StoreName.Root, annCertificate, false);
                Store(StoreName.AddressBook, annCertificate, false);
                Store(StoreName.AddressBook, bobCertificate, false);
                Store(StoreName.My, annCertificate, false);
            }
        }
    }
}
