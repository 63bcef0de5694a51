/*
 * Opens a tunnel through an HTTP proxy. It writes a CONNECT request for the endpoint's host string
 * and port, with Basic credentials when a user name is set, then reads the reply headers and
 * throws ProtocolException unless the status is 200.
 */
using System;
using Briderix.Mail;
using System.Text;

namespace ImapCommands
{
    internal class HttpConnectClient : ProxyConnector
    {
        public const int DefaultPort = 8080;

        public HttpConnectClient(Proxy proxy) : base(proxy) { }

        internal override void Connect(System.IO.Stream io, IPEndPoint ip, Encoding encoding)
        {
            string request = "CONNECT " + ip.HostNameOrAddress + ":" + ip.Port + " HTTP/1.1\r\nHost: " + ip.HostNameOrAddress + ":" + ip.Port;

            if (proxySettings.Username.Length > 0)
            {
                request += "\r\nProxy-Authorization: Basic ";

                // Credentials are "username:password" in the caller's encoding, then Base64; "u"
                // and "p" give "dTpw".
                string auth = proxySettings.Username + ":" + proxySettings.Password;
                byte[] authbytes = encoding.GetBytes(auth);
                string authb64 = Convert.ToBase64String(authbytes);
                request += authb64;
            }

            request += "\r\n\r\n";
            byte[] requestBytes = encoding.GetBytes(request);
            io.Write(requestBytes, 0, requestBytes.Length);

            byte[] received = new byte[1];
            string response = String.Empty;
            // Reads one byte at a time up to the blank line ending the headers, so no byte after
            // the headers is taken from the stream; end of stream ends the loop early.
            while (!response.EndsWith("\r\n\r\n")) 
            {
                if (io.Read(received, 0, 1) == 0)
                {
                    break;
                }
                response += encoding.GetString(received, 0, received.Length);
            }

            try
            {
                // Characters 9 to 11 of "HTTP/1.1 200 ..." are the status code; a reply under 12
                // characters makes Substring throw, and the catch turns that into the same
                // exception.
                if (response.Substring(9, 3) != "200")
                {
                    throw new ProtocolException(String.Format(LocalizedStrings.LocalizeString("SocksException16"), response));
                }
            }
            catch
            {
                throw new ProtocolException(String.Format(LocalizedStrings.LocalizeString("SocksException16"), response));
            }
        }
    }
}
