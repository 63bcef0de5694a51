/*
 * Renames a mailbox on the server and updates the local Mailbox object to match. Prepare clears
 * the client's selected mailbox before the base preparation. InternalToString sends the current
 * encoded name, then the new name encoded and quoted. On OK, InternalComplete detaches the mailbox
 * from its old parent if the parent path changed, then stores the new PathName.
 */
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
                // The parent path is the text before the last delimiter, and a name without a
                // delimiter is compared whole. Example with '/' as delimiter: "Work/Old" to
                // "Work/New" keeps the parent "Work". "Work/Old" to "Archive/Old" removes the
                // mailbox from Work's collection and sets ParentMailbox to null.
                if (base.TargetMailbox.ParentMailbox != null)
                {
                    int oldEnd = base.TargetMailbox.PathName.LastIndexOf(base.Client.Delimiter);
                    string oldParent = "";
                    if (oldEnd == -1)
                    {
                        oldParent = base.TargetMailbox.PathName;
                    }
                    else
                    {
                        oldParent = base.TargetMailbox.PathName.Substring(0, oldEnd);
                    }
                    int newEnd = this.newName.LastIndexOf(base.Client.Delimiter);
                    string newParent = "";
                    if (newEnd == -1)
                    {
                        newParent = this.newName;
                    }
                    else
                    {
                        newParent = this.newName.Substring(0, newEnd);
                    }
                    if (oldParent != newParent)
                    {
                        base.TargetMailbox.ParentMailbox.Mailboxes.RemoveInternal(base.TargetMailbox);
                        base.TargetMailbox.ParentMailbox = null;
                    }
                }
                // PathName is replaced only after the comparison, because the comparison reads the
                // old path.
                base.TargetMailbox.PathName = this.newName;
                return base.TargetMailbox;
            }
            return null;
        }
    }
}
