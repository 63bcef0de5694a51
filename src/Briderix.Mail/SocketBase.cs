using System;
using System.ComponentModel;
using System.Net.Sockets;

namespace Briderix.Mail
{
    /// <summary>
    /// Encapsulates properties related to a socket communication
    /// </summary>
    public class SocketBase : ComponentBase
    {
        /// <summary>
        /// A repeated Dispose returns early, so the socket is closed and base.Dispose runs at most
        /// once.
        /// </summary>
        private bool disposed;

        /// <summary>
        /// Initializes a new instance of the <see cref="SocketBase"/> class.
        /// </summary>
        internal SocketBase()
        {
        }

        #region Properties

        /// <summary>
        /// The socket.
        /// </summary>
        [Browsable(false)]
        public Socket Socket { get; internal set; }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Releases the unmanaged resources used by the <see cref="SocketBase"/>
        /// and optionally releases the managed resources.
        /// </summary>
        /// <param name="disposing"><c>true</c> to release both managed and unmanaged 
        /// resources; <c>false</c> to release only unmanaged resources.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposed)
            {
                return;
            }

            // The socket is closed only when called from Dispose, not when disposing is false.
            if (disposing)
            {
                if (Socket != null)
                {
                    Socket.Close();
                }
            }

            base.Dispose(disposing);
            disposed = true;
        }
        #endregion
    }
}
