/*
 * Builds an IMAP APPEND command that uploads a message into the target mailbox. InternalToString
 * writes the mailbox name, an optional flag list and the quoted internal date. It then reads the
 * whole message stream into memory so that the byte length can be stated as a "{n}" literal, and
 * that buffered stream replaces the original. When the server sends a continuation, ProcessData
 * writes the buffered bytes followed by CRLF. On OK completion the result is a new ImapMessage for
 * the target mailbox.
 */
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
            // A MailMessage is appended with its encoding stream, the current local time as
            // internal date, and no flags.
            this.messageStream = message.GetEncodingStream();
            this.internalDate = DateTime.Now;
            this.flags = ImapFlags.None;
        }

        public AppendCommand(Stream message, Mailbox box, ImapFlags flags, DateTime internalDate) : base("APPEND", box)
        {
            this.messageStream = message;
            this.flags = flags;
            this.internalDate = internalDate;
        }

        protected override string InternalToString()
        {
            string command = "APPEND " + base.TargetMailbox.EncodedName;
            string flagList = "";
            // Flags are listed in the fixed order Answered, Deleted, Draft, Flagged, Seen,
            // separated by spaces. Seen|Flagged gives "(\Flagged \Seen)", and with no flags the
            // parentheses are omitted.
            if ((this.flags & ImapFlags.Answered) == ImapFlags.Answered)
            {
                if (flagList.Length > 0)
                {
                    flagList = flagList + " ";
                }
                flagList = flagList + @"\Answered";
            }
            if ((this.flags & ImapFlags.Deleted) == ImapFlags.Deleted)
            {
                if (flagList.Length > 0)
                {
                    flagList = flagList + " ";
                }
                flagList = flagList + @"\Deleted";
            }
            if ((this.flags & ImapFlags.Draft) == ImapFlags.Draft)
            {
                if (flagList.Length > 0)
                {
                    flagList = flagList + " ";
                }
                flagList = flagList + @"\Draft";
            }
            if ((this.flags & ImapFlags.Flagged) == ImapFlags.Flagged)
            {
                if (flagList.Length > 0)
                {
                    flagList = flagList + " ";
                }
                flagList = flagList + @"\Flagged";
            }
            if ((this.flags & ImapFlags.Seen) == ImapFlags.Seen)
            {
                if (flagList.Length > 0)
                {
                    flagList = flagList + " ";
                }
                flagList = flagList + @"\Seen";
            }
            if (flagList.Length > 0)
            {
                command = command + " (";
                command = command + flagList + ")";
            }
            command = command + " \"" + ImapParser.FormatDate(this.internalDate) + "\"";
            // The message is copied in 1 KiB reads to learn its length before anything is sent.
            // Storing the MemoryStream back in messageStream is what lets ProcessData cast it, so
            // InternalToString must run first.
            MemoryStream stream = new MemoryStream();
            byte[] buffer = new byte[0x400];
            for (int i = this.messageStream.Read(buffer, 0, buffer.Length); i > 0; i = this.messageStream.Read(buffer, 0, buffer.Length))
            {
                stream.Write(buffer, 0, i);
            }
            command = command + " {" + stream.Length + "}";
            stream.Position = 0L;
            this.messageStream = stream;
            return command;
        }

        public override bool ProcessData(ImapResponse data)
        {
            // Responses other than a continuation are not handled here and return false.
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
