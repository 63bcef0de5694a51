/*
 * Performs the SOCKS5 handshake on a stream open to the proxy. Connect offers no authentication,
 * plus username/password when a user name is set, and follows the method the proxy picks: after
 * the credential exchange if asked, SendConnectRequest requests the target by address or, failing
 * that, by host name. It then reads the whole variable-length reply and throws ProtocolException
 * for every status but success.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using Briderix.Mail;

namespace ImapCommands
{
    internal class Socks5Client : ProxyConnector
    {
        public const int DefaultPort = 1080;

        public Socks5Client(Proxy proxy) : base(proxy) { }

        internal override void Connect(System.IO.Stream io, IPEndPoint ip, Encoding encoding)
        {
            byte[] buffer;
            // Greeting: version 5, the method count, then method codes, 0x00 for none and 0x02 for
            // username/password.
            if (proxySettings.Username.Length > 0)
            {
                buffer = new byte[4];
                buffer[0] = 0x05;
                buffer[1] = 0x02;
                buffer[2] = 0x00;
                buffer[3] = 0x02;
            }
            else
            {
                buffer = new byte[3];
                buffer[0] = 0x05;
                buffer[1] = 0x01;
                buffer[2] = 0x00;
            }

            io.Write(buffer, 0, buffer.Length);

            buffer = new byte[2];
            // The reply holds the version and the chosen method.
            ReadFully(io, buffer);
            if (buffer[1] == 0x00)
            {
                SendConnectRequest(io, ip, encoding);
            }
            else if (buffer[1] == 0x02)
            {
                // Version 1, name length, name, password length, password; the size is both string
                // lengths plus three.
                byte[] request = new byte[3 + proxySettings.Username.Length + proxySettings.Password.Length];
                int pos = 0;

                request[pos++] = 0x01;

                byte[] username = encoding.GetBytes(proxySettings.Username);
                request[pos++] = (byte)username.Length;
                username.CopyTo(request, pos);
                pos += username.Length;

                byte[] password = encoding.GetBytes(proxySettings.Password);
                request[pos++] = (byte)password.Length;
                password.CopyTo(request, pos);

                io.Write(request, 0, request.Length);
                // The two-byte reply lands in the request buffer; its second byte is 0x00 on
                // success.
                io.Read(request, 0, request.Length);
                if (request[1] == 0x00)
                {
                    SendConnectRequest(io, ip, encoding);
                }
                else
                {
                    throw new ProtocolException(LocalizedStrings.LocalizeString("SocksException4"));
                }
            }
            else if (proxySettings.Username.Length == 0)
            {
                throw new ProtocolException(LocalizedStrings.LocalizeString("SocksException5"));
            }
            else
            {
                throw new ProtocolException(LocalizedStrings.LocalizeString("SocksException6"));
            }
        }

        void SendConnectRequest(System.IO.Stream io, IPEndPoint ip, Encoding encoding)
        {
            int pos = 0;

            // Version, command 0x01, reserved zero, address type, address, 2 port bytes: 10 bytes
            // for IPv4, 22 for IPv6.
            try
            {
                byte[] request;
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                    request = new byte[10]; //ipv4
                else
                    request = new byte[22]; //ipv6

                request[pos++] = 0x05;
                request[pos++] = 0x01;
                request[pos++] = 0x00;
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                    request[pos++] = 0x01; //ipv4
                else
                    request[pos++] = 0x04; //ipv6
                
                byte[] ipbytes = ip.Address.GetAddressBytes();
                ipbytes.CopyTo(request, pos);
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                    pos += 4; //ipv4
                else
                    pos += 16; //ipv6
                // High byte first; port 143 gives 0 and 143.
                request[pos++] = (byte)(ip.Port / 256);
                request[pos++] = (byte)(ip.Port % 256);
                io.Write(request, 0, request.Length);
            }
            catch
            {
                // Any exception while building or writing the address form leads here, where the
                // host name form with type 0x03 is sent instead.
                pos = 0;
                // 4 header bytes, 1 length byte and 2 port bytes: 7 plus the host length, so
                // "imap.test" gives 16.
                byte[] request = new byte[ip.HostNameOrAddress.Length + 7];
                request[pos++] = 0x05;
                request[pos++] = 0x01;
                request[pos++] = 0x00;
                request[pos++] = 0x03;

                byte[] hostname = encoding.GetBytes(ip.HostNameOrAddress);
                request[pos++] = (byte)hostname.Length;
                hostname.CopyTo(request, pos);
                pos += hostname.Length;

                request[pos++] = (byte)(ip.Port / 256);
                request[pos++] = (byte)(ip.Port % 256);
                io.Write(request, 0, request.Length);
            }

            // Version, status, reserved and address type; the type decides how many bound-address
            // bytes follow.
            byte[] reply = new byte[4];
            int read = ReadFully(io, reply);

            switch (reply[3])
            {
                // IPv4 is 4 address plus 2 port bytes, a domain is a length byte then that many
                // plus 2, IPv6 is 16 plus 2.
                case 0x01:
                    byte[] ipv4Address = new byte[6];
                    read = ReadFully(io, ipv4Address);
                    break;
                case 0x03:
                    byte[] domainLength = new byte[1];
                    read = ReadFully(io, domainLength);
                    // A length byte of 9 means 11 more bytes.
                    byte[] domain = new byte[domainLength[0] + 2];
                    read = ReadFully(io, domain);
                    break;
                case 0x04:
                    byte[] ipv6Address = new byte[18];
                    read = ReadFully(io, ipv6Address);
                    break;
            }

            // read holds the last ReadFully result, so the status is checked only when that read
            // reported bytes.
            if (read > 0)
            {
                // 0x00 returns normally; 0x01 to 0x08 each select their own message, and any other
                // code is placed in the message as a number.
                switch (reply[1])
                {
                    case 0x00:
                        break;
                    case 0x01:
                        throw new ProtocolException(LocalizedStrings.LocalizeString("SocksException7"));
                    case 0x02:
                        throw new ProtocolException(LocalizedStrings.LocalizeString("SocksException8"));
                    case 0x03:
                        throw new ProtocolException(LocalizedStrings.LocalizeString("SocksException9"));
                    case 0x04:
                        throw new ProtocolException(LocalizedStrings.LocalizeString("SocksException10"));
                    case 0x05:
                        throw new ProtocolException(LocalizedStrings.LocalizeString("SocksException11"));
                    case 0x06:
                        throw new ProtocolException(LocalizedStrings.LocalizeString("SocksException12"));
                    case 0x07:
                        throw new ProtocolException(LocalizedStrings.LocalizeString("SocksException13"));
                    case 0x08:
                        throw new ProtocolException(LocalizedStrings.LocalizeString("SocksException14"));
                    default:
                        throw new ProtocolException(String.Format(LocalizedStrings.LocalizeString("SocksException15"), reply[1].ToString()));
                }
            }
        }
    }
}
