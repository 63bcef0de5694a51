/*
 * Sends mail over the inherited Connection and Session using SMTP. A Send overload builds the
 * envelope sender and recipient list, then SendNative takes the SyncRoot lock and connects and
 * authenticates on demand through SayHello. It then runs either a pipelined MAIL FROM, RCPT TO,
 * DATA exchange or a one-command-at-a-time one. SayHelloNative parses the EHLO reply and sets the
 * supports* flags, and those flags later shape the MAIL FROM and RCPT TO lines, so EHLO must come
 * first. With SendDirectToMx, recipients are grouped by domain and each group goes over its own MX
 * connection. Any failure during a send closes the connection and rethrows.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Net;
using System.Threading;
using ImapCommands;

namespace Briderix.Mail
{
//<include file='Documentation.xml' path='Class[@name="Smtp"]/*'/>

    [
    LicenseProvider(typeof(LicenseProvider)),
    ToolboxItem(true)
    ]
    public class Smtp : MailBase
    {
        /// <summary>
        /// Server extensions found in the last EHLO reply. Connect resets them to false; they are
        /// read when choosing pipelining and when building the MAIL FROM and RCPT TO lines.
        /// </summary>
        bool
            supportsPipelining,
            supportsDsn,
            supportsSize,
            supports8bitMime;
        /// <summary>
        /// Backing delegate for Progress. It is changed only through the compare-exchange loops
        /// below, so subscribers on different threads cannot overwrite each other's handlers.
        /// </summary>
        EventHandler<SmtpProgressEventArgs> _progress;
        Container components;
        bool isDisposed;
//<include file='Documentation.xml' path='Class[@name="Smtp"]/OnProgress/*'/>
        protected virtual void OnProgress(SmtpProgressEventArgs e)
        {
            // Passes e.Final along to InvokeHandler; SendData sets Final to true only on the event
            // it raises after writing the end-of-data marker.
            InvokeHandler(_progress, e, e.Final);
        }

//<include file='Documentation.xml' path='Class[@name="Smtp"]/Progress/*'/>
        [Category("Progress"), Description("Raised repeatedly while a message is being sent.")]
        public event EventHandler<SmtpProgressEventArgs> Progress
        {
            add
            {
                EventHandler<SmtpProgressEventArgs> current = _progress;
                EventHandler<SmtpProgressEventArgs> comparand;
                do
                {
                    // Lock-free subscribe. Combine with a snapshot of _progress and publish the
                    // result only if _progress still equals that snapshot. Otherwise another
                    // thread changed it, so retry with the fresh value.
                    comparand = current;
                    EventHandler<SmtpProgressEventArgs> updated = (EventHandler<SmtpProgressEventArgs>)Delegate.Combine(comparand, value);
                    current = Interlocked.CompareExchange(
                      ref _progress, updated, comparand);
                } while ((object)current != (object)comparand);
            }
            remove
            {
                EventHandler<SmtpProgressEventArgs> current = _progress;
                EventHandler<SmtpProgressEventArgs> comparand;
                do
                {
                    // Same retry loop as add, using Delegate.Remove.
                    comparand = current;
                    EventHandler<SmtpProgressEventArgs> updated = (EventHandler<SmtpProgressEventArgs>)Delegate.Remove(comparand, value);
                    current = Interlocked.CompareExchange(
                      ref _progress, updated, comparand);
                } while ((object)current != (object)comparand);
            }
        }

//<include file='Documentation.xml' path='Class[@name="Smtp"]/Constructor1/*'/>
        public Smtp()
        {
            // These defaults match the DefaultValue attributes below, so a designer does not
            // serialize unchanged values.
            AutoPipeline = true;
            DnsServerTimeout = 3000;
            DeliveryStatusNotification = new DeliveryStatusNotification();
            AutoSize = true;
            SendDirectToMx = false;
            try
            {
                // GetHostEntry with an empty string resolves the local host. Any failure is
                // swallowed, and the machine's computer name is used instead.
                HelloName = System.Net.Dns.GetHostEntry(string.Empty).HostName;
            }
            catch
            {
            }
            if (string.IsNullOrEmpty(HelloName))
            {
                HelloName = System.Windows.Forms.SystemInformation.ComputerName;
            }
            Briderix.Common.LicenseManager.CheckLicense(typeof(Smtp));
        }

//<include file='Documentation.xml' path='Class[@name="Smtp"]/Connection/*'/>
        [
        Description("TCP connection used for server communications."),
        DesignerSerializationVisibility(DesignerSerializationVisibility.Content),
        ]
        public TcpBase Connection
        {
            get { return connection; }
        }

//<include file='Documentation.xml' path='Class[@name="Smtp"]/GetDefaultPort/*'/>
        public static int GetDefaultPort(MailSession session)
        {
            // Implicit TLS takes precedence: with Encrypt.Implicit and UseSubmissionPort both set,
            // 465 is returned, not 587. Otherwise the result is 587 for submission or 25.
            if (session.Security.Encrypt == Encrypt.Implicit) return 465;
            if (session.UseSubmissionPort) return 587;
            return 25;
        }

//<include file='Documentation.xml' path='Class[@name="Smtp"]/AutoPipeline/*'/>
        [
        Description("Used command pipelining if the server supports it."),
        DefaultValue(true),
        Category("Behavior")
        ]
        public bool AutoPipeline { get; set; }

//<include file='Documentation.xml' path='Class[@name="Smtp"]/AutoSize/*'/>
        [
        Category("Behavior"),
        Description("Announces the message size before sending."),
        DefaultValue(true)
        ]
        public bool AutoSize { get; set; }

//<include file='Documentation.xml' path='Class[@name="Smtp"]/DeliveryStatusNotification/*'/>
        [
        Description("Delivery Status Notification settings"),
        Category("Behavior")
        ]
        public DeliveryStatusNotification DeliveryStatusNotification { get; set; }

//<include file='Documentation.xml' path='Class[@name="Smtp"]/DnsServerTimeout/*'/>
        [
        Category("Behavior"),
        DefaultValue(3000),
        Description("Domain Name Server Timeout")
        ]
        public int DnsServerTimeout { get; set; }

//<include file='Documentation.xml' path='Class[@name="Smtp"]/HelloName/*'/>
        [
        DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden),
        Browsable(false)
        ]
        public string HelloName { get; set; }

//<include file='Documentation.xml' path='Class[@name="Smtp"]/Send1/*'/>
        public SmtpResult Send(string toAddress, string fromAddress, string subject, string text)
        {
            MailMessage m = new MailMessage();
            m.To = toAddress;
            m.From = fromAddress;
            m.Subject = subject;
            m.Text = text;
            return Send(m);
        }

//<include file='Documentation.xml' path='Class[@name="Smtp"]/Send2/*'/>
        public SmtpResult Send(MailMessage message)
        {
            // Passing nulls makes the next overload take the sender from message.From and the
            // recipients from To, Cc and Bcc.
            return Send(message, null, null);
        }
//<include file='Documentation.xml' path='Class[@name="Smtp"]/Send3/*'/>
        public SmtpResult Send(MailMessage message, string fromAddress,
          string recipientAddresses)
        {
            System.Net.Mail.MailAddress sender = null;
            // fromAddress replaces message.From only as the MAIL FROM envelope sender; the encoded
            // message stream is built from the message as it is.
            if (string.IsNullOrEmpty(fromAddress))
                sender = new System.Net.Mail.MailAddress(message.From);
            else
                sender = new System.Net.Mail.MailAddress(fromAddress);

            System.Net.Mail.MailAddressCollection recipients = new System.Net.Mail.MailAddressCollection();
            if (string.IsNullOrEmpty(recipientAddresses))
            {
                // With no explicit list, To, Cc and Bcc are each added as address strings, and
                // every one of them gets its own RCPT TO line.
                if (!string.IsNullOrEmpty((message.To)))
                    recipients.Add(message.To);
                if (!string.IsNullOrEmpty(message.Cc))
                    recipients.Add(message.Cc);
                if (!string.IsNullOrEmpty(message.Bcc))
                    recipients.Add(message.Bcc);
            }
            else
            {
                // An explicit recipient list replaces To, Cc and Bcc entirely.
                recipients.Add(recipientAddresses);
            }
            return SendNative(message, message.GetEncodingStream(), sender, recipients);
        }
//<include file='Documentation.xml' path='Class[@name="Smtp"]/Send4/*'/>
        public SmtpResult Send(Stream encodedMessage, string fromAddress, string recipientAddresses)
        {
            System.Net.Mail.MailAddress sender = null;
            sender = new System.Net.Mail.MailAddress(fromAddress);
            System.Net.Mail.MailAddressCollection recipients = new System.Net.Mail.MailAddressCollection();
            recipients.Add(recipientAddresses);
            // Raw stream path: there is no MailMessage, so progress events carry a null Message,
            // and direct-to-MX resends depend on the stream being seekable.
            return SendNative(null, encodedMessage, sender, recipients);
        }

//<include file='Documentation.xml' path='Class[@name="Smtp"]/SendDirectToMx/*'/>
        [
        Description("When true, Send methods deliver mail directly to each recipient's mail exchange (MX) server."),
        Category("Behavior"),
        DefaultValue(false)
        ]
        public bool SendDirectToMx { get; set; }

        /// <summary>
        /// Streams the body, then writes the end-of-data marker, and returns the number of bytes
        /// written before that marker. The caller must already have received 354.
        /// </summary>
        private long SendData(MailMessage message, Stream source)
        {
            // The wrapper is given CrLfDot to find and CrLfDotDot to write in its place, so a body
            // line starting with a dot is doubled and is not taken as end of data.
            Stream dotStuffer = new BoundarySearchStream(
              MimeConstants.CrLfDot, MimeConstants.CrLfDotDot, source, Session.BlockSize);
            int read;
            int data = 0;
            byte[] block = new byte[Session.BlockSize];
            // source must support Length; total is the size before any dots are stuffed.
            long total = source.Length;
            OnProgress(new SmtpProgressEventArgs(message, 0L, total, false));
            while ((read = dotStuffer.Read(block, 0, block.Length)) != 0)
            {
                Connection.Write(block, 0, read);
                data += read;
                // Stuffing can push data past total, so the reported length is raised to match. A
                // 1000-byte source with one stuffed dot ends at 1001 of 1001.
                OnProgress(new SmtpProgressEventArgs(message, data, Math.Max(data, total), false));
            }
            // CRLF.CRLF ends the DATA section; without it the server keeps waiting for body bytes.
            Connection.Write(MimeConstants.CrLfDotCrLf, 0, MimeConstants.CrLfDotCrLf.Length);
            OnProgress(new SmtpProgressEventArgs(message, data, data, true));
            return data;
        }

        private void GetPrimaryMxEndPoint(
          System.Net.Mail.MailAddress sender, System.Net.Mail.MailAddressCollection allRecipients,
          System.Net.Mail.MailAddressCollection mxRecipients)
        {
            mxRecipients.Add(allRecipients[0]);
            allRecipients.RemoveAt(0);
            // Get all recipients with the same host
            for (int i = allRecipients.Count - 1; i >= 0; i--)
            {
                if (allRecipients[i].Host.Equals(mxRecipients[0].Host,
                  StringComparison.OrdinalIgnoreCase))
                {
                    mxRecipients.Add(allRecipients[i]);
                    allRecipients.RemoveAt(i);
                }
            }
            DnsResolver dns = new DnsResolver(new DnsClient(), new IPEndPoint());
            // DnsServerTimeout becomes the DNS socket receive timeout, in milliseconds.
            dns.Socket.ReceiveTimeout = DnsServerTimeout;
            IdnMapping idn = new IdnMapping();
            // The domain is converted to its ASCII (punycode) form for the MX query, and the first
            // host returned is used.
            MxHost[] hosts = dns.GetMxHostEntries(idn.GetAscii(mxRecipients[0].Host));
            // QUIT goes to the previous server; then the endpoint host is switched, and SayHello
            // connects and authenticates to the new MX.
            Close();
            Session.RemoteEndPoint.HostNameOrAddress = hosts[0].HostName;
            SayHello();
        }

        private void SayHello()
        {
            // An open connection is reused, so consecutive sends share one session; only a closed
            // one gets Connect followed by Authenticate.
            if (Connection.State == ConnectionState.Closed)
            {
                Connect();
                Authenticate();
            }
        }

//<include file='Documentation.xml' path='Class[@name="Smtp"]/Connect/*'/>
        public void Connect()
        {
            // The port is saved and restored in finally, so a default filled in here when Port is
            // 0 never stays in Session. The next Connect computes it again from the current
            // settings.
            int oldPort = Session.RemoteEndPoint.Port;
            try
            {
                // Closing first lets Connect be called on an open connection to start a fresh
                // session.
                Connection.Close();
                Connection.SynchronizingObject = SynchronizingObject;
                if (Session.RemoteEndPoint.Port == 0)
                    Session.RemoteEndPoint.Port = GetDefaultPort(Session);
                Connection.Connect(Session);
                // With implicit TLS the handshake runs before anything is read, so the 220
                // greeting arrives over the secured channel.
                if (Session.Security.Encrypt == Encrypt.Implicit)
                    AuthenticateClient();
                CheckResponse(220, string.Empty);
                // The flags are cleared before EHLO so that extensions advertised by an earlier
                // server do not carry over.
                supportsPipelining = supportsDsn = supportsSize = supports8bitMime = false;
                SayHelloNative();
            }
            finally
            {
                Session.RemoteEndPoint.Port = oldPort;
            }
        }

//<include file='Documentation.xml' path='Class[@name="Smtp"]/Authenticate/*'/>
        public void Authenticate()
        {
            // The server must answer STARTTLS with 220 before the handshake. Afterwards EHLO is
            // sent again, which SMTP requires after STARTTLS. Any other code closes the connection
            // and throws with the exchange attached.
            if (Session.Security.Encrypt == Encrypt.Explicit)
            {
                CommandExchange reply = SendCommand("STARTTLS");
                if (reply.Response.Code == 220)
                {
                    AuthenticateClient();
                    SayHelloNative();
                }
                else
                {
                    Close();
                    ThrowProtocolError(reply);
                }
            }
            // Runs for every encryption mode, after any TLS upgrade, so it uses the secured
            // channel when there is one.
            SmtpAuthenticator.Authenticate(this);
        }

        /// <summary>
        /// Reads a reply that may span several lines. A line whose fourth character is '-', as in
        /// "250-PIPELINING", is followed by more lines; a line with a space there, or shorter than
        /// four characters, ends the reply. All lines are joined into one ResponseLine. Read
        /// failures become a ProtocolException that carries a DataException's inner exception when
        /// it has one.
        /// </summary>
        private ResponseLine ReadResponse()
        {
            try
            {
                string text = string.Empty;
                string line;
                do
                {
                    line = Connection.ReadToDelimiter(MimeConstants.CrLfBytes).ToString();
                    text += line;
                } while (line.Length > 3 && line[3] == '-');
                return new ResponseLine(text);
            }
            catch (DataException x)
            {
                throw new ProtocolException(LocalizedStrings.LocalizeString("Unterminated"),
                  (x.InnerException != null ? x.InnerException : x));
            }
            catch (Exception x)
            {
                throw new ProtocolException(LocalizedStrings.LocalizeString("Unterminated"), x);
            }
        }

        /// <summary>
        /// Always throws. The message shows the request sent and the reply received on separate
        /// lines.
        /// </summary>
        internal void ThrowProtocolError(CommandExchange response)
        {
            throw new ProtocolException(
              LocalizedStrings.LocalizeString("Request") + ": " + response.Request + "\r\n" +
              LocalizedStrings.LocalizeString("Response") + ": " + response.Response);
        }

        /// <summary>
        /// Reads a full multi-line reply and throws unless its code equals desiredCode; request is
        /// used only in the error text.
        /// </summary>
        private void CheckResponse(int desiredCode, string request)
        {
            ResponseLine response = ReadResponse();
            if (response.Code != desiredCode)
                ThrowProtocolError(new CommandExchange(request, response));
        }

        /// <summary>
        /// Reads one trimmed line and ignores continuation markers. It is used where each pipelined
        /// command gets its own one-line reply, and for the 354 after DATA.
        /// </summary>
        private ResponseLine ReadResponseLine()
        {
            try
            {
                return new ResponseLine(Connection.ReadToDelimiter(MimeConstants.CrLfBytes).ToString().Trim());
            }
            catch (DataException x)
            {
                throw new ProtocolException(LocalizedStrings.LocalizeString("Unterminated"),
                  (x.InnerException != null ? x.InnerException : x));
            }
            catch (Exception x)
            {
                throw new ProtocolException(LocalizedStrings.LocalizeString("Unterminated"), x);
            }
        }

        private void CheckResponseLine(int desiredCode, string request)
        {
            ResponseLine response = ReadResponseLine();
            if (response.Code != desiredCode)
                ThrowProtocolError(new CommandExchange(request, response));
        }

        /// <summary>
        /// DATA must already have been written. Waits for 354, streams the body, then requires 250
        /// for the whole message.
        /// </summary>
        private long SendMail(MailMessage message, Stream source, string header)
        {
            CheckResponseLine(354, header);
            long result = SendData(message, source);
            CheckResponse(250, header);
            return result;
        }

        private void SendSender(Stream source, string verb, System.Net.Mail.MailAddress sender,
          System.Net.Mail.MailAddressCollection recipients)
        {
            // MAIL FROM gets one retry after a ProtocolException, with EHLO and authentication
            // sent again first; a second failure propagates.
            try
            {
                SendCommand(GetBareSender(verb, source, sender), 250);
            }
            catch (ProtocolException)
            {
                SayHelloNative();
                SmtpAuthenticator.Authenticate(this);
                SendCommand(GetBareSender(verb, source, sender), 250);
            }

            // Loops over a copy because rejected addresses are removed from the collection itself.
            // A non-2xx reply drops the address: 550 gives 5 and is removed, while 251 gives 2 and
            // is kept. The caller's collection ends up holding only accepted recipients.
            foreach (System.Net.Mail.MailAddress address in new List<System.Net.Mail.MailAddress>(recipients))
            {
                Connection.Write(GetRecipient(address));
                if (ReadResponse().Code / 100 != 2)
                    recipients.Remove(address);
            }
        }

        private ResponseLine SayHelloNative()
        {
            // On 250 the capability flags are set. On any other code the method falls back to
            // HELO, which must answer 250. The EHLO reply is returned even when HELO was used.
            CommandExchange response = SendCommand("EHLO " + HelloName);
            ResponseLine text = response.Response;
            if (text.Code == 250)
            {
                // Keywords are matched as substrings anywhere in the reply text, not line by line.
                // SIZE counts only when AutoSize is on.
                if (text.Text.IndexOf("PIPELINING", StringComparison.OrdinalIgnoreCase) > -1)
                    supportsPipelining = true;
                if (text.Text.IndexOf("DSN", StringComparison.OrdinalIgnoreCase) > -1)
                    supportsDsn = true;
                if (AutoSize && text.Text.IndexOf("SIZE", StringComparison.OrdinalIgnoreCase) > -1)
                    supportsSize = true;
                if (text.Text.IndexOf("8BITMIME", StringComparison.OrdinalIgnoreCase) > -1)
                    supports8bitMime = true;

                string s = text.ToString();
                // Splits a multi-line reply into greeting and capabilities. Take a reply text of
                // "250-mx hello250-PIPELINING250 SIZE". Dropping the first four characters and
                // turning each "250-" or "250 " into '@' gives "mx hello@PIPELINING@SIZE".
                // ServerGreeting becomes "mx hello" and Capabilities {"PIPELINING","SIZE"}. A
                // single-line reply leaves Capabilities unchanged.
                if (s.IndexOf("250-") != -1)
                {
                    s = s.Substring(4);
                    s = s.Replace("250-", "@").Replace("250 ", "@");
                    string[] entries = s.Split('@');
                    ServerGreeting = entries[0];
                    var entryList = new List<string>();
                    for (int i = 1; i < entries.Length; i++)
                        entryList.Add(entries[i]);
                    Capabilities = entryList.ToArray();
                }
            }
            else
            {
                response = SendCommand("HELO " + HelloName, 250);
                ServerGreeting = response.Response.ToString();
            }
            return text;
        }

        private SmtpResult SendNonPipelinedNative(MailMessage message, Stream source,
          string verb, System.Net.Mail.MailAddress senderAddress, System.Net.Mail.MailAddressCollection recipientAddresses)
        {
            SendSender(source, verb, senderAddress, recipientAddresses);
            string header = "DATA\r\n";
            // DATA is written without reading a reply; SendMail reads the 354 next.
            Connection.Write(header);
            long sent = SendMail(message, source, header);
            // recipientAddresses now holds only the addresses the server accepted.
            return new SmtpResult(recipientAddresses, sent);
        }

        private string GetBareSender(string verb, Stream source, System.Net.Mail.MailAddress senderAddress)
        {
            StringBuilder s = new StringBuilder();
            s.Append(verb);
            s.Append(" FROM:");
            IdnMapping m = new IdnMapping();
            string bareAddress = senderAddress.User + "@" + m.GetAscii(senderAddress.Host);
            s.Append('<' + bareAddress + '>');
            if (supports8bitMime)
                s.Append(" BODY=8BITMIME");
            if (supportsSize && source != null)
            {
                s.Append(" SIZE=");
                s.Append(source.Length);
            }
            if (supportsDsn && source != null && DeliveryStatusNotification.Options != System.Net.Mail.DeliveryNotificationOptions.None)
            {
                s.Append(" RET=");
                if (DeliveryStatusNotification.ReturnMessage)
                {
                    s.Append("FULL");
                }
                else
                {
                    s.Append("HDRS");
                }
                if (DeliveryStatusNotification.EnvelopeID.Length > 0)
                {
                    s.Append(" ENVID=");
                    s.Append(DeliveryStatusNotification.EnvelopeID);
                }
            }
            return s.ToString();
        }

        private string GetNotifyOptions()
        {
            // Maps Options to a NOTIFY value. Never alone gives "NEVER"; otherwise failure,
            // success and delay are joined by commas in that order, so OnFailure|Delay gives
            // "FAILURE,DELAY". If nothing matches, as with None, it throws; GetRecipient calls it
            // only when Options is not None.
            StringBuilder notify = new StringBuilder();
            if (DeliveryStatusNotification.Options == System.Net.Mail.DeliveryNotificationOptions.Never)
                return "NEVER";
            if ((DeliveryStatusNotification.Options & System.Net.Mail.DeliveryNotificationOptions.OnFailure) != 0)
                notify.Append("FAILURE");
            if ((DeliveryStatusNotification.Options & System.Net.Mail.DeliveryNotificationOptions.OnSuccess) != 0)
            {
                if (notify.Length > 0)
                    notify.Append(",");
                notify.Append("SUCCESS");
            }
            if ((DeliveryStatusNotification.Options & System.Net.Mail.DeliveryNotificationOptions.Delay) != 0)
            {
                if (notify.Length > 0)
                    notify.Append(",");
                notify.Append("DELAY");
            }
            if (notify.Length == 0)
                throw new InvalidEnumArgumentException("",
                  (int)DeliveryStatusNotification.Options,
                  DeliveryStatusNotification.Options.GetType());
            return notify.ToString();
        }

        private string GetRecipient(System.Net.Mail.MailAddress recipient)
        {
            // Builds one RCPT TO line with a trailing CRLF, so it can be written on its own or
            // appended to a pipelined batch. With DSN support and Options other than None, it adds
            // NOTIFY and an ORCPT holding the IDN-converted address.
            StringBuilder s = new StringBuilder();
            s.Append("RCPT TO:");
            IdnMapping m = new IdnMapping();
            string bareAddress = recipient.User + "@" + m.GetAscii(recipient.Host);
            s.Append('<' + bareAddress + '>');
            if (supportsDsn && DeliveryStatusNotification.Options != System.Net.Mail.DeliveryNotificationOptions.None)
            {
                s.Append(" NOTIFY=");
                s.Append(GetNotifyOptions());
                s.Append(" ORCPT=rfc822;");
                s.Append(bareAddress);
            }
            s.Append("\r\n");
            return s.ToString();
        }

        private SmtpResult SendPipelinedNative(MailMessage message, Stream source,
          string verb, System.Net.Mail.MailAddress senderAddress, System.Net.Mail.MailAddressCollection recipientAddresses)
        {
            // The batch holds MAIL FROM, one RCPT TO per recipient, then DATA. SendCommand adds
            // the final CRLF and reads only the MAIL FROM reply, which must be 250.
            StringBuilder batch = new StringBuilder();
            batch.Append(GetBareSender(verb, source, senderAddress)).Append("\r\n");
            foreach (System.Net.Mail.MailAddress address in recipientAddresses)
            {
                batch.Append(GetRecipient(address));
            }
            batch.Append("DATA");
            SendCommand(batch.ToString(), 250);
            // The remaining replies arrive in command order: one per recipient, then 354 for DATA.
            // With two recipients, the replies 250, 550, 354 after MAIL FROM's 250 remove the
            // second address and let the body go. Each is read as one line.
            foreach (System.Net.Mail.MailAddress address in new List<System.Net.Mail.MailAddress>(recipientAddresses))
            {
                if (ReadResponseLine().Code / 100 != 2)
                    recipientAddresses.Remove(address);
            }
            CheckResponseLine(354, batch.ToString());
            long sent = SendData(message, source);
            CheckResponse(250, batch.ToString());
            return new SmtpResult(recipientAddresses, sent);
        }

        private SmtpResult SendNative(MailMessage message, Stream source, System.Net.Mail.MailAddress senderAddress,
          System.Net.Mail.MailAddressCollection recipientAddresses)
        {
            // The lock covers the whole exchange; SendCommand takes SyncRoot again, which the same
            // thread may re-enter.
            lock (SyncRoot)
            try
            {
                SmtpResult result = new SmtpResult(new System.Net.Mail.MailAddressCollection(), 0);
                // Normal path: one connection to the Session endpoint carries every recipient.
                if (SendDirectToMx == false)
                {
                    SayHello();
                    if (supportsPipelining && AutoPipeline)
                        result = SendPipelinedNative(message, source, "MAIL", senderAddress, recipientAddresses);
                    else
                        result = SendNonPipelinedNative(message, source, "MAIL", senderAddress, recipientAddresses);
                }
                else
                {
                    // Works on a copy so that the grouping does not empty the caller's collection.
                    System.Net.Mail.MailAddressCollection allRecipients = new System.Net.Mail.MailAddressCollection();
                    foreach (System.Net.Mail.MailAddress recipient in recipientAddresses)
                        allRecipients.Add(recipient);

                    do
                    {
                        System.Net.Mail.MailAddressCollection mxRecipients = new System.Net.Mail.MailAddressCollection();

                        // Each round handles one recipient domain on its own MX connection and
                        // merges that round's accepted recipients and byte count into result.
                        GetPrimaryMxEndPoint(senderAddress, allRecipients, mxRecipients);
                        SmtpResult localResult = null;

                        if (supportsPipelining && AutoPipeline)
                            localResult = SendPipelinedNative(message, source, "MAIL", senderAddress, mxRecipients);
                        else
                            localResult = SendNonPipelinedNative(message, source, "MAIL", senderAddress, mxRecipients);
                        foreach (System.Net.Mail.MailAddress address in localResult.Recipients)
                        {
                            result.Recipients.Add(address);
                        }
                        result.SetSentLength(localResult.SentLength + result.SentLength);
                        // The body must be readable again for the next domain: a MailMessage
                        // yields a fresh stream, and a raw stream is rewound when it is seekable.
                        if (message != null)
                            source = message.GetEncodingStream();
                        else if (source.CanSeek)
                            source.Position = 0;

                    } while (allRecipients.Count > 0);
                }
                return result;
            }
            catch
            {
                // Any failure closes the connection, so the next send reconnects through SayHello
                // rather than reusing a session in an unknown state.
                Connection.Close();
                throw;
            }
        }

//<include file='Documentation.xml' path='Class[@name="Smtp"]/Close/*'/>
        public void Close()
        {
            // QUIT is sent only when the connection is open, and everything after it is read until
            // the stream ends. Capabilities is cleared either way.
            if (Connection.State != ConnectionState.Closed)
            {
                SendCommand("QUIT");
                Connection.ReadToEnd();
            }
            Capabilities = new string[0];
        }

        internal CommandExchange SendCommand(string command)
        {
            CommandExchange response;
            lock (SyncRoot)
            {
                // Writing the command and reading its reply under one lock keeps another thread's
                // command from landing between them.
                Connection.Write(command + "\r\n");
                response = new CommandExchange(command, ReadResponse());
            }
            return response;
        }

        internal CommandExchange SendCommand(string command, int expected)
        {
            // Throws a ProtocolException when the reply code differs from expected.
            CommandExchange response = SendCommand(command);
            if (response.Response.Code != expected)
                ThrowProtocolError(response);
            return response;
        }

        private void InitializeComponent()
        {
            components = new Container();
        }

        protected override void Dispose(bool disposing)
        {
            lock (SyncRoot)
            {
                // Later calls return at once; base disposal runs only when disposing is true.
                if (isDisposed) return;
                if (disposing) base.Dispose(disposing);
                isDisposed = true;
            }
        }
    }
}
