using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;

namespace Briderix.Mail.Tests
{
    /// <summary>
    /// Where the servers that tests/servers.sh starts listen, and what the tests make for themselves.
    /// </summary>
    internal static class Servers
    {
        internal const string Host = "127.0.0.1";
        internal const int Socks = 10801;
        internal const int SocksLogin = 10802;
        internal const int Http = 18888;
        internal const int HttpLogin = 18889;
        internal const string ProxyUser = "proxyuser";
        internal const string ProxyPassword = "proxysecret";
        internal const int Smtp = 10025;
        internal const int Smtps = 10465;
        internal const int Pop = 10110;
        internal const int Pops = 10995;
        internal const int Imap = 10143;
        internal const int Imaps = 10993;
        internal const int Dns = 10053;
        internal const string Alice = "alice@example.test";
        internal const string Bob = "bob@second.test";

        /// <summary>
        /// The folder that tests/servers.sh runs the servers in.
        /// </summary>
        internal static readonly string RunDirectory = Environment.GetEnvironmentVariable("BRIDERIX_SERVERS") ?? "/tmp/briderix-servers";

        /// <summary>
        /// A session for a test user, that accepts the servers' self-signed certificate.
        /// </summary>
        internal static MailSession Session(int port, string user)
        {
            // Each test user's password is the user name followed by "pass"; Authenticates
            // restores "alicepass" by this rule.
            MailSession session = new MailSession { RemoteEndPoint = new IPEndPoint(Host, port), Username = user, Password = user + "pass" };
            // This returns true for every certificate and every error, so the servers' self-signed
            // certificate passes.
            session.Security.ValidationCallback = (sender, certificate, chain, errors) => true;
            return session;
        }

        /// <summary>
        /// Waits for the messages with the subject to be delivered into the user's maildir, and returns them.
        /// </summary>
        internal static string[] Delivered(string user, string subject, int count = 1)
        {
            string[] found = new string[0];
            // Polls at most 100 times, 100 ms apart, so about 10 seconds. If fewer than count
            // messages arrive, it returns what it found and does not throw.
            for (int i = 0; i < 100 && found.Length < count; i++)
            {
                Thread.Sleep(100);
                // Skips files in a "tmp" folder, which holds maildir deliveries still in progress,
                // and files named "dovecot…".
                found = Directory.GetFiles(Path.Combine(RunDirectory, "mail", user), "*", SearchOption.AllDirectories)
                    .Where(f => Path.GetFileName(Path.GetDirectoryName(f)) != "tmp" && !Path.GetFileName(f).StartsWith("dovecot"))
                    .Select(File.ReadAllText).Where(m => m.Contains("\nSubject: " + subject + "\n")).ToArray();
            }
            return found;
        }

        /// <summary>
        /// Removes every message and every mailbox but INBOX of the user, with doveadm.
        /// </summary>
        internal static void Empty(string user)
        {
            // Every doveadm call is given the dovecot.conf in the run directory.
            string doveadm = "-c " + Path.Combine(RunDirectory, "dovecot.conf") + " ";
            foreach (string mailbox in Run(RunDirectory, "doveadm", doveadm + "mailbox list -u " + user).Split('\n'))
            {
                // The split leaves an empty last entry. INBOX cannot be deleted, so its messages
                // are expunged below instead.
                if (mailbox.Length > 0 && mailbox != "INBOX")
                    Run(RunDirectory, "doveadm", doveadm + "mailbox delete -r -s -u " + user + " \"" + mailbox + "\"");
            }
            Run(RunDirectory, "doveadm", doveadm + "expunge -u " + user + " mailbox INBOX all");
        }

        /// <summary>
        /// Starts a listener on a free loopback port.
        /// </summary>
        internal static TcpListener Listen()
        {
            // Port 0 lets the system pick a free port. Port reads it back after Start.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            return listener;
        }

        internal static int Port(TcpListener listener)
        {
            return ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        }

        /// <summary>
        /// Makes a self-signed certificate with its private key, with openssl. With mine, Mono's certmgr puts it
        /// with its key into the current user's My store (X509Store.Add keeps no key on Mono), and it is returned
        /// without its key, so that no second copy of the key is made in this process. For some keys the store's copy
        /// comes back without its key, every time: that certificate is taken out of the store and another is made.
        /// </summary>
        internal static X509Certificate2 MakeCertificate(string subject, bool mine = false)
        {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            // -nodes leaves key.pem unencrypted, so the pkcs12 step can read it without a
            // passphrase.
            Run(dir, "openssl", "req -x509 -newkey rsa:2048 -nodes -days 2 -subj \"" + subject + "\" -keyout key.pem -out cert.pem");
            // The password "test" must match the one given to certmgr and to the X509Certificate2
            // constructor below.
            Run(dir, "openssl", "pkcs12 -export -in cert.pem -inkey key.pem -out cert.pfx -passout pass:test -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1");
            if (mine)
                Run(dir, "certmgr", "-add -c -p test My cert.pfx");
            // With mine, only cert.pem is loaded, so this object has no key. Otherwise the pfx is
            // loaded with its key, marked exportable.
            X509Certificate2 certificate = mine ? new X509Certificate2(Path.Combine(dir, "cert.pem")) : new X509Certificate2(Path.Combine(dir, "cert.pfx"), "test", X509KeyStorageFlags.Exportable);
            // The folder is deleted once the certificate is loaded, so the key files do not stay
            // on disk.
            Directory.Delete(dir, true);
            if (mine)
            {
                X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadWrite);
                // Looks at the copy in the store, found by thumbprint, which is not this object.
                bool hasKey = store.Certificates.Find(X509FindType.FindByThumbprint, certificate.Thumbprint, false)[0].HasPrivateKey;
                if (!hasKey)
                    store.Remove(certificate);
                store.Close();
                if (!hasKey)
                    return MakeCertificate(subject, true);
            }
            return certificate;
        }

        private static string Run(string dir, string program, string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo(program, arguments) { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (Process process = Process.Start(info))
            {
                // Standard error is read to its end and dropped. The exit code is not looked at;
                // only standard output is returned.
                string output = process.StandardOutput.ReadToEnd();
                process.StandardError.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }
    }
}
