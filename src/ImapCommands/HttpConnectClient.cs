using System;
using Briderix.Mail;
using System.Text;

namespace ImapCommands
{
    internal class HttpConnectClient : ProxyConnector
    {
        public const int DefaultPort = 8080;

        public HttpConnectClient(Proxy proxy) : base(proxy) { }

        internal override void Connect(System.IO.Stream io, IPEndPoint ip, Encoding encode)
        {
            string pSend = "CONNECT " + ip.HostNameOrAddress + ":" + ip.Port + " HTTP/1.1\r\nHost: " + ip.HostNameOrAddress + ":" + ip.Port;

            if (proxySettings.Username.Length > 0)
            {
                pSend += "\r\nProxy-Authorization: Basic ";

                string auth = proxySettings.Username + ":" + proxySettings.Password;
                byte[] authbytes = encode.GetBytes(auth);
                string authb64 = Convert.ToBase64String(authbytes);
                pSend += authb64;
            }

            pSend += "\r\n\r\n";
            byte[] bSend = encode.GetBytes(pSend);
            io.Write(bSend, 0, bSend.Length);

            byte[] bRecv = new byte[1];
            string pRecv = String.Empty;
            while (!pRecv.EndsWith("\r\n\r\n")) 
            {
                if (io.Read(bRecv, 0, 1) == 0)
                {
                    break;
                }
                pRecv += encode.GetString(bRecv, 0, bRecv.Length);
            }

            try
            {
                if (pRecv.Substring(9, 3) != "200")
                {
                    throw new ProtocolException(String.Format(LocalizedStrings.LocalizeString("SocksException16"), pRecv));
                }
            }
            catch
            {
                throw new ProtocolException(String.Format(LocalizedStrings.LocalizeString("SocksException16"), pRecv));
            }
        }
    }
}
