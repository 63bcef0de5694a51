/*
 * Holds a TCP connection and a session that describes the mail server and its security settings,
 * and gives both a default setup in the constructor. Client authentication is done on the
 * connection, with the session's security settings adjusted only for the length of that call.
 * Start queues a WaitCallback on the thread pool with its state packed in a one-element array, and
 * Execute unpacks that array to invoke it. Dispose releases the connection once, under a lock.
 */
using System;
using System.Threading;
using System.ComponentModel;

namespace Briderix.Mail
{

	public class MailBase : ComponentBase
	{
		internal const Int32 BufferSize = 0x3000;
		internal TcpBase connection = new TcpBase();
		Boolean disposed = false;

		public MailBase()
		{
			// Both timeouts are 10000 ms, so a stalled send or receive gives up after 10 seconds.
			connection.SocketOption.ReceiveTimeout = connection.SocketOption.SendTimeout = 10000;
			connection.Encoding = Part.EncodingMap["default"];
			this.Session = new MailSession();

			this.ServerGreeting = string.Empty;
			this.Capabilities = new String[0];
		}

		override protected void Dispose(Boolean disposing)
		{
			// The lock and the disposed flag make repeated or concurrent calls no-ops, and the
			// connection is released only on the managed (disposing) path.
			lock(this.SyncRoot) {
				if (disposed) 
					return;

				if (disposing) 
					connection.Dispose();

				base.Dispose(disposing);
				disposed = true;
			}
		}

		internal void AuthenticateClient()
		{
			// The caller's TargetHost is saved so that filling it in from the endpoint lasts only
			// for this call; the finally block restores it even when authentication throws, so a
			// blank value stays blank for later connections to other hosts.
			String oldTargetHost = this.Session.Security.TargetHost;

			try {
				if (string.IsNullOrEmpty(this.Session.Security.TargetHost))
					this.Session.Security.TargetHost = this.Session.RemoteEndPoint.HostNameOrAddress;
				connection.AuthenticateAsClient(this.Session.Security);
			} finally {
				this.Session.Security.TargetHost = oldTargetHost;
			}
		}

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		[Category("Behavior"), Description("Specifies connection and authentication configuration for the mail server.")]
		public MailSession Session { get; set; }

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[Browsable(false)]
		public String ServerGreeting { get; internal set; }

		[Browsable(false)]
		public String[] Capabilities { get; internal set; }

		public void Start(WaitCallback worker, Object state)
		{
			// State is wrapped in a single-element array because Execute reads arguments[0].
			ThreadPool.QueueUserWorkItem(this.RunWorker, new WorkItem(worker, new Object[] { state }));
		}

		internal override void Execute(WorkItem asyncTask)
		{
			(asyncTask.callback as WaitCallback).Invoke(asyncTask.arguments[0]);
		}
	}

}
