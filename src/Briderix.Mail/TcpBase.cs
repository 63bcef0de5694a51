using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using ImapCommands;

namespace Briderix.Mail
{
	/// <summary>
	/// Provides common operations and monitors the communication socket.
	/// </summary>
	public class TcpBase : SocketBase
	{
		/// <summary>
		/// Sits between NetworkStream and any SslStream. Bytes received through ReadAsync are
		/// queued here so that later reads pass them through the same stack.
		/// </summary>
		private QueuedReadStream queuedStream;
		/// <summary>
		/// This is the stream GetStream hands out. Its innerStream is switched between queuedStream
		/// and SslStream as SSL starts and stops.
		/// </summary>
		private TcpBaseStream tcpStream;
		private bool disposed = false;
		
		internal TcpBase()
		{
			// The options exist before any socket, so values set early are kept until a socket is
			// assigned.
			SocketOption = new TcpSocketOption(this);
		}
		
		/// <summary>
		/// Used for an already connected socket. A null session makes InitializeConnection skip the
		/// proxy handshake.
		/// </summary>
		internal TcpBase(Socket socket) : this()
		{
			Socket = socket;
			InitializeConnection(null);
		}
		
		/// <summary>
		/// The state argument is not passed on. Handlers receive empty EventArgs and must read
		/// State themselves.
		/// </summary>
		internal void RaiseStateChanged(ConnectionState state)
		{
			OnStateChanged(new EventArgs());
		}
		
		/// <summary>
		/// Marshals data, a message and user state to the Data event.
		/// </summary>
		/// <param name="data">The data instance.</param>
		/// <param name="message">The message passed with the data.</param>
		/// <param name="state">The user state passed with the data.</param>
		public void Marshal(Data data, string message, object state)
		{
			OnData(new DataEventArgs(data, message, state));
		}
		
		/// <summary>
		/// Raises the Data event.
		/// </summary>
		/// <param name="e">Arguments passed back to the initiating thread.</param>
		protected virtual void OnData(DataEventArgs e)
		{
			InvokeHandler(Data, e, true);
		}
		
		/// <summary>
		/// Occurs when a delegate passed to Marshal is executed.
		/// </summary>
		[Description("Raised when Marshal(Data, string, object) is used.")]
        [Category("Marshaled Data")]
		public event System.EventHandler<DataEventArgs> Data;
		
		/// <summary>
		/// Raises the StateChanged event.
		/// </summary>
		/// <param name="e">Arguments passed back to the initiating thread.</param>
		protected virtual void OnStateChanged(EventArgs e)
		{
			InvokeHandler(StateChanged, e, false);
		}

		/// <summary>
		/// Occurs when the value of the State property changes.
		/// </summary>
		[Category("Property Changed")]
		[Description("Raised when the value of the State property changes.")]
		public event EventHandler StateChanged;
        
		/// <summary>
		/// Raises the Log event.
		/// </summary>
		/// <param name="e">Arguments passed back to the initiating thread.</param>
		protected virtual void OnLog(DataEventArgs e)
		{
			// Empty data is not logged. The bytes are copied into a new array so handlers keep
			// them even if the caller reuses its buffer. For example, Offset 10 and Count 5 become
			// a 5-byte array at offset 0.
			if (Log != null && e.Data.Count > 0)
			{
			    byte[] buffer = new byte[e.Data.Count];
			    Array.Copy(e.Data.Buffer, e.Data.Offset, buffer, 0, e.Data.Count);
			    Data data = new Data(buffer, 0, e.Data.Count, e.Data.Encoding, e.Data.Delimiter, e.Data.Direction);
			    DataEventArgs args = new DataEventArgs(data, null, null);
			    InvokeHandler(Log, args, false);
	        }
		}
		
	    /// <summary>
	    /// Occurs when socket data is logged.
	    /// </summary>
		[Category("Marshaled Data")]
		[Description("Raised when data is read or written.")]
		public event System.EventHandler<DataEventArgs> Log;
		
