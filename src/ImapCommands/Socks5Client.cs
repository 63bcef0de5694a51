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

        internal override void Connect(System.IO.Stream io, IPEndPoint ip, Encoding encode)
        {
            byte[] bRecv;
            if (proxySettings.Username.Length > 0)
            {
                bRecv = new byte[4];
                bRecv[0] = 0x05;
                bRecv[1] = 0x02;
                bRecv[2] = 0x00;
                bRecv[3] = 0x02;
            }
            else
            {
                bRecv = new byte[3];
                bRecv[0] = 0x05;
                bRecv[1] = 0x01;
                bRecv[2] = 0x00;
            }

            io.Write(bRecv, 0, bRecv.Length);

            bRecv = new byte[2];
            ReadFully(io, bRecv);
            if (bRecv[1] == 0x00)
            {
                SendConnectRequest(io, ip, encode);
            }
            else if (bRecv[1] == 0x02)
            {
                byte[] bSend = new byte[3 + proxySettings.Username.Length + proxySettings.Password.Length];
                int nSend = 0;

                bSend[nSend++] = 0x01;

                byte[] username = encode.GetBytes(proxySettings.Username);
                bSend[nSend++] = (byte)username.Length;
                username.CopyTo(bSend, nSend);
                nSend += username.Length;

                byte[] password = encode.GetBytes(proxySettings.Password);
                bSend[nSend++] = (byte)password.Length;
                password.CopyTo(bSend, nSend);

                io.Write(bSend, 0, bSend.Length);
                io.Read(bSend, 0, bSend.Length);
                if (bSend[1] == 0x00)
                {
                    SendConnectRequest(io, ip, encode);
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

        void SendConnectRequest(System.IO.Stream io, IPEndPoint ip, Encoding encode)
        {
            int pos = 0;

            try
            {
                byte[] bSend;
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                    bSend = new byte[10]; //ipv4
                else
                    bSend = new byte[22]; //ipv6

                bSend[pos++] = 0x05;
                bSend[pos++] = 0x01;
                bSend[pos++] = 0x00;
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                    bSend[pos++] = (byte)0x01; //ipv4
                else
                    bSend[pos++] = (byte)0x04; //ipv6
                
                byte[] ipbytes = ip.Address.GetAddressBytes();
                ipbytes.CopyTo(bSend, pos);
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                    pos += 4; //ipv4
                else
                    pos += 16; //ipv6
                bSend[pos++] = (byte)(ip.Port / 256);
                bSend[pos++] = (byte)(ip.Port % 256);
                io.Write(bSend, 0, bSend.Length);
            }
            catch
            {
                pos = 0;
                byte[] bSend = new byte[ip.HostNameOrAddress.Length + 7];
                bSend[pos++] = 0x05;
                bSend[pos++] = 0x01;
                bSend[pos++] = 0x00;
                bSend[pos++] = 0x03;

                byte[] hostname = encode.GetBytes(ip.HostNameOrAddress);
                bSend[pos++] = (byte)hostname.Length;
                hostname.CopyTo(bSend, pos);
                pos += hostname.Length;

                bSend[pos++] = (byte)(ip.Port / 256);
                bSend[pos++] = (byte)(ip.Port % 256);
                io.Write(bSend, 0, bSend.Length);
            }

            byte[] bRecvHeader = new byte[4];
            int nRecv = ReadFully(io, bRecvHeader);

            switch (bRecvHeader[3])
            {
                case 0x01:
                    byte[] bIPv4 = new byte[6];
                    nRecv = ReadFully(io, bIPv4);
                    break;
                case 0x03:
                    byte[] bLen = new byte[1];
                    nRecv = ReadFully(io, bLen);
                    byte[] bDomain = new byte[bLen[0] + 2];
                    nRecv = ReadFully(io, bDomain);
                    break;
                case 0x04:
                    byte[] bIPv6 = new byte[18];
                    nRecv = ReadFully(io, bIPv6);
                    break;
            }

            if (nRecv > 0)
            {
                switch (bRecvHeader[1])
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
                        throw new ProtocolException(String.Format(LocalizedStrings.LocalizeString("SocksException15"), bRecvHeader[1].ToString()));
                }
            }
        }
    }
}
