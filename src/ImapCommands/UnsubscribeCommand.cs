/*
 * Sends UNSUBSCRIBE for a mailbox and, on OK, marks it as not subscribed; the server response is
 * returned in either case.
 */
using Briderix.Mail;

namespace ImapCommands
{
    internal class UnsubscribeCommand : MailboxCommand
    {
        // Methods
        public UnsubscribeCommand(Mailbox box) : base("UNSUBSCRIBE", box)
        {
        }

        protected override object InternalComplete()
        {
            if (base.Response.Status == ImapStatus.Ok)
            {
                base.TargetMailbox.Subscribed = false;
            }
            return base.Response;
        }
    }
}
