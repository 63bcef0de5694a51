using System;
using System.ComponentModel;
using System.Net.Sockets;

namespace Briderix.Mail
{
    /// <summary>
    /// A SocketOption specific to the TCP protocol.
    /// </summary>
    [Serializable]
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public class TcpSocketOption : SocketOption
    {
        private bool tmpBooleanOptionNoDelay = false;
        private bool tmpBooleanOptionOutOfBandInline = false;
        /// <summary>
        /// Milliseconds; these values are kept until a socket exists and ApplyOptions pushes them.
        /// </summary>
        private int tmpInt32OptionKeepAliveTime = 7200000;
        private int tmpInt32OptionKeepAliveInterval = 1000;
    
        internal TcpSocketOption(SocketBase socketBase) : base(socketBase)
        {
        }
    
        /// <summary>
        /// Gets or sets the connection idle time before TCP will begin sending keepalives.
        /// </summary>
        [DefaultValue(7200000)]
        [Description("The connection idle time in milliseconds before TCP will begin sending keepalives.")]
        public int KeepAliveTime
        {
            get { return tmpInt32OptionKeepAliveTime; }
            set
            {
                tmpInt32OptionKeepAliveTime = value;
                // Without a socket the value is only stored; ApplyOptions applies it once the
                // socket exists.
                if (owner.Socket != null)
                {
                    SetKeepAliveValues(owner.Socket);
                }
            }
        }

        /// <summary>
        /// Gets or sets the time between retransmission of keepalives once the KeepAliveTime has expired.
        /// </summary>
        [Description("The time in milliseconds between retransmission of keepalives once the KeepAliveTime has expired.")]
        [DefaultValue(1000)]
        public int KeepAliveInterval
        {
            get { return tmpInt32OptionKeepAliveInterval; }
            set
            {
                tmpInt32OptionKeepAliveInterval = value;
                if (owner.Socket != null)
                {
                    SetKeepAliveValues(owner.Socket);
                }
            }
        }
    
        /// <summary>
        /// Applies the keep alive values to the socket.
        /// </summary>
        /// <param name="socket">The socket.</param>
        private void SetKeepAliveValues(Socket socket)
        {
            // KeepAliveValues takes three 32-bit values (on/off, time, interval), 4 bytes each.
            byte[] inValue = new byte[12];

            uint[] inValues = new uint[3];
            // A zero time turns keepalive off; any other value turns it on. A negative value wraps
            // to a large unsigned number.
            inValues[0] = (uint) (tmpInt32OptionKeepAliveTime == 0 ? 0 : 1);
            inValues[1] = (uint) tmpInt32OptionKeepAliveTime;
            inValues[2] = (uint) tmpInt32OptionKeepAliveInterval;
            
            for (int i = 0; i < inValues.Length; i++)
            {
                // Lowest byte first whatever the host order, e.g. 7200000 = 0x006DDD00 becomes 00
                // DD 6D 00.
                inValue[i * 4 + 3] = (byte) ((inValues[i] >> 24) & 0xff);
                inValue[i * 4 + 2] = (byte) ((inValues[i] >> 16) & 0xff);
                inValue[i * 4 + 1] = (byte) ((inValues[i] >> 08) & 0xff);
                inValue[i * 4 + 0] = (byte) ((inValues[i] >> 00) & 0xff);
            }
            
            // The control returns 4 bytes, which are not used.
            byte[] outValue = BitConverter.GetBytes(0u);

            // Platforms without this control throw NotImplementedException; it is ignored and the
            // values stay stored.
            try
            {
                socket.IOControl(IOControlCode.KeepAliveValues, inValue, outValue);
            }
            
            catch (NotImplementedException)
            {
            }
        }
        
        /// <summary>
        /// Pushes all stored values to the current socket. A keepalive failure is held back so the
        /// other options and port binding still run, then rethrown.
        /// </summary>
        internal void ApplyOptions()
        {
            Exception ex = null;
        
            try {
                // Assigning the field to its own property runs the setter, which applies it to the
                // socket.
                KeepAliveTime = tmpInt32OptionKeepAliveTime;
            }
            catch (Exception ex2) {
                ex = ex2;
            }

            NoDelay = tmpBooleanOptionNoDelay;
            OutOfBandInline = tmpBooleanOptionOutOfBandInline;
            BindToAvailablePort();
            if (ex != null) {
                throw ex;
            }
        }
        
        /// <summary>
        /// Gets or sets a value the disables the use of Nagle's algorithm (batched together for efficiency) so that data is sent immediately.
        /// </summary>
        [DefaultValue(false)]
        [Description("Gets or sets a value the disables the use of Nagle's algorithm so that data is sent immediately.")]
        public bool NoDelay
        {
            get
            {
                // Once a socket exists, the live socket value is returned, not the stored one.
                if (owner.Socket != null) {
                    return Convert.ToBoolean(owner.Socket.GetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.NoDelay));
                }
                return tmpBooleanOptionNoDelay;
            }
            set
            {
                tmpBooleanOptionNoDelay = value;
                if (owner.Socket != null) {
                    // Convert.ToByte gives 1 for true and 0 for false.
                    owner.Socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.NoDelay, Convert.ToByte(tmpBooleanOptionNoDelay));
                }
            }
        }
    
        /// <summary>
        /// Gets or sets a value that indicates whether out-of-band (urgent) data will be read as normal in-line data.
        /// </summary>
        [Description("Gets or sets a value that indicates whether out-of-band (urgent) data will be read as normal in-line data.")]
        [DefaultValue(false)]
        public bool OutOfBandInline
        {
            get
            {
                if (owner.Socket != null) {
                    return Convert.ToBoolean(owner.Socket.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.OutOfBandInline));
                }
                return tmpBooleanOptionOutOfBandInline;
            }
            set
            {
                tmpBooleanOptionOutOfBandInline = value;
                if (owner.Socket != null) {
                    owner.Socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.OutOfBandInline, Convert.ToByte(tmpBooleanOptionOutOfBandInline));
                }
            }
        }
        
        /// <summary>
        /// Gets or sets the number of milliseconds that a socket Receive method will block before throwing a SocketException.
        /// </summary>
        /// <value>The number of milliseconds before receive times out.</value>
        [DefaultValue(10000)]
        [Description("Gets or sets the number of milliseconds that a socket Receive method will block before throwing a SocketException.")]
        public override int ReceiveTimeout
        {
            get { 
                return receiveTimeoutValue;
            }
            
            set {
                receiveTimeoutValue = value;
            
                // A zero or negative timeout means no timeout, so the stream gets -1 (infinite).
                if ((owner as TcpBase).NetworkStream != null) {
                    (owner as TcpBase).NetworkStream.ReadTimeout = (receiveTimeoutValue <= 0 ? -1 : receiveTimeoutValue);
                }
            }
        }
    }
}