		/// <summary>
		/// Gets the state of the socket.
		/// </summary>
		[Browsable(false)]
		public ConnectionState State
		{
			get {
				// An SslStream that has not finished authenticating still reports Connected.
				// Closed means NetworkStream is null, which Close sets.
				if (SslStream != null && SslStream.IsAuthenticated) {
					return ConnectionState.ConnectedAndSecure;
				}
				else {
					if (NetworkStream != null) {
						return ConnectionState.Connected;
					}
					else{
						return ConnectionState.Closed;
					}		
				}
			}
		}
		
		/// <summary>
		/// Authenticates as client.
		/// </summary>
		/// <param name="security">The ClientSecurity instance.</param>
		public void AuthenticateAsClient(ClientSecurity security)
		{
			// This wraps queuedStream, not tcpStream, because tcpStream will read through this
			// SslStream. Passing true leaves queuedStream open when SSL is shut down, so plain
			// traffic can continue on it.
			SslStream = new SslStream(queuedStream, true, security.ValidationCallback, security.SelectionCallback);
			SslStream.AuthenticateAsClient(security.TargetHost, security.Certificates, security.Protocols, security.CheckCertificateRevocation);
			// Reads and writes switch to SSL only after the handshake succeeds. A failed handshake
			// throws before this line.
			this.tcpStream.innerStream = SslStream;
			RaiseStateChanged(State);
		}

		/// <summary>
		/// Authenticates as server.
		/// </summary>
		/// <param name="security">The server ServerSecurity instance.</param>
		public void AuthenticateAsServer(ServerSecurity security)
		{		
			SslStream = new SslStream(queuedStream, true, security.ValidationCallback);	
			try	{
				SslStream.AuthenticateAsServer(security.Certificate, security.RequireClientCertificate, security.Protocols, security.CheckCertificateRevocation);
			}
			catch(ObjectDisposedException ex){
				// A disposed stream during the handshake means the connection was closed
				// underneath it.
				throw new Exception("Connection aborted prior to authentication.", ex);
			}
			this.tcpStream.innerStream = SslStream;
			RaiseStateChanged(State);
		}

		/// <summary>
		/// Gets the date and time when the connection was established.
		/// </summary>
		[Browsable(false)]
		public DateTime ConnectTime {
			get; private set;
		}
	
		/// <summary>
		/// Gets the date and time when the Close method was called.
		/// </summary>
		[Browsable(false)]
		public DateTime CloseTime {
			get; private set;
		}
		
		/// <summary>
		/// Gets the NetworkStream.
		/// </summary>
		[Browsable(false)]
		public NetworkStream NetworkStream {
			get; private set;
		}
		
		/// <summary>
		/// Gets the RemoteEndPoint.
		/// </summary>
		[Browsable(false)]
		public System.Net.IPEndPoint RemoteEndPoint {
			get; private set;
		}
	
		/// <summary>
		/// Gets or sets the socket option.
		/// </summary>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		[Description("Exerts fine control over socket operation.")]
		public TcpSocketOption SocketOption {
			get; set;
		}

		/// <summary>
		/// Gets the SslStream.
		/// </summary>
		[Browsable(false)]
		public SslStream SslStream {
			get; private set;
		}

        /// <summary>
        /// Shuts down the SSL layer and resumes communication over the unsecured stream.
        /// </summary>
		public void ShutdownSsl()
		{
			// Assumes SslStream is set; Close checks this before calling. Flushing first sends any
			// buffered encrypted data before the SSL layer closes.
			SslStream.Flush();
			SslStream.Close();
			SslStream = null;
			tcpStream.innerStream = queuedStream;
            RaiseStateChanged(State);
		}
		
		#region TCP specific methods applicable to client and server implementations.
		
