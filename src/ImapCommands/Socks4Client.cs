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

        internal override void Connect(System.IO.Stream io, IPEndPoint ip, Encoding encode)
        {
            byte[] bRecv = new byte[9 + proxySettings.Username.Length];
            int nSend = 0;

            bRecv[nSend++] = 0x04;
            bRecv[nSend++] = 0x01;
            bRecv[nSend++] = (byte)(ip.Port / 256);
            bRecv[nSend++] = (byte)(ip.Port % 256);

            byte[] ipbytes = ip.Address.GetAddressBytes();
            ipbytes.CopyTo(bRecv, nSend);
            nSend += 4;

            byte[] temp = encode.GetBytes(proxySettings.Username);
            for (int n = 0; n < temp.Length; n++)
            {
                bRecv[nSend++] = temp[n];
            }

            bRecv[nSend] = 0;

            io.Write(bRecv, 0, bRecv.Length);

            byte[] hostbytes = new byte[8];
            ReadFully(io, hostbytes);
            switch (hostbytes[1])
            {
                case 0x5B:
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
