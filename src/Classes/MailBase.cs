using System;
using System.Threading;
using System.ComponentModel;

namespace Briderix.Mail
{

	public class MailBase : ComponentBase
	{
		internal const Int32 BufferSize = 0x3000;
		internal TcpBase Connection2 = new TcpBase();
		Boolean disposed = false;

		public MailBase()
		{
			Connection2.SocketOption.ReceiveTimeout = Connection2.SocketOption.SendTimeout = 10000;
			Connection2.Encoding = Part.EncodingMap["default"];
			this.Session = new MailSession();

			this.ServerGreeting = string.Empty;
			this.Capabilities = new String[0];
		}

		override protected void Dispose(Boolean disposing)
		{
			lock(this.SyncRoot) {
				if (disposed) 
					return;

				if (disposing) 
					Connection2.Dispose();

				base.Dispose(disposing);
				disposed = true;
			}
		}

		internal void AuthenticateClient()
		{
			String oldTargetHost = this.Session.Security.TargetHost;

			try {
				if (string.IsNullOrEmpty(this.Session.Security.TargetHost))
					this.Session.Security.TargetHost = this.Session.RemoteEndPoint.HostNameOrAddress;
				Connection2.AuthenticateAsClient(this.Session.Security);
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
			ThreadPool.QueueUserWorkItem(this.RunWorker, new WorkItem(worker, new Object[] { state }));
		}

		internal override void Execute2(WorkItem asyncTask)
		{
			(asyncTask.callback as WaitCallback).Invoke(asyncTask.arguments[0]);
		}
	}

}