		/// <summary>
		/// Starts a synchronous connection request.
		/// </summary>
		/// <param name="session">The TcpSession instance.</param>
		public void Connect(TcpSession session)
		{
		    // A local endpoint whose address family differs from the remote one is replaced with
		    // one of the remote's family.
		    if (session.LocalEndPoint.AddressFamily != session.RemoteEndPoint.AddressFamily) {
                session.LocalEndPoint = new IPEndPoint(session.RemoteEndPoint.AddressFamily);
            }

            // This must come before ApplyOptions so the options work with this session's local
            // endpoint.
            SocketOption.localEndPoint = session.LocalEndPoint;

            if (session.Proxy.Type != ProxyType.None) {
                // Through a proxy, the socket's address family follows the proxy's address, since
                // the proxy is what gets dialed.
                Socket = new Socket(session.Proxy.RemoteEndPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            }
            else {
                Socket = new Socket(session.RemoteEndPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            }
            
            // This runs after the socket exists, because setters only reach a live socket, and
            // before Connect.
            SocketOption.ApplyOptions();
            
            if (session.Proxy.Type != ProxyType.None) {
                Socket.Connect(session.Proxy.RemoteEndPoint);
            }
            else {
                Socket.Connect(session.RemoteEndPoint);
            }
            
            InitializeConnection(session);
		}
		
		/// <summary>
		/// Starts the connection request.
		/// </summary>
		internal void InitializeConnection(TcpSession session)
		{			
			ConnectTime = DateTime.Now;
			// This is null if the socket's remote endpoint is not an IP endpoint.
			RemoteEndPoint = Socket.RemoteEndPoint as System.Net.IPEndPoint;
			NetworkStream = new NetworkStream(Socket);
			queuedStream = new QueuedReadStream(NetworkStream);
			SocketOption.ReceiveTimeout = SocketOption.ReceiveTimeout;
			// The proxy handshake below goes through this stream, so it has to exist first.
			tcpStream = new TcpBaseStream(this, queuedStream);

			if (session != null && session.Proxy.Type != ProxyType.None)
			{
				ProxyConnector proxy = null;
				switch (session.Proxy.Type) {

					case ProxyType.Http:
						proxy = new HttpConnectClient(session.Proxy);
						break;

					case ProxyType.Socks4:
						proxy = new Socks4Client(session.Proxy);
						break;

					case ProxyType.Socks5:
						proxy = new Socks5Client(session.Proxy);
						break;
				}
				
				// The proxy is told to open a tunnel to the real remote endpoint over the already
				// connected socket.
				proxy.Connect(GetStream(), session.RemoteEndPoint, Encoding);
			}

			// StateChanged is raised only after any proxy tunnel has been set up.
			RaiseStateChanged(State);
		}

        /// <summary>
        /// Closes the socket connection and allows for reuse of the Session instance.
        /// </summary>
		public virtual void Close() {
		    Close(false);
		}

        /// <summary>
        /// Closes then socket and releases all resources associated with the Session.
        /// </summary>
        public void Abort() {
		    Close(true);
		}
		
		/// <summary>
		/// Closes the socket gracefully, or aborts the connection if linger is true.
		/// </summary>
		/// <param name="linger">True to abort the connection, false to close it gracefully.</param>
		private void Close(bool linger)
		{
			// The lock makes concurrent or re-entrant closes safe. The first caller nulls Socket,
			// so later callers do nothing.
			lock (SyncRoot)	{
				if (Socket != null)
				{
				    CloseTime = DateTime.Now;
				    // SSL is closed first, while the socket can still carry its final flush.
				    if (SslStream != null) ShutdownSsl();

				    Socket s = Socket;
				    // With Socket null, TcpBaseStream reads return 0 and further Close calls exit
				    // early.
				    Socket = null;
				 
				    try {
				        // Shutdown errors, for example on an already broken connection, must not
				        // stop the socket from being closed.
				        s.Shutdown(SocketShutdown.Both);
				    } catch (Exception) {
				        // Ignore
				    }
				    
					// Linger enabled with a 0 timeout resets the connection at once and drops
					// unsent data. Linger disabled lets Close finish sending in the background.
					if (linger)	{
						LingerOption option = new LingerOption(true, 0);
						s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Linger, option);
						s.Close();
					}
					else{
						LingerOption option = new LingerOption(false, 0);
						s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Linger, option);
						s.Close();
					}
					
					NetworkStream = null;
					queuedStream = null;
			        tcpStream = null;
                    // State now reports Closed because NetworkStream is null.
                    RaiseStateChanged(State);
				}
			}
		}

