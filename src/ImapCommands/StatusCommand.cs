/*
 * Asks the server for a mailbox's MESSAGES, RECENT, UIDNEXT, UIDVALIDITY and UNSEEN values.
 * ProcessData uses only the MESSAGES count, reloading message stubs when it differs from the local
 * count. InternalComplete returns the mailbox on OK and null otherwise.
 */
using Briderix.Mail;
using System;

namespace ImapCommands
{
    internal class StatusCommand : MailboxCommand
    {
        // Methods
        public StatusCommand(Mailbox box) : base("STATUS", box)
        {
        }

        protected override string InternalToString()
        {
            return ("STATUS " + base.TargetMailbox.EncodedName + " (MESSAGES RECENT UIDNEXT UIDVALIDITY UNSEEN)");
        }

        public override bool ProcessData(ImapResponse data)
        {
            if (data.ResponseType == ImapResponseType.Data)
            {
                // Data without a parenthesised list is not claimed. Example: "INBOX (MESSAGES 12
                // RECENT 0 ...)" yields "12"; a local count of 10 triggers LoadMessageStubs(12),
                // while an equal count leaves the stubs as they are. An empty MESSAGES value
                // returns false.
                int startIndex = data.Explanation.IndexOf("(");
                if (startIndex == -1)
                {
                    return false;
                }
                string properties = data.Explanation.Substring(startIndex);
                string messages = Command.ExtractValue(properties, "MESSAGES");
                if (messages.Length > 0)
                {
                    int count = int.Parse(messages, Imap.GetInvariantFormat());
                    if (base.TargetMailbox.Count != count)
                    {
                        base.TargetMailbox.LoadMessageStubs(count);
                    }
                    return true;
                }
            }
            return false;
        }

        protected override object InternalComplete()
        {
            if (base.Response.Status == ImapStatus.Ok)
            {
                return base.TargetMailbox;
            }
            return null;
        }
    }
}
