using System;
using System.Net;
using System.Net.Sockets;
using System.Globalization;
using System.ComponentModel;

namespace Briderix.Mail
{
    /// <summary>
    /// Encapsulates a network endpoint as an IP address and a port number.
    /// </summary>
    [Serializable]
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public class IPEndPoint : System.Net.IPEndPoint
    {
        /// <summary>
        /// Range of ports that will be used if primary port not available.
        /// </summary>
        public int Range;

        string _hostNameOrAddress = String.Empty;

        /// <summary>
        /// Initializes a new instance of the <see cref="IPEndPoint"/> class with 
        /// any address and port 0.
        /// </summary>
        public IPEndPoint() : base(IPAddress.Any, 0)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="IPEndPoint"/> class with 
        /// the specified address family.
        /// </summary>
        /// <param name="addressFamily">One of the <see cref="AddressFamily"/> 
        /// values, specifying the addressing scheme of an address.</param>
        public IPEndPoint(AddressFamily addressFamily) : base(
            addressFamily == AddressFamily.InterNetwork ? IPAddress.Any : IPAddress.IPv6Any, 0)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="IPEndPoint"/> class with 
        /// the specified address and port number.
        /// </summary>
        /// <param name="address">The IP address of the endpoint.</param>
        /// <param name="port">The port number associated with the 
        /// <B>address</B>, or 0 to specify any available port.
        /// <B>port</B> is in host order.</param>
        public IPEndPoint(IPAddress address, int port) : base(address, port)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="IPEndPoint"/> class with 
        /// the specified address and port number.
        /// </summary>
        /// <param name="address">The IP address of the endpoint.</param>
        /// <param name="port">The port number associated with the 
        /// <B>address</B>, or 0 to specify any available port.
        /// <B>port</B> is in host order.</param>
        /// <param name="range">The port range.</param>
        public IPEndPoint(IPAddress address, int port, int range) : base(address, port)
        {
            // Range is only stored here; this type never reads it.
            Range = range;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="IPEndPoint"/> class with 
        /// the specified host and port number.
        /// </summary>
        /// <param name="hostNameOrAddress">The string representation of an IP address
        /// to convert.</param>
        public IPEndPoint(string hostNameOrAddress) : base(GetAddressFromString(
            hostNameOrAddress, AddressFamily.InterNetwork), 0)
        {
            // Resolved as IPv4, using the first IPv4 address DNS returns.
            _hostNameOrAddress = hostNameOrAddress;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="IPEndPoint"/> class with 
        /// the specified host and port number.
        /// </summary>
        /// <param name="hostNameOrAddress">The string representation of an IP address
        /// to convert.</param>
        /// <param name="port">The port number associated with the 
        /// <B>address</B>, or 0 to specify any available port.
        /// <B>port</B> is in host order.</param>
        public IPEndPoint(string hostNameOrAddress, int port)
            : base(GetAddressFromString(
                hostNameOrAddress, AddressFamily.InterNetwork), port)
        {
            _hostNameOrAddress = hostNameOrAddress;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="IPEndPoint"/> class with 
        /// the specified hostname and port number.
        /// </summary>
        /// <param name="hostNameOrAddress">The string representation of an IP address to convert.</param>
        /// <param name="addressFamily">Address Family.</param>
        /// <param name="port">The port number associated with the 
        /// <B>address</B>, or 0 to specify any available port.
        /// <B>port</B> is in host order.</param>
        public IPEndPoint(string hostNameOrAddress, AddressFamily addressFamily, int port)
            : base(GetAddressFromString(
                hostNameOrAddress, addressFamily), port)
        {
            _hostNameOrAddress = hostNameOrAddress;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="IPEndPoint"/> class with 
        /// the specified host, port number and port range.
        /// </summary>
        /// <param name="hostNameOrAddress">The string representation of an IP address to convert.</param>
        /// <param name="addressFamily">Address Family.</param>
        /// <param name="port">The port number associated with the 
        /// <B>address</B>, or 0 to specify any available port.
        /// <B>port</B> is in host order.</param>
        /// <param name="range">The port range.</param>
        public IPEndPoint(string hostNameOrAddress, AddressFamily addressFamily, int port, int range)
            : base(GetAddressFromString(
                hostNameOrAddress, addressFamily), port)
        {
            _hostNameOrAddress = hostNameOrAddress;
            Range = range;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="IPEndPoint"/> class with 
        /// the specified host, port number and port range.
        /// </summary>
        /// <param name="hostNameOrAddress">The string representation of an IP address to convert.</param>
        /// <param name="address">The IP address of the endpoint.</param>
        /// <param name="port">The port number associated with the 
        /// <B>address</B>, or 0 to specify any available port.
        /// <B>port</B> is in host order.</param>
        /// <param name="range">The port range.</param>
        public IPEndPoint(string hostNameOrAddress, string address, int port, int range)
            : base(IPAddress.Parse(address), port)
        {
            // The address is parsed directly, with no DNS lookup; the host string is stored as
            // given and never compared with the address.
            _hostNameOrAddress = hostNameOrAddress;
            Range = range;
        }

        #region Properties
        /// <summary>
        /// Gets or sets the HostName or IP Address string used to resolve IP endpoint.
        /// </summary>
        [Description("The string value that was resolved to create this IPEndPoint.")]
        [RefreshProperties(RefreshProperties.All)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public string HostNameOrAddress
        {
            get
            {
                return _hostNameOrAddress;
            }

            set
            {
                // Resolves before storing the string, so a failed lookup leaves both the address
                // and the string unchanged. The lookup uses the current address family.
                Address = GetAddressFromString(value, this.AddressFamily);
                _hostNameOrAddress = value;
            }
        }

        /// <summary>
        /// Gets or sets the Port property for the class. The Port is the <c>IPEndPoint</c>
        /// port number associated with the address.
        /// </summary>
        [Description("Gets or sets the port number of the endpoint.")]
        [DefaultValue(0)]
        [RefreshProperties(RefreshProperties.All)]
        public new int Port
        {
            get
            {
                return base.Port;
            }

            set
            {
                base.Port = value;
            }
        }

        /// <summary>
        /// Gets or sets the IP Address endpoint.
        /// </summary>
        [Description("Gets the address of the endpoint.")]
        public new IPAddress Address
        {
            get
            {
                return base.Address;
            }
            set
            {
                base.Address = value;
            }
        }

        #endregion
        #region Helper methods

        /// <summary>
        /// Returns a flag indicating whether the address differs from
        /// the default empty address. 
        /// </summary>
        /// <returns><b>true</b> if the address is not the default 
        /// empty address, otherwise <b>false</b>.</returns> 
        private bool ShouldSerializeAddress()
        {
            return !this.Address.Equals(new IPAddress(0));
        }

        /// <summary>
        /// Converts a hostname string to a valid IP address.
        /// </summary>
        /// <param name="hostNameOrAddress">A string representation of an IP address.</param>
        /// <param name="addressFamily">The AddressFamily.</param>
        /// <returns>The IP address.</returns>
        private static IPAddress GetAddressFromString(string hostNameOrAddress, AddressFamily addressFamily)
        {
            IPAddress parsed;
            // A literal IP address is returned without a DNS lookup, whatever family was
            // requested.
            if (IPAddress.TryParse(hostNameOrAddress, out parsed))
            {
                return parsed;
            }
            // IdnMapping.GetAscii rejects an empty string, so only non-empty names are converted
            // to their ASCII form before the lookup.
            if (!String.IsNullOrEmpty(hostNameOrAddress))
            {
                IdnMapping idn = new IdnMapping();
                hostNameOrAddress = idn.GetAscii(hostNameOrAddress);
            }

            IPAddress[] addresses = Dns.GetHostAddresses(hostNameOrAddress);

            foreach (IPAddress address in addresses)
            {
                if (address.AddressFamily == addressFamily)
                {
                    return address;
                }
            }

            // Thrown when DNS returns no address of the requested family, even if addresses of
            // other families exist.
            throw new SocketException((int)SocketError.HostNotFound);
        }

        #endregion
    }
}
