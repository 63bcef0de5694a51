/*
 * Sends a message to the given address over SMTP, polls POP3 until a message with the same subject
 * appears, then lists the INBOX subjects over IMAP. Each protocol gets its own session built from
 * the same host and credentials. Main returns 2 for a wrong argument count, 1 for a
 * LicenseException and 0 after the IMAP listing. Any other exception is not caught here.
 */
using System;
using System.ComponentModel;
using System.Threading;
using Briderix.Mail;

namespace MailRoundTrip
{
    /// <summary>
    /// Sends a message with Smtp, reads it back with Pop, and lists the mailbox with Imap.
    /// Usage: MailRoundTrip host smtp-port pop-port imap-port user password  (user is the mail address)
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 6)
            {
                Console.Error.WriteLine("usage: MailRoundTrip host smtp-port pop-port imap-port user password");
                return 2;
            }
            // The lambda's argument is an index into args, not a port: session(2) reads the POP3
            // port from args[2]. A non-numeric port makes int.Parse throw a FormatException, which
            // is not caught below.
            Func<int, MailSession> session = port => new MailSession
            {
                RemoteEndPoint = new IPEndPoint(args[0], int.Parse(args[port])),
                Username = args[4],
                Password = args[5]
            };
            try
            {
                // The tick count makes the subject unique per run, so test messages left in the
                // mailbox by earlier runs do not match.
                string subject = "Round trip " + DateTime.Now.Ticks;
                Smtp smtp = new Smtp { Session = session(1) };
                SmtpResult result = smtp.Send(args[4], args[4], subject, "Hello from Briderix Mail.");
                smtp.Close();
                Console.WriteLine("Sent {0} bytes to {1}.", result.SentLength, result.Recipients);

                Pop pop = new Pop { Session = session(2) };
                // Polls up to 20 times and sleeps 500 ms after each miss, about 10 seconds at
                // most. Finding the message sets attempt to 20, which skips the sleep and ends the
                // loop.
                for (int attempt = 0; attempt < 20; attempt++)
                {
                    pop.Connect();
                    pop.Authenticate(true, true);
                    foreach (PopMessage message in pop.Messages)
                    {
                        message.Get();
                        if (message.Message.Subject == subject)
                        {
                            Console.WriteLine("POP3 read message {0} ({1} bytes): {2}", message.Id, message.Size, message.Message.Text);
                            attempt = 20;
                        }
                    }
                    pop.Close();
                    Thread.Sleep(attempt < 20 ? 500 : 0);
                }

                Imap imap = new Imap { Session = session(3) };
                imap.Connect();
                imap.Authenticate();
                foreach (ImapMessage message in imap.Mailboxes["INBOX"].Get())
                    Console.WriteLine("IMAP INBOX {0}: {1}", message.Id, message.Message.Subject);
                imap.Close();
                return 0;
            }
            catch (LicenseException ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
        }
    }
}
