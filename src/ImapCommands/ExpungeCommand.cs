/*
 * Permanently removes messages flagged as deleted from the selected mailbox, and can first flag
 * every message. When clearAll is set, Prepare runs a StoreCommand that adds \Deleted to all
 * messages in the mailbox. ProcessData collects each untagged EXPUNGE response, and
 * InternalComplete returns them as an array in arrival order.
 */
using Briderix.Mail;
using System.Collections.Generic;

namespace ImapCommands
{
    internal class ExpungeCommand : SelectMailboxCommand
    {
        // Fields
        private bool clearAll;
        private List<ImapResponse> expungeResponses;

        // Methods
        public ExpungeCommand(Mailbox box, bool clearAll) : base("EXPUNGE", box)
        {
            this.expungeResponses = new List<ImapResponse>();
            this.clearAll = clearAll;
        }

        internal override void Prepare()
        {
            base.Prepare();
            if (this.clearAll)
            {
                // The store is executed here, during Prepare, so the \Deleted flags are sent ahead
                // of the EXPUNGE itself.
                StoreCommand storeCommand = new StoreCommand(base.TargetMailbox.ToArray(), base.TargetMailbox, true, ImapFlags.Deleted);
                storeCommand.Execute();
            }
        }

        public override bool ProcessData(ImapResponse data)
        {
            // Only data responses whose operation is EXPUNGE are kept and reported as handled.
            if ((data.ResponseType == ImapResponseType.Data) && (data.Operation == "EXPUNGE"))
            {
                this.expungeResponses.Add(data);
                return true;
            }
            return false;
        }

        protected override object InternalComplete()
        {
            return this.expungeResponses.ToArray();
        }
    }
}
