/*
 * Outcome of a send: the recipients the server accepted and the number of body bytes written,
 * counted after dot-stuffing. In direct-to-MX mode Smtp starts it empty, adds each domain's
 * accepted recipients, and keeps a running byte total through SetSentLength.
 */
namespace Briderix.Mail {
//<include file='Documentation.xml' path='Class[@name="SmtpResult"]/*'/>
    public class SmtpResult {
        System.Net.Mail.MailAddressCollection recipients;
	    long sentLength;

//<include file='Documentation.xml' path='Class[@name="SmtpResult"]/Constructor1/*'/>
		internal SmtpResult(System.Net.Mail.MailAddressCollection recipients, long sentLength) {
            this.recipients = recipients;
            this.sentLength = sentLength;
        }

        internal void SetSentLength(long length)
        {
            sentLength = length;
        }

//<include file='Documentation.xml' path='Class[@name="SmtpResult"]/SentLength/*'/>
	    public long SentLength { get { return sentLength; } }

//<include file='Documentation.xml' path='Class[@name="SmtpResult"]/Recipients/*'/>
        public System.Net.Mail.MailAddressCollection Recipients { get { return recipients; } }

    }
}
