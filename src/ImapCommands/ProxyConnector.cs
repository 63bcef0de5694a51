/*
 * Base for connectors that set up a proxy tunnel over an already open stream: each subclass
 * implements Connect with the stored settings and reads replies of known length through ReadFully.
 */
using System.IO;
using System.Text;
using Briderix.Mail;

namespace ImapCommands
{
    internal abstract class ProxyConnector
    {
        protected Proxy proxySettings;

        protected ProxyConnector(Proxy proxy)
        {
            proxySettings = proxy;
        }

        internal abstract void Connect(Stream io, IPEndPoint ip, Encoding encoding);

        /// <summary>
        /// Loops because Stream.Read may return fewer bytes than asked for. A return of 0 before
        /// the buffer is full means the stream ended, which is raised as a ProtocolException. On
        /// success the result always equals buffer.Length.
        /// </summary>
        protected static int ReadFully(Stream io, byte[] buffer)
        {
            int offset = 0;
            while (offset < buffer.Length)
            {
                int read = io.Read(buffer, offset, buffer.Length - offset);
                if (read == 0)
                    throw new ProtocolException();
                offset += read;
            }
            return offset;
        }
    }
}
