/*
 * Performs the SOCKS4 CONNECT handshake on a stream open to the proxy: one request with port, IPv4
 * address and user id, then a fixed 8-byte reply whose status decides whether Connect throws.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using Briderix.Mail;

namespace ImapCommands
{
    internal class Socks4Client : ProxyConnector
    {
        public const int DefaultPort = 1080;

        public Socks4Client(Proxy proxy) : base(proxy) { }

        internal override void Connect(System.IO.Stream io, IPEndPoint ip, Encoding encoding)
        {
            // Version, command, 2 port bytes, 4 address bytes, user id and a terminating zero: 9
            // plus the user name length.
            byte[] request = new byte[9 + proxySettings.Username.Length];
            int pos = 0;

            request[pos++] = 0x04;
            request[pos++] = 0x01;
            // High byte first; port 993 gives 3 and 225.
            request[pos++] = (byte)(ip.Port / 256);
            request[pos++] = (byte)(ip.Port % 256);

            // Only 4 address bytes are reserved, so an IPv4 address is expected.
            byte[] ipbytes = ip.Address.GetAddressBytes();
            ipbytes.CopyTo(request, pos);
            pos += 4;

            byte[] username = encoding.GetBytes(proxySettings.Username);
            for (int n = 0; n < username.Length; n++)
            {
                request[pos++] = username[n];
            }

            request[pos] = 0;

            io.Write(request, 0, request.Length);

            byte[] reply = new byte[8];
            ReadFully(io, reply);
            // The second reply byte is the status; 0x5A, or any value not listed, returns
            // normally.
            switch (reply[1])
            {
                case 0x5B:
                    // Discards everything until the proxy closes the stream, then throws.
                    do
                    {
                    } while (io.ReadByte() != -1);
                    throw new ProtocolException(LocalizedStrings.LocalizeString("SocksException1"));
                case 0x5C:
                    do
                    {
                    } while (io.ReadByte() != -1);
                    throw new ProtocolException(LocalizedStrings.LocalizeString("SocksException2"));
                case 0x5D:
                    do
                    {
                    } while (io.ReadByte() != -1);
                    throw new ProtocolException(LocalizedStrings.LocalizeString("SocksException3"));
                case 0x5A:
                    break;
            }
        }
    }
}
