/*
 * Runs the MailRoundTrip example end to end against the test servers while capturing console
 * output. On the first run the licence check is passed, so the example must send a message, read
 * it back by POP3 and list it by IMAP. On the second run the check is switched off, so it must
 * exit with 1 and a licence message.
 */
using System;
using System.IO;
using Xunit;

namespace Briderix.Mail.Tests
{
    public class ExampleTests : LicensedTest
    {
        [Fact]
        public void ExampleRoundTripsAndStopsAtTheLicenceCheck()
        {
            Servers.Empty("alice");
            string[] args = { Servers.Host, Servers.Smtp.ToString(), Servers.Pop.ToString(), Servers.Imap.ToString(), Servers.Alice, "alicepass" };
            // Both writers are saved so the finally block can restore them even when an assertion
            // fails; otherwise later tests would keep writing into this StringWriter.
            TextWriter console = Console.Out, errors = Console.Error;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            Console.SetError(output);
            try
            {
                Assert.Equal(0, MailRoundTrip.Program.Main(args));
                Assert.Matches("POP3 read message 1 \\(\\d+ bytes\\): Hello from Briderix Mail\\.", output.ToString());
                Assert.Contains("IMAP INBOX 1: Round trip ", output.ToString());

                output.GetStringBuilder().Clear();
                // Clearing the flag makes the next Main run hit the licence check that the base
                // class had passed for the whole test run.
                Briderix.Common.LicenseManager.LicenseValidated = false;
                Assert.Equal(1, MailRoundTrip.Program.Main(args));
                Assert.StartsWith("'Briderix.Mail.Smtp, Briderix.Mail' does not have an entry in the project's licenses.licx file.", output.ToString());
            }
            finally
            {
                // Restoring the flag keeps later tests in the process behind the licence check.
                Briderix.Common.LicenseManager.LicenseValidated = true;
                Console.SetOut(console);
                Console.SetError(errors);
            }
        }
    }
}
