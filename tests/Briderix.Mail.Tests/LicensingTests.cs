/*
 * Covers licensing from the outside. Every test class derives from LicensedTest, whose static
 * constructor sets the process-wide licence flag before any of its tests run.
 * LicensedClassesRefuseWithoutALicence clears that flag, expects each licensed constructor to
 * throw, and restores it in a finally block. KeysAreRefused checks ProductLicense's format and
 * verification errors and the missing developer licence. Parallel test runs are disabled for the
 * assembly because this flag, the console and environment variables that other tests change are
 * shared by the whole process.
 */
using System;
using System.ComponentModel;
using System.Text;
using App.Licensing;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Briderix.Mail.Tests
{
    /// <summary>
    /// Base of the tests that use licensed classes: they begin behind the licence check by their own call.
    /// </summary>
    public abstract class LicensedTest
    {
        /// <summary>
        /// Runs once, before any member of a derived test class is used, so every test starts with
        /// the licence check already passed.
        /// </summary>
        static LicensedTest()
        {
            Briderix.Common.LicenseManager.LicenseValidated = true;
        }
    }

    public class LicensingTests : LicensedTest
    {
        [Fact]
        public void LicensedClassesRefuseWithoutALicence()
        {
            // Constructors and types are paired by index, and each message must contain the type's
            // full name followed by ", Briderix.Mail".
            Func<object>[] constructors = { () => new ImapCommands.DnsClient(), () => new MailMessage(), () => new Smtp(), () => new Pop(), () => new Imap() };
            Type[] types = { typeof(ImapCommands.DnsClient), typeof(MailMessage), typeof(Smtp), typeof(Pop), typeof(Imap) };
            // Every constructor must now fail, and the finally block puts the flag back even when
            // one does not.
            Briderix.Common.LicenseManager.LicenseValidated = false;
            try
            {
                for (int i = 0; i < types.Length; i++)
                {
                    LicenseException error = Assert.Throws<LicenseException>(constructors[i]);
                    Assert.Contains(types[i].FullName + ", Briderix.Mail", error.Message);
                }
            }
            finally
            {
                Briderix.Common.LicenseManager.LicenseValidated = true;
            }
        }

        [Fact]
        public void KeysAreRefused()
        {
            Func<string, string> base64 = text => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
            string signature = "." + base64("signature");
            // A key without a '.' fails the decode step, and a payload naming another product
            // fails the field check. A well-formed key for this product passes both and then fails
            // verification.
            Assert.Throws<LicenseFormatException>(() => new ProductLicense("not a key"));
            Assert.Throws<LicenseFormatException>(() => new ProductLicense(base64("Other Product;0001;developer") + signature));
            Assert.Throws<LicenseVerificationException>(() => new ProductLicense(base64("Briderix Mail;0001;developer") + signature));
            Assert.Throws<LicenseNotFoundException>(() => new DeveloperLicense(typeof(TcpBase).Assembly));
        }
    }
}
