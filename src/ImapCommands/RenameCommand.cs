using Briderix.Mail;
using System;

namespace ImapCommands
{
    internal class RenameCommand : MailboxCommand
    {
        // Fields
        private string newName;

        // Methods
        public RenameCommand(Mailbox box, string newName) : base("RENAME", box)
        {
            this.newName = newName;
        }

        internal override void Prepare()
        {
            base.Client.SelectedMailbox = null;
            base.Prepare();
        }

        protected override string InternalToString()
        {
            return ("RENAME " + base.TargetMailbox.EncodedName + " " + Command.QuoteName(base.Client.EncodeMailboxName(this.newName)));
        }

        protected override object InternalComplete()
        {
            if (base.Response.Status == ImapStatus.Ok)
            {
                if (base.TargetMailbox.ParentMailbox != null)
                {
                    int num = base.TargetMailbox.PathName.LastIndexOf(base.Client.Delimiter);
                    string str = "";
                    if (num == -1)
                    {
                        str = base.TargetMailbox.PathName;
                    }
                    else
                    {
                        str = base.TargetMailbox.PathName.Substring(0, num);
                    }
                    int num2 = this.newName.LastIndexOf(base.Client.Delimiter);
                    string str2 = "";
                    if (num2 == -1)
                    {
                        str2 = this.newName;
                    }
                    else
                    {
                        str2 = this.newName.Substring(0, num2);
                    }
                    if (str != str2)
                    {
                        base.TargetMailbox.ParentMailbox.Mailboxes.RemoveInternal(base.TargetMailbox);
                        base.TargetMailbox.ParentMailbox = null;
                    }
                }
                base.TargetMailbox.PathName = this.newName;
                return base.TargetMailbox;
            }
            return null;
        }
    }
}
