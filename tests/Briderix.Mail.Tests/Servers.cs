using System.Diagnostics;
using System.IO;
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

        /// <summary>
        /// Starts a listener on a free loopback port.
        /// </summary>
        internal static TcpListener Listen()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            return listener;
        }

        internal static int Port(TcpListener listener)
        {
            return ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        }

        /// <summary>
        /// Makes a self-signed certificate with its private key, with openssl; with mine, Mono's certmgr
        /// also puts it with its key into the current user's My store (X509Store.Add keeps no key on Mono).
        /// </summary>
        internal static X509Certificate2 MakeCertificate(string subject, bool mine = false)
        {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            Run(dir, "openssl", "req -x509 -newkey rsa:2048 -nodes -days 2 -subj \"" + subject + "\" -keyout key.pem -out cert.pem");
            Run(dir, "openssl", "pkcs12 -export -in cert.pem -inkey key.pem -out cert.pfx -passout pass:test -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1");
            if (mine)
                Run(dir, "certmgr", "-add -c -p test My cert.pfx");
            X509Certificate2 certificate = new X509Certificate2(Path.Combine(dir, "cert.pfx"), "test", X509KeyStorageFlags.Exportable);
            Directory.Delete(dir, true);
            return certificate;
        }

        private static void Run(string dir, string program, string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo(program, arguments) { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (Process process = Process.Start(info))
            {
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
            }
        }
    }
}
