using Briderix.Mail;
using System;

namespace ImapCommands
{
    internal class CopyCommand : SelectMailboxCommand
    {
        // Fields
        private ImapMessage[] messageList;
        private Mailbox destinationMailbox;
        private bool isRange;

        // Methods
        public CopyCommand(Mailbox source, Mailbox target) : base("COPY", source)
        {
            this.destinationMailbox = target;
        }

        public CopyCommand(ImapMessage msg, Mailbox target) : base("COPY", msg.Mailbox)
        {
            this.destinationMailbox = target;
            this.messageList = new ImapMessage[] { msg };
        }

        public CopyCommand(ImapMessage start, ImapMessage end, Mailbox target) : base("COPY", start.Mailbox)
        {
            this.destinationMailbox = target;
            this.messageList = new ImapMessage[] { start, end };
            this.isRange = true;
        }

        public CopyCommand(ImapMessage[] msglist, Mailbox source, Mailbox target) : base("COPY", source)
        {
            this.messageList = msglist;
            this.destinationMailbox = target;
        }

        internal override void Prepare()
        {
            base.Prepare();
            if (base.TargetMailbox.Count <= 0)
            {
                throw new InvalidOperationException(LocalizedStrings.LocalizeString("MailboxEmpty"));
            }
        }

        protected override string InternalToString()
        {
            string str = "";
            if (AllHaveUids(this.messageList))
            {
                str = "UID ";
            }
            str = str + "COPY ";
            if (this.isRange)
            {
                if (AllHaveUids(this.messageList))
                {
                    str = str + this.messageList[0].Uid;
                    str = str + ":";
                    str = str + this.messageList[this.messageList.Length - 1].Uid;
                }
                else
                {
                    str = str + this.messageList[0].Id;
                    str = str + ":";
                    str = str + this.messageList[this.messageList.Length - 1].Id;
                }
            }
            else
            {
                str = str + GetMessageSet(this.messageList);
            }
            return (str + " " + this.destinationMailbox.EncodedName);
        }
    }
}