        /// <summary>
        /// Gets the socket stream.
        /// </summary>
		public virtual Stream GetStream()
		{
            // This is null after Close.
            return tcpStream;
		}

		private int ReadFromStream(byte[] buffer, int offset, int count)
		{
			Stream stream = GetStream();
			if (stream == null) {
				// After Close this reports 0, which callers treat as end of data.
				return 0;
			}
			return stream.Read(buffer, offset, count);
		}

        /// <summary>
        /// Reads all bytes into buffer.
        /// </summary>
        /// <param name="buffer">The array to fill with data.</param>
        /// <param name="offset">An Integer value that specifies the offset in the buffer array to begin storing the data.</param>
        /// <param name="count">An Integer value that specifies the maximum amount of bytes to retrieve.</param>
        /// <returns>A Data instance.</returns>
		public Data Read(byte[] buffer, int offset, int count)
		{
			// count becomes the number of bytes actually read, so the Data covers only those
			// bytes. No bytes read yields null.
			count = ReadFromStream(buffer, offset, count);
			
			if (count > 0)
			{
				Data data = new Data(buffer, offset, count, Encoding);
				OnLog(new DataEventArgs(data, null, null));
				return data;
			}

			return null;
		}

        /// <summary>
        /// Reads all bytes into buffer.
        /// </summary>
        /// <param name="buffer">The array to fill with data.</param>
        /// <returns>A Data instance.</returns>
        public Data Read(byte[] buffer)
        {
            return Read(buffer, 0, buffer.Length);
        }

        /// <summary>
        /// Reads data up to and including the delimiter.
        /// </summary>
        /// <param name="delimiter">A string value that specifies a data terminating sequence.</param>
        /// <returns>A Data instance.</returns>
        public Data ReadToDelimiter(string delimiter)
        {
            // The delimiter is encoded with the same Encoding as the data it has to match.
            return ReadToDelimiter(Encoding.GetBytes(delimiter));
        }

        /// <summary>
        /// Reads data up to and including the delimiter.
        /// </summary>
        /// <param name="delimiter">A string byte array that specifies a data terminating sequence.</param>
        /// <returns>A Data instance.</returns>
        public Data ReadToDelimiter(byte[] delimiter)
        {
            List<byte[]> delimiters = new List<byte[]>();
            delimiters.Add(delimiter);
            return ReadToDelimiter(delimiters);
        }

        /// <summary>
        /// Reads data up to and including the delimiter.
        /// </summary>
        /// <param name="delimiters">A string array that specifies a data terminating sequence.</param>
        /// <returns>A Data instance.</returns>
        public Data ReadToDelimiter(string[] delimiters)
        {
            List<byte[]> delimiterArray = new List<byte[]>();
            foreach (string delimiter in delimiters)
            {
                delimiterArray.Add(Encoding.GetBytes(delimiter));
            }
            return ReadToDelimiter(delimiterArray);
        }

