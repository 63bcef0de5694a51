using Briderix.Mail;
using System;
using System.IO;

namespace ImapCommands
{
    internal class AppendCommand : MailboxCommand
    {
        // Fields
        protected ImapFlags flags;
        protected DateTime internalDate;
        protected Stream messageStream;

        // Methods
        public AppendCommand(MailMessage message, Mailbox box) : base("APPEND", box)
        {
            this.messageStream = message.GetEncodingStream();
            this.internalDate = DateTime.Now;
            this.flags = ImapFlags.None;
        }

        public AppendCommand(Stream message, Mailbox box, ImapFlags flags, DateTime dt) : base("APPEND", box)
        {
            this.messageStream = message;
            this.flags = flags;
            this.internalDate = dt;
        }

        protected override string InternalToString()
        {
            string format = "APPEND " + base.TargetMailbox.EncodedName;
            string str2 = "";
            if ((this.flags & ImapFlags.Answered) == ImapFlags.Answered)
            {
                if (str2.Length > 0)
                {
                    str2 = str2 + " ";
                }
                str2 = str2 + @"\Answered";
            }
            if ((this.flags & ImapFlags.Deleted) == ImapFlags.Deleted)
            {
                if (str2.Length > 0)
                {
                    str2 = str2 + " ";
                }
                str2 = str2 + @"\Deleted";
            }
            if ((this.flags & ImapFlags.Draft) == ImapFlags.Draft)
            {
                if (str2.Length > 0)
                {
                    str2 = str2 + " ";
                }
                str2 = str2 + @"\Draft";
            }
            if ((this.flags & ImapFlags.Flagged) == ImapFlags.Flagged)
            {
                if (str2.Length > 0)
                {
                    str2 = str2 + " ";
                }
                str2 = str2 + @"\Flagged";
            }
            if ((this.flags & ImapFlags.Seen) == ImapFlags.Seen)
            {
                if (str2.Length > 0)
                {
                    str2 = str2 + " ";
                }
                str2 = str2 + @"\Seen";
            }
            if (str2.Length > 0)
            {
                format = format + " (";
                format = format + str2 + ")";
            }
            format = format + " \"" + ImapParser.FormatDate(this.internalDate) + "\"";
            MemoryStream stream = new MemoryStream();
            byte[] buffer = new byte[0x400];
            for (int i = this.messageStream.Read(buffer, 0, buffer.Length); i > 0; i = this.messageStream.Read(buffer, 0, buffer.Length))
            {
                stream.Write(buffer, 0, i);
            }
            format = format + " {" + stream.Length + "}";
            stream.Position = 0L;
            this.messageStream = stream;
            return format;
        }

        public override bool ProcessData(ImapResponse data)
        {
            if (data.ResponseType != ImapResponseType.Continuation)
            {
                return false;
            }
            base.Client.Connection.Write((this.messageStream as MemoryStream).ToArray());
            base.Client.SendText("\r\n");
            return true;
        }

        protected override object InternalComplete()
        {
            if (base.Response.Status == ImapStatus.Ok)
            {
                return new ImapMessage(base.TargetMailbox);
            }
            return null;
        }
    }
}
