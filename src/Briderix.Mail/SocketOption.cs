using System;
using System.ComponentModel;
using System.Net.Sockets;
using System.Net;

namespace Briderix.Mail
{
    /// <summary>
    /// Provides options related to socket connection
    /// </summary>
    [Serializable]
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public class SocketOption
    {
        /// <summary>
        /// The socket to set options for.
        /// </summary>
        [NonSerialized]
        internal SocketBase owner;

        /// <summary>
        /// The send timeout.
        /// </summary>
        int _SendTimeout;

        /// <summary>
        /// The flag to determine whether or not only one socket binding is allowed to the same address.
        /// </summary>
        bool _ExclusiveAddressUse;

        /// <summary>
        /// The flag to determine whether or not multiple socket bindings to same address are allowed.
        /// </summary>
        bool _ReuseAddress;

        /// <summary>
        /// The receive timeout.
        /// </summary>
        internal int receiveTimeoutValue;

        /// <summary>
        /// The send buffer size.
        /// </summary>
        int _SendBufferSize = 8192;

        /// <summary>
        /// The receive buffer size.
        /// </summary>
        int _ReceiveBufferSize = 32768;

        /// <summary>
        /// The local endpoint to bind to.
        /// </summary>
        internal System.Net.IPEndPoint localEndPoint = new IPEndPoint();

        /// <summary>
        /// Initializes a new instance of the <see cref="SocketOption"/> class.
        /// </summary>
        /// <param name="socketBase">The socket base.</param>
        internal SocketOption(SocketBase socketBase)
        {
            // Each property writes its backing field and also the socket once owner.Socket exists.
            // Reads come from the socket when there is one. owner must not be null, because every
            // property dereferences it.
            this.owner = socketBase;
        }

        /// <summary>
        /// Applies the options to the socket and binds it to the first available local port.
        /// </summary>
        internal void BindToAvailablePort()
        {
            // Apply the stored values to the socket
            ReceiveBufferSize = _ReceiveBufferSize;
            // Re-assigning each stored value sends it through its setter to the socket, which must
            // already exist because Bind below uses it. This has to happen before Bind, since
            // ExclusiveAddressUse cannot be changed on a bound socket.
            SendTimeout = _SendTimeout;
            SendBufferSize = _SendBufferSize;
            ExclusiveAddressUse = _ExclusiveAddressUse;
            ReuseAddress = _ReuseAddress;
            // A timeout of 0, the initial stored value, lets blocking sends and receives wait
            // without limit.
            ReceiveTimeout = receiveTimeoutValue;
            
            // Ports from Port to Port + Range are tried in order. For example, Port 5000 and Range
            // 3 try 5000, 5001, 5002 and 5003. If the endpoint is not this namespace's IPEndPoint,
            // only Port itself is tried.
            int lastPort = localEndPoint.Port;
            if (localEndPoint is IPEndPoint)
            {
                // If specified, add Range to the last port
                lastPort += ((IPEndPoint)localEndPoint).Range;
            }

            // Set the Port used locally, if not available, set next port
            for (int i = localEndPoint.Port; i <= lastPort; i++)
            {
                try
                {
                    // Every attempt keeps the configured address and changes only the port.
                    owner.Socket.Bind(new System.Net.IPEndPoint(localEndPoint.Address,i));
                }
                catch (Exception)
                {
                    // Failures on earlier ports are swallowed. Only the exception from the last
                    // port reaches the caller, so earlier causes are lost.
                    if (i == lastPort)
                    {
                        throw;
                    }
                    continue;
                }
                // The first port that binds ends the search.
                break;
            }
        }

        #region Properties

        /// <summary>
        /// Gets a value indicating whether a <see cref="Socket"/> allows only one <b>Briderix IP</b>.
        /// End Point to be bound to a specific address.
        /// </summary>
        [Description("When set to true, forbids multiple socket bindings to the same address.")]
        [DefaultValue(false)]
        public bool ExclusiveAddressUse
        {
            get
            {
                // With a socket present this reports the socket's current setting rather than the
                // last value stored.
                if (owner.Socket != null)
                {
                    return owner.Socket.ExclusiveAddressUse;
                }
                else
                {
                    return _ExclusiveAddressUse;
                }
            }

            set
            {
                _ExclusiveAddressUse = value;
                if (owner.Socket != null)
                {
                    // The socket rejects this change once it is bound, so it has to be set before
                    // binding.
                    owner.Socket.ExclusiveAddressUse = value;
                }
            }
        }

        /// <summary>
        /// Gets or sets a value that specifies the size of the receive
        /// buffer of the <b>Briderix Socket</b>.
        /// </summary>		
        [Description("Gets or sets the size of the system receive buffer.")]
        [DefaultValue(32768)]
        public int ReceiveBufferSize
        {
            get
            {
                // Once a socket exists this returns what the socket reports, which need not equal
                // the value last assigned.
                if (owner.Socket != null)
                {
                    return (int)owner.Socket.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveBuffer);
                }
                else
                {
                    return _ReceiveBufferSize;
                }
            }

            set
            {
                _ReceiveBufferSize = value;
                if (owner.Socket != null)
                {
                    owner.Socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveBuffer, _ReceiveBufferSize);
                }
            }
        }

        /// <summary>
        /// Gets or sets a value that specifies the amount of time after which a synchronous receive
        /// call will time out. This is applicable for Blocking sockets.
        /// </summary>		
        [Description("Gets or sets the number of milliseconds that a socket Receive method will block before throwing a SocketException.")]
        [DefaultValue(6000)]
        // Reference: http://msdn.microsoft.com/en-us/library/system.net.sockets.socketoptionname.aspx
        public virtual int ReceiveTimeout
        {
            get
            {
                if (owner.Socket != null)
                {
                    return (int)owner.Socket.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout);
                }
                else
                {
                    return receiveTimeoutValue;
                }
            }

            set
            {
                receiveTimeoutValue = value;
                if (owner.Socket != null)
                {
                    // The value is in milliseconds. 0 or -1 means a receive never times out.
                    owner.Socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, receiveTimeoutValue);
                }
            }
        }

        /// <summary>
        /// Gets or sets a value that allows a <see cref="Socket"/> to be bound
        /// to an address that is already in use.
        /// </summary>
        [Description("When set to true, allows multiple socket bindings to the same address.")]
        [DefaultValue(false)]
        public bool ReuseAddress
        {
            get
            {
                if (owner.Socket != null)
                {
                    return (bool)owner.Socket.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress);
                }
                else
                {
                    return _ReuseAddress;
                }
            }

            set
            {
                _ReuseAddress = value;
                if (owner.Socket != null)
                {
                    owner.Socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, _ReuseAddress);
                }
            }
        }

        /// <summary>
        /// Gets or sets a value that specifies the size of the send
        /// buffer.
        /// </summary>		
        [Description("Gets or sets the size of the system send buffer.")]
        [DefaultValue(8192)]
        public int SendBufferSize
        {
            get
            {
                if (owner.Socket != null)
                {
                    return (int)owner.Socket.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendBuffer);
                }
                else
                {
                    return _SendBufferSize;
                }
            }

            set
            {
                _SendBufferSize = value;
                if (owner.Socket != null)
                {
                    owner.Socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendBuffer, _SendBufferSize);
                }
            }
        }

        /// <summary>
        /// Gets or sets a value that specifies the amount of time after which a synchronous send call
        /// will time out.
        /// </summary>
        [Description("Gets or sets the number of milliseconds that a socket Send method will block before throwing a SocketException.")]
        [DefaultValue(10000)]
        public int SendTimeout
        {
            get
            {
                if (owner.Socket != null)
                {
                    return (int)owner.Socket.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout);
                }
                else
                {
                    return _SendTimeout;
                }
            }

            set
            {
                _SendTimeout = value;
                if (owner.Socket != null)
                {
                    // The value is in milliseconds. 0 or -1 means a send never times out.
                    owner.Socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, _SendTimeout);
                }
            }
        }

        #endregion
    }
}
