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
                int startIndex = data.Explanation.IndexOf("(");
                if (startIndex == -1)
                {
                    return false;
                }
                string propertiesStr = data.Explanation.Substring(startIndex);
                string str2 = Command.ExtractValue(propertiesStr, "MESSAGES");
                if (str2.Length > 0)
                {
                    int num = int.Parse(str2, Imap.GetInvariantFormat());
                    if (base.TargetMailbox.Count != num)
                    {
                        base.TargetMailbox.LoadMessageStubs(num);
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