        /// <summary>
        /// Reads data up to and including the delimiter.
        /// </summary>
        /// <param name="delimiters">A string byte array that specifies a data terminating sequence.</param>
        /// <returns>A Data instance.</returns>
        public Data ReadToDelimiter(List<byte[]> delimiters)
        {
            // Reading one byte at a time consumes nothing beyond the delimiter, so the bytes after
            // it stay for the next read.
            using (MemoryStream stream = new MemoryStream())
            {
                try
                {
                    byte[] b = new byte[1];
                    int bytesRead = ReadFromStream(b, 0, 1);

                    // A read of 0 means the connection ended before any delimiter appeared. The
                    // bytes read so far go into the DataException.
                    while (bytesRead != 0)
                    {
                        // write the next character to memory
                        stream.Write(b, 0, 1);

                        // check for delimiter
                        byte[] bytes = stream.GetBuffer();

                        foreach (byte[] delimiter in delimiters)
                        {
                            // The match is tested against the tail of what has been read so far.
                            // For "\r\n" and the input "OK\r\n", the fourth byte completes it and
                            // all 4 bytes, delimiter included, are returned. The first delimiter
                            // in the list that matches wins. An empty delimiter never matches.
                            if (stream.Length >= delimiter.Length)
                            {
                                long m = stream.Length - delimiter.Length;

                                for (int n = 0; n < delimiter.Length; n++)
                                {
                                    if (bytes[m + n] != delimiter[n]) {
                                        break;
                                    }

                                    if (n == delimiter.Length - 1)
                                    {
                                        // delimiter found, stop, and return data
                                        Data data = new Data(stream.ToArray(), 0, (int) stream.Length, Encoding, delimiter, DataDirection.In);
                                        OnLog(new DataEventArgs(data, null, null));
                                        return data;
                                    }
                                }
                            }
                        }

                        // read the next character
                        bytesRead = ReadFromStream(b, 0, 1);
                    }

                    // socket was closed and no data read from socked
                    throw new DataException(new Data(stream.ToArray(), 0, (int) stream.Length, Encoding, null, DataDirection.In), LocalizedStrings.LocalizeString("ReadToDelimiterSocketClosed"), null);
                }
                catch (DataException)
                {
                    // DataException is rethrown as is, so the general handler below does not wrap
                    // it a second time.
                    throw;
                }
                catch (Exception ex)
                {
                    // Any other failure is wrapped together with the partial data.
                    throw new DataException(new Data(stream.ToArray(), 0, (int) stream.Length, Encoding, null, DataDirection.In), LocalizedStrings.LocalizeString("ReadToDelimiterInnerException"), ex);
                }
            }
        }

        /// <summary>
        /// Perform an asynchronous recieve operation.
        /// </summary>
        /// <param name="buffer">The array of type Byte that is the storage location for the received data.</param>
        /// <param name="offset">An Integer value that specifies the offset in the buffer array to begin storing the data.</param>
        /// <param name="count">An Integer value that specifies the maximum amount of bytes to retrieve.</param>
        /// <param name="worker">An object of type method that is called when receive operation completes.</param>
        /// <param name="state">An object containing state information for this request.</param>
        public void ReadAsync(byte[] buffer, int offset, int count, ReadAsyncCompleted worker, object state)
        {
            if (Socket == null) {
                throw new SocketException((int) SocketError.NotConnected);
            }

            SocketAsyncEventArgs args = new SocketAsyncEventArgs();
            // AcceptSocket carries the socket to the handler. UserToken holds the worker at index
            // 0 and the state at index 1.
            args.AcceptSocket = Socket;
            args.SetBuffer(buffer, offset, count);
            args.UserToken = new object[]{worker, state};
            args.Completed += new EventHandler<SocketAsyncEventArgs>(OnReceiveCompleted);

            // A false return means the receive finished synchronously. Completed is not raised
            // then, so the handler is called here.
            if (!args.AcceptSocket.ReceiveAsync(args)) {
                OnReceiveCompleted(this, args);
            }
        }

        private void OnReceiveCompleted(object sender, SocketAsyncEventArgs e)
        {
            try
            {
                if (e.SocketError == SocketError.Success)
                {
                    ReadAsyncCompleted worker = ((object[])e.UserToken)[0] as ReadAsyncCompleted;
                    object state = ((object[])e.UserToken)[1];

                    // Bytes received directly on the socket skip the stream stack. Queuing them
                    // lets Read pass them through the current inner stream, plain or SSL, and
                    // raise Log.
                    queuedStream.Queue(e.Buffer, e.Offset, e.BytesTransferred);
                    Data data = Read(e.Buffer, e.Offset, e.Count);

                    worker(this, data, state);
                    e.Dispose();
                }
                else
                {
                    // Any socket error closes the connection. OperationAborted is not reported,
                    // because it is the error raised when the socket is closed while a receive is
                    // pending.
                    Close();
                    if (e.SocketError != SocketError.OperationAborted)
                    {
                        Marshal(new SocketException((int) e.SocketError));
                    }
                }
            }
            catch (Exception ex)
            {
                // This can run on an I/O thread with no caller to catch, so errors go to Marshal
                // instead of being thrown.
                Marshal(ex);
            }
        }

