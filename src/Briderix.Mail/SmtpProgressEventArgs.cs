/*
 * Progress data for an SMTP send: the base position, length and final flag, plus the message being
 * sent. Message is null when a raw encoded stream is sent.
 */
namespace Briderix.Mail
{
//<include file='Documentation.xml' path='Class[@name="SmtpProgressEventArgs"]/*'/>
    public class SmtpProgressEventArgs : ProgressEventArgs
    {
        MailMessage message;
//<include file='Documentation.xml' path='Class[@name="SmtpProgressEventArgs"]/Constructor1/*'/>
        internal SmtpProgressEventArgs(MailMessage message, long position, long length, bool final)
          : base(position, length, final)
        {
            this.message = message;
        }

//<include file='Documentation.xml' path='Class[@name="SmtpProgressEventArgs"]/Message/*'/>
        public MailMessage Message
        { get { return message; } }
    }
}
