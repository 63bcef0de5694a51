/*
 * Sends SUBSCRIBE for a mailbox and, on OK, marks it as subscribed; the server response is
 * returned in either case.
 */
using Briderix.Mail;

namespace ImapCommands
{
    internal class SubscribeCommand : MailboxCommand
    {
        // Methods
        public SubscribeCommand(Mailbox box) : base("SUBSCRIBE", box)
        {
        }

        protected override object InternalComplete()
        {
            if (base.Response.Status == ImapStatus.Ok)
            {
                base.TargetMailbox.Subscribed = true;
            }
            return base.Response;
        }
    }
}
