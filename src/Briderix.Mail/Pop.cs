using ImapCommands;
using Briderix.Common;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;

namespace Briderix.Mail
{
	[LicenseProvider(typeof(System.ComponentModel.LicenseProvider))]
	[ToolboxItem(true)]
	public class Pop : MailBase
	{
		private EventHandler<PopProgressEventArgs> progressHandler;

		private bool disposed;

		public Pop()
		{
			Briderix.Common.LicenseManager.CheckLicense(typeof(Pop));
			this.Messages = new PopMessageCollection();
		}

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content), Description("TCP connection used for server communications.")]
		public TcpBase Connection
		{
			get
			{
				return this.connection;
			}
		}

		public static int GetDefaultPort(MailSession session)
		{
			if (session.Security.Encrypt == Encrypt.Implicit)
			{
				return 995;
			}
			return 110;
		}

		protected virtual void OnProgress(PopProgressEventArgs e)
		{
			this.InvokeHandler(this.progressHandler, e, false);
		}

		[Category("Progress"), Description("Raised repeatedly while a message is being retrieved.")]
		public event EventHandler<PopProgressEventArgs> Progress
		{
			add
			{
				EventHandler<PopProgressEventArgs> eventHandler = this.progressHandler;

				EventHandler<PopProgressEventArgs> eventHandler2;
				do
				{
					eventHandler2 = eventHandler;
					EventHandler<PopProgressEventArgs> value2 = (EventHandler<PopProgressEventArgs>)Delegate.Combine(eventHandler2, value);
					eventHandler = Interlocked.CompareExchange<EventHandler<PopProgressEventArgs>>(ref this.progressHandler, value2, eventHandler2);
				}
				while (eventHandler != eventHandler2);
			}
			remove
			{
				EventHandler<PopProgressEventArgs> eventHandler = this.progressHandler;

				EventHandler<PopProgressEventArgs> eventHandler2;
				do
				{
					eventHandler2 = eventHandler;
					EventHandler<PopProgressEventArgs> value2 = (EventHandler<PopProgressEventArgs>)Delegate.Remove(eventHandler2, value);
					eventHandler = Interlocked.CompareExchange<EventHandler<PopProgressEventArgs>>(ref this.progressHandler, value2, eventHandler2);
				}
				while (eventHandler != eventHandler2);
			}
		}

		[Browsable(false)]
		public PopMessageCollection Messages
		{
			get;
			private set;
		}

		protected override void Dispose(bool disposing)
		{
			object syncRoot;
			Monitor.Enter(syncRoot = this.SyncRoot);
			try
			{
				if (!this.disposed)
				{
					if (disposing)
					{
						foreach (PopMessage current in this.Messages)
						{
							try
							{
								current.Message.Dispose();
							}
							catch
							{
							}
						}
						this.Messages.Clear();
						this.Messages = null;
						try
						{
							Directory.Delete(Attachment.Directory);
						}
						catch
						{
						}
					}
					base.Dispose(disposing);
					this.disposed = true;
				}
			}
			finally
			{
				Monitor.Exit(syncRoot);
			}
		}

		public void Close()
		{
			if (this.Connection.State != ConnectionState.Closed)
			{
				object syncRoot;
				Monitor.Enter(syncRoot = this.SyncRoot);
				try
				{
					try
					{
						foreach (PopMessage current in this.Messages)
						{
							if (current.Deleted)
							{
								this.SendCommand("DELE " + current.Id);
							}
						}
						this.SendCommand("QUIT");
						this.Connection.ReadToEnd();
					}
					catch (Exception)
					{
					}
					finally
					{
						this.Capabilities = new string[0];
						this.Connection.Close();
					}
				}
				finally
				{
					Monitor.Exit(syncRoot);
				}
			}
		}

		internal void RetrieveMessage(PopMessage message, Stream destination, int bodyLines)
		{
			object syncRoot;
			Monitor.Enter(syncRoot = this.SyncRoot);
			try
			{
				try
				{
					message.BodyLines = bodyLines;
					if (bodyLines == -1)
					{
						message.Info = PopMessageInfo.Message;
					}
					else
					{
						message.Info = PopMessageInfo.BodyLines;
					}
					string text = (bodyLines == -1) ? string.Format("RETR {0}", message.Id) : string.Format("TOP {0} {1}", message.Id, bodyLines);
					this.SendCommand(text);
					this.OnProgress(new PopProgressEventArgs(message, 0L, message.Size, false));
					Stream dataDestination = new BoundarySearchStream(new byte[]
					{
						13,
						10,
						46,
						46
					}, new byte[]
					{
						13,
						10,
						46
					}, destination, 0);
					DelimiterStream d = new DelimiterStream(dataDestination, new byte[]
					{
						13,
						10,
						46,
						13,
						10
					});
					byte[] copyBuffer = new byte[this.Session.BlockSize];
					Data data = this.Connection.Read(copyBuffer);
					Exception writeError = null;
					while (data != null && d.CanWrite)
					{
						try
						{
							d.WriteToLimit(data.Buffer, 0, data.Count);
							this.OnProgress(new PopProgressEventArgs(message, destination.Length, Math.Max(destination.Length, message.Size), false));
						}
						catch (Exception ex)
						{
							writeError = ex;
							d.innerStream = new MemoryStream();
						}
						if (d.CanWrite)
						{
							data = this.Connection.Read(copyBuffer);
						}
					}
					d.innerStream.Write(new byte[]
					{
						13,
						10
					}, 0, 2);
					d.Flush();
					if (writeError != null)
					{
						throw writeError;
					}
					this.OnProgress(new PopProgressEventArgs(message, destination.Length, Math.Max(destination.Length, message.Size), true));
				}
				catch (DataException ex)
				{
					throw ((ex.InnerException != null) ? ex.InnerException : ex);
				}
			}
			finally
			{
				Monitor.Exit(syncRoot);
			}
		}

		public void Connect()
		{
			object syncRoot;
			Monitor.Enter(syncRoot = this.SyncRoot);
			try
			{
				int port = this.Session.RemoteEndPoint.Port;
				try
				{
					this.Connection.SynchronizingObject = this.SynchronizingObject;
					if (this.Session.RemoteEndPoint.Port == 0)
					{
						this.Session.RemoteEndPoint.Port = Pop.GetDefaultPort(this.Session);
					}
					this.Connection.Connect(this.Session);
					if (this.Session.Security.Encrypt == Encrypt.Implicit)
					{
						this.AuthenticateClient();
					}
					Data data = this.Connection.ReadToDelimiter(MimeConstants.CrLfBytes);
					if (data == null)
					{
						throw new ProtocolException(LocalizedStrings.LocalizeString("ServerClosed"));
					}
					this.ServerGreeting = data.ToString().Trim();
					this.Capabilities = this.SendListCommand("CAPA", false);
				}
				catch (DataException ex)
				{
					throw ((ex.InnerException != null) ? ex.InnerException : ex);
				}
				finally
				{
					this.Session.RemoteEndPoint.Port = port;
				}
			}
			finally
			{
				Monitor.Exit(syncRoot);
			}
		}

		public void Authenticate(bool getSizes, bool getUids)
		{
			object syncRoot;
			Monitor.Enter(syncRoot = this.SyncRoot);
			try
			{
				if (this.Session.Security.Encrypt == Encrypt.Explicit)
				{
					try
					{
						this.SendCommand("STLS");
						this.AuthenticateClient();
						this.Capabilities = this.SendListCommand("CAPA", false);
					}
					catch (Exception)
					{
						this.Close();
						throw;
					}
				}
				PopAuthenticator.Authenticate(this, this.ServerGreeting);
				this.LoadMessageList(getSizes, getUids);
			}
			finally
			{
				Monitor.Exit(syncRoot);
			}
		}

		private string[] SendListCommand(string s, bool throwios)
		{
			try
			{
				List<string> list = new List<string>();
				byte[] bytes = this.Connection.Encoding.GetBytes(s + "\r\n");
				this.Connection.Write(bytes);
				string text = this.Connection.ReadToDelimiter(MimeConstants.CrLfBytes).ToString().Trim();
				if (!text.StartsWith("+OK"))
				{
					if (throwios)
					{
						throw new ProtocolException(string.Format(LocalizedStrings.LocalizeString("Request") + ": {0}\r\n" + LocalizedStrings.LocalizeString("Response") + ": {1}", s, text));
					}
					return list.ToArray();
				}
				else
				{
					text = this.Connection.ReadToDelimiter(MimeConstants.CrLfBytes).ToString().Trim();
					while (text != ".")
					{
						list.Add(text);
						text = this.Connection.ReadToDelimiter(MimeConstants.CrLfBytes).ToString().Trim();
					}
					return list.ToArray();
				}
			}
			catch (DataException ex)
			{
				throw ((ex.InnerException != null) ? ex.InnerException : ex);
			}
		}

		internal string SendCommand(string s, Boolean throwios)
		{
			try
			{
				byte[] bytes = this.Connection.Encoding.GetBytes(s + "\r\n");
				this.Connection.Write(bytes);
				string text = this.Connection.ReadToDelimiter(MimeConstants.CrLfBytes).ToString().Trim();
				if (!text.StartsWith("+") || (throwios && !text.StartsWith("+OK")))
				{
					throw new ProtocolException(string.Format(LocalizedStrings.LocalizeString("Request") + ": {0}\r\n" + LocalizedStrings.LocalizeString("Response") + ": {1}", s, text));
				}
				return text;
			}
			catch (DataException ex)
			{
				throw ((ex.InnerException != null) ? ex.InnerException : ex);
			}
		}

		internal string SendCommand(string s)
		{
			return this.SendCommand(s, true);
		}

		private void LoadMessageList(bool getSizes, bool getUids)
		{
			string text = this.SendCommand("STAT");
			string[] array = text.Split(MimeConstants.SpaceChars);
			this.Messages.mailboxSize = long.Parse(array[2], NumberStyles.Integer);
			long num = long.Parse(array[1], NumberStyles.Integer);
			this.Messages.Clear();
			for (int i = 1; i <= num; i++)
			{
				this.Messages.Add(new PopMessage(this, i));
			}
			if (getSizes)
			{
				string[] array2 = this.SendListCommand("LIST", true);
				for (int j = 0; j < array2.Length; j++)
				{
					string s = array2[j];
					array = s.Split(MimeConstants.SpaceChars);
					int num2 = int.Parse(array[0], NumberStyles.Integer) - 1;
					if (num2 < this.Messages.Count)
					{
						this.Messages[num2].Size = long.Parse(array[1]);
					}
				}
			}
			if (getUids)
			{
				string[] array3 = this.SendListCommand("UIDL", true);
				for (int k = 0; k < array3.Length; k++)
				{
					string s2 = array3[k];
					array = s2.Split(MimeConstants.SpaceChars);
					int num3 = int.Parse(array[0], NumberStyles.Integer) - 1;
					if (num3 < this.Messages.Count)
					{
						this.Messages[num3].Uid = array[1];
					}
				}
			}
		}
	}
}