        /// <summary>
        /// Reads a fixed number of bytes.
        /// </summary>
        /// <param name="buffer">The array to fill with data.</param>
        /// <param name="offset">An Integer value that specifies the offset in the buffer array to begin storing the data.</param>
        /// <param name="count">An Integer value that specifies the maximum amount of bytes to retrieve.</param>
        /// <returns>A Data instance.</returns>
        public Data ReadToCount(byte[] buffer, int offset, int count)
        {
            int bytesLeft = count;

            try
            {
                int currentOffset = offset;
                int bytesRead = ReadFromStream(buffer, currentOffset, bytesLeft);

                bytesLeft -= bytesRead;
                currentOffset += bytesRead;

                // Reading repeats until count bytes have arrived or the stream returns 0. For
                // count 100, reads of 60 then 40 succeed, while 60 then 0 throws with the 60 bytes
                // received.
                while (bytesRead != 0 && bytesLeft > 0)
                {
                    bytesRead = ReadFromStream(buffer, currentOffset, bytesLeft);
                    bytesLeft -= bytesRead;
                    currentOffset += bytesRead;
                }

                if (bytesLeft > 0) {
                    throw new DataException(new Data(buffer, offset, (count - bytesLeft)), LocalizedStrings.LocalizeString("ReadToCountSocketClosed"), null);
                }
                
                Data data = new Data(buffer, offset, count);
                OnLog(new DataEventArgs(data, null, null));
                return data;
            }
            catch(SystemException ex)
            {
                throw new DataException(new Data(buffer, offset, (count - bytesLeft)), LocalizedStrings.LocalizeString("ReadToCountInnerException"), ex);
            }
        }
        
        /// <summary>
        /// Reads available data.
        /// </summary>
        /// <returns>A Data instance, or null if no data was read.</returns>
        public Data ReadToEnd()
        {
            using (MemoryStream stream = new MemoryStream())
            {
                try
                {
                    byte[] buffer = new byte[1024];
                    int bytesRead = ReadFromStream(buffer, 0, buffer.Length);

                    // An immediate end of stream returns null, not empty Data.
                    if (bytesRead == 0) {
                        return null;
                    }

                    // This reads until the stream returns 0, so on a blocking socket it returns
                    // only when the peer closes or a read fails.
                    while (bytesRead != 0)
                    {
                        stream.Write(buffer, 0, bytesRead);
                        bytesRead = ReadFromStream(buffer, 0, buffer.Length);
                    }
                    
                    Data data = new Data(stream.ToArray(), 0, (int) stream.Length, Encoding);
        			OnLog(new DataEventArgs(data, null, null));
       				return data;
                }
                catch (Exception ex)
                {
                    throw new DataException(new Data(stream.ToArray(), 0, (int) stream.Length, Encoding), LocalizedStrings.LocalizeString("ReadToEndInnerException"), ex);
                }
            }
        }

        /// <summary>
        /// Sends a buffer of bytes.
        /// </summary>
        /// <param name="buffer">The array of type Byte that contains the data to send.</param>
        public void Write(byte[] buffer)
        {
            Write(buffer, 0, buffer.Length);
        }

        /// <summary>
        /// Sends a string.
        /// </summary>
        /// <param name="data">A String that contains the data to send.</param>
        public void Write(string data)
        {
            Write(Encoding.GetBytes(data));
        }

