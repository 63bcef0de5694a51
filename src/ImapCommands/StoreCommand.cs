using Briderix.Mail;
using System;

namespace ImapCommands
{
    internal class StoreCommand : SelectMailboxCommand
    {
        // Fields
        private ImapMessage[] messageList;
        private bool setFlags;
        private ImapFlags flagsToChange;
        private bool isRange;
        private bool silent;

        // Methods
        public StoreCommand(ImapMessage message, bool set, ImapFlags flags) : base("STORE", message.Mailbox)
        {
            this.messageList = new ImapMessage[] { message };
            this.setFlags = set;
            this.flagsToChange = flags;
        }

        public StoreCommand(ImapMessage start, ImapMessage end, bool set, ImapFlags flags) : base("STORE", start.Mailbox)
        {
            this.messageList = new ImapMessage[] { start, end };
            this.setFlags = set;
            this.flagsToChange = flags;
            this.isRange = true;
        }

        public StoreCommand(ImapMessage[] msglist, Mailbox source, bool set, ImapFlags flags) : base("STORE", source)
        {
            this.messageList = msglist;
            this.setFlags = set;
            this.flagsToChange = flags;
        }

        internal override void Prepare()
        {
            if ((this.messageList != null) && (this.messageList.Length == 1))
            {
                base.Client.CurrentMessage = this.messageList[0];
            }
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
            str = str + "STORE ";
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
            if (this.setFlags)
            {
                str = str + " +";
            }
            else
            {
                str = str + " -";
            }
            str = str + "FLAGS";
            if (this.silent)
            {
                str = str + ".SILENT";
            }
            str = str + " (";
            string str2 = "";
            if ((this.flagsToChange & ImapFlags.Answered) == ImapFlags.Answered)
            {
                if (str2.Length > 0)
                {
                    str2 = str2 + " ";
                }
                str2 = str2 + "\\Answered";
            }
            if ((this.flagsToChange & ImapFlags.Deleted) == ImapFlags.Deleted)
            {
                if (str2.Length > 0)
                {
                    str2 = str2 + " ";
                }
                str2 = str2 + "\\Deleted";
            }
            if ((this.flagsToChange & ImapFlags.Draft) == ImapFlags.Draft)
            {
                if (str2.Length > 0)
                {
                    str2 = str2 + " ";
                }
                str2 = str2 + "\\Draft";
            }
            if ((this.flagsToChange & ImapFlags.Flagged) == ImapFlags.Flagged)
            {
                if (str2.Length > 0)
                {
                    str2 = str2 + " ";
                }
                str2 = str2 + "\\Flagged";
            }
            if ((this.flagsToChange & ImapFlags.Seen) == ImapFlags.Seen)
            {
                if (str2.Length > 0)
                {
                    str2 = str2 + " ";
                }
                str2 = str2 + "\\Seen";
            }
            if (str2.Length > 0)
            {
                str = str + str2;
            }
            str = str + ")";
            return base.Client.EncodeMailboxName(str);
        }

        public override bool ProcessData(ImapResponse data)
        {
            if ((data.ResponseType == ImapResponseType.Data) && (data.Operation == "FETCH"))
            {
                return true;
            }
            return false;
        }

        protected override object InternalComplete()
        {
            if (base.Client.CurrentMessage != null)
            {
                base.Client.CurrentMessage = null;
            }
            return base.Response;
        }

        public bool Silent
        {
            get
            {
                return this.silent;
            }
            set
            {
                this.silent = value;
            }
        }
    }
}
