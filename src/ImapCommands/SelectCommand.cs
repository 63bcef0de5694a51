/*
 * Opens a mailbox with SELECT, or with EXAMINE when select is false. Prepare remembers the
 * previously selected mailbox, refuses an unselectable target on SELECT, and makes the target the
 * client's CurrentMailbox before the command runs. A ProtocolException clears CurrentMailbox, and
 * a non-OK status restores the previous one. On OK, the path is taken from MailboxName and
 * writability from the response code.
 */
using Briderix.Mail;
using System;

namespace ImapCommands
{
    internal class SelectCommand : MailboxCommand
    {
        // Fields
        internal bool isSelect;
        internal Mailbox previousMailbox;

        // Methods
        public SelectCommand(string mailboxName, bool select, Imap imap) : base(select ? "SELECT" : "EXAMINE", mailboxName, imap)
        {
            this.isSelect = select;
        }

        public SelectCommand(string mailboxName, bool select, Imap imap, MailboxCollection boxes) : base(select ? "SELECT" : "EXAMINE", mailboxName, imap, boxes)
        {
            this.isSelect = select;
        }

        public SelectCommand(Mailbox box, bool select) : base(select ? "SELECT" : "EXAMINE", box)
        {
            // Resets the mailbox's first-unseen index to 0 before selection.
            box.FirstUnseenIndex = 0;
            this.isSelect = select;
        }

        internal override void Prepare()
        {
            this.previousMailbox = base.Client.SelectedMailbox;
            if (this.isSelect)
            {
                // Only SELECT checks Selectable; EXAMINE and a null target skip the check.
                if ((base.TargetMailbox != null) && !base.TargetMailbox.Selectable)
                {
                    throw new InvalidOperationException(LocalizedStrings.LocalizeString("MailboxUnselectable") + " " + base.TargetMailbox.PathName);
                }
            }
            base.Client.CurrentMailbox = base.TargetMailbox;
        }

        public override object InternalExecute()
        {
            try
            {
                return base.InternalExecute();
            }
            catch (ProtocolException)
            {
                // The bare throw rethrows the same exception with its stack trace after the
                // client's state is cleared.
                base.Client.CurrentMailbox = null;
                throw;
            }
        }

        public override bool ProcessData(ImapResponse data)
        {
            bool flag = false;
            if (data.ResponseType == ImapResponseType.Data)
            {
                string operation = data.Operation;
                // FLAGS, EXISTS and RECENT data are claimed, as are data responses carrying one of
                // the mailbox response codes below.
                if (((operation != null) && ((operation == "FLAGS") || (operation == "EXISTS"))) || (operation == "RECENT"))
                {
                    return true;
                }
                switch (data.Code)
                {
                    case ImapCode.PermanentFlags:
                    case ImapCode.ReadOnly:
                    case ImapCode.ReadWrite:
                    case ImapCode.UidNext:
                    case ImapCode.UidValidity:
                    case ImapCode.Unseen:
                        flag = true;
                        break;
                }
            }
            return flag;
        }

        protected override object InternalComplete()
        {
            if (base.Response.Status == ImapStatus.Ok)
            {
                base.TargetMailbox.PathName = this.MailboxName;
                // ReadOnly sets IsWritable to false and ReadWrite sets it to true; any other code
                // leaves IsWritable unchanged.
                if (base.Response.Code == ImapCode.ReadOnly)
                {
                    base.TargetMailbox.IsWritable = false;
                }
                if (base.Response.Code == ImapCode.ReadWrite)
                {
                    base.TargetMailbox.IsWritable = true;
                }
            }
            else
            {
                base.Client.CurrentMailbox = this.previousMailbox;
            }
            return base.Response;
        }
    }
}
