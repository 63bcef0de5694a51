/*
 * Creates a mailbox on the server, either under a parent or at the top level of the client's list.
 * The constructor builds the local Mailbox object and chooses which collection will receive it. On
 * OK, InternalComplete adds it, re-sorts the collection and returns it. On failure it returns null
 * and leaves the collection unchanged.
 */
using Briderix.Mail;
using System;

namespace ImapCommands
{
    internal class CreateCommand : MailboxCommand
    {
        // Fields
        private MailboxCollection targetCollection;

        // Methods
        public CreateCommand(string mailboxName, Mailbox parent, Imap imap) : base("CREATE", mailboxName, imap)
        {
            if (parent != null)
            {
                this.targetCollection = parent.Mailboxes;
                base.TargetMailbox = new Mailbox(parent);
            }
            else
            {
                // With no parent, the new mailbox belongs to the client's top-level collection.
                this.targetCollection = base.Client.Mailboxes;
                base.TargetMailbox = new Mailbox(base.Client);
            }
            base.TargetMailbox.PathName = mailboxName;
        }

        protected override string InternalToString()
        {
            return ("CREATE " + base.TargetMailbox.EncodedName);
        }

        protected override object InternalComplete()
        {
            if (base.Response.Status == ImapStatus.Ok)
            {
                this.targetCollection.Add(base.TargetMailbox);
                this.targetCollection.Sort();
                return base.TargetMailbox;
            }
            return null;
        }
    }
}