        /// <summary>
        /// Sends a fixed number of bytes.
        /// </summary>
        /// <param name="buffer">The array of type Byte that contains the data to send.</param>
        /// <param name="offset">An Integer value that specifies the offset in the buffer array to begin sending the data.</param>
        /// <param name="count">An Integer value that specifies the maximum amount of bytes to send.</param>
	    public void Write(byte[] buffer, int offset, int count)
        {
            if (Socket == null) {
                throw new SocketException((int) SocketError.NotConnected);
            }
            
            try {
                // Writing goes through tcpStream, so the data is encrypted while SSL is active.
                // Log receives the unencrypted bytes only after the write succeeds.
                GetStream().Write(buffer, offset, count);
                OnLog(new DataEventArgs(new Data(buffer, offset, count, Encoding, null, DataDirection.Out), null, null));
            }
	        catch (Exception) {
                // Any write failure closes the connection before the exception reaches the caller.
                Close(); throw;
            }
        }
	 
        /// <summary>
        /// Releases all resources used by the component.
        /// </summary>
        /// <param name="disposing">Whether managed resources should be disposed.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposed) return;

            if (disposing)
            {
                if (queuedStream != null)
                {
                    queuedStream.Dispose();
                }
                queuedStream = null;
    
                // SslStream is nulled before tcpStream is disposed. If disposal reaches
                // TcpBaseStream.Close, owner.Close then does not try to shut down an already
                // disposed SslStream.
                if (SslStream != null)
                {
                    SslStream.Dispose();
                }
                SslStream = null;
    
                if (NetworkStream != null)
                {
                    NetworkStream.Dispose();
                }
                NetworkStream = null;
                
                if (tcpStream != null)
                {
                    tcpStream.Dispose();
                }
                tcpStream = null;
            }
            
            base.Dispose(disposing);
            disposed = true;    
        }
		
		#endregion
	}
}

namespace ImapCommands
{   
    /// <summary>
    /// Routes end of stream and I/O errors into owner.Close, so State becomes Closed whenever
    /// reading or writing fails.
    /// </summary>
    internal class TcpBaseStream : StreamWrapper
    {     
        private readonly Briderix.Mail.TcpBase owner;
       
        internal TcpBaseStream(Briderix.Mail.TcpBase tcpBase, Stream stream) : base(stream)
        {
            owner = tcpBase;
        }
        
        public override int Read(byte[] buffer, int offset, int count)
        {
            // Once the owner has closed, reads report end of stream instead of touching disposed
            // streams.
            if (owner.Socket == null) {
                return 0;
            }
            
            int bytesRead = 0;

            try
            {
                bytesRead = innerStream.Read(buffer, offset, count);

                // 0 bytes means the peer closed the connection.
                if (bytesRead == 0) {
                    Close();
                }
    
                return bytesRead;
            }
            catch(Exception ex)
            {   if (ex.InnerException is SocketException)
                {
                    SocketException sex = ex.InnerException as SocketException;
                    
                    if (sex.SocketErrorCode == SocketError.TimedOut)
                    {
                        // For some reason, if Receive times out while large amounts of data pending, Receive will not
                        // timeout again. To remedy the issue the socket must be put back in blocking mode and Receive
                        // called again.
                        owner.Socket.Blocking = false;
                        // A timeout leaves the connection open and still rethrows, so the caller
                        // may try again.
                        owner.Socket.Blocking = true;
                    }
                    else
                    {
                        // An interrupted read looks like end of data to the caller, but the
                        // connection stays open.
                        if (sex.SocketErrorCode == SocketError.Interrupted) {
                            return 0;
                        }
                        
                        Close();
                    }
                }
                else {
                    Close();
                }
    
    			throw;
    		}
        }
        
        public override void Write(byte[] buffer, int offset, int count)
        {
            try {
                innerStream.Write(buffer, offset, count);
            }
    		catch (Exception) {
                Close();
                throw;
            }
        }
        
        /// <summary>
        /// Closing this stream closes the whole connection, including the socket.
        /// </summary>
        public override void Close()
        {
            owner.Close();
        }
    }
}
