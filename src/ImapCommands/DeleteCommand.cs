/*
 * Deletes a mailbox on the server. Prepare clears the client's selected mailbox before the base
 * preparation runs. On OK, the mailbox is removed from parentCollection through RemoveInternal,
 * and the server response is returned in every case.
 */
using Briderix.Mail;

namespace ImapCommands
{
    internal class DeleteCommand : MailboxCommand
    {
        // Fields
        private MailboxCollection parentCollection;

        // Methods
        public DeleteCommand(Mailbox box, MailboxCollection parent) : base("DELETE", box)
        {
            this.parentCollection = parent;
        }

        internal override void Prepare()
        {
            base.Client.SelectedMailbox = null;
            base.Prepare();
        }

        protected override object InternalComplete()
        {
            if (base.Response.Status == ImapStatus.Ok)
            {
                this.parentCollection.RemoveInternal(base.TargetMailbox);
            }
            return base.Response;
        }

        public MailboxCollection ParentCollection
        {
            get
            {
                return this.parentCollection;
            }
            set
            {
                this.parentCollection = value;
            }
        }
    }
}
