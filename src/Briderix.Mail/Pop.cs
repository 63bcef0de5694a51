/*
 * Implements a POP3 client over a TcpBase connection. Connect opens the socket, does the TLS
 * handshake first when encryption is implicit, reads the greeting and asks for CAPA. Authenticate
 * then runs STLS if encryption is explicit, logs in through PopAuthenticator and fills Messages
 * from STAT, LIST and UIDL. Each PopMessage calls back into RetrieveMessage to stream its RETR or
 * TOP reply. Close sends DELE for every message marked Deleted before QUIT. Public operations lock
 * SyncRoot, so only one command exchange runs at a time.
 */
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
		/// <summary>
		/// Backing delegate for Progress; the event accessors update it without taking a lock.
		/// </summary>
		private EventHandler<PopProgressEventArgs> progressHandler;

		/// <summary>
		/// Stops the cleanup in Dispose from running a second time.
		/// </summary>
		private bool disposed;

		public Pop()
		{
			Briderix.Common.LicenseManager.CheckLicense(typeof(Pop));
			// Starts empty and is only filled by LoadMessageList during Authenticate.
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

		/// <summary>
		/// Returns 995 only for implicit TLS; explicit STLS upgrades a plain connection, so it
		/// keeps 110.
		/// </summary>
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
			// Compare-and-swap loop: if another thread changed the field after it was read,
			// CompareExchange returns that newer value, which differs from comparand, so the
			// combine is retried and no handler is lost.
			add
			{
				EventHandler<PopProgressEventArgs> handler = this.progressHandler;

				EventHandler<PopProgressEventArgs> comparand;
				do
				{
					comparand = handler;
					EventHandler<PopProgressEventArgs> updated = (EventHandler<PopProgressEventArgs>)Delegate.Combine(comparand, value);
					handler = Interlocked.CompareExchange(ref this.progressHandler, updated, comparand);
				}
				while (handler != comparand);
			}
			// Same retry loop as add, using Delegate.Remove.
			remove
			{
				EventHandler<PopProgressEventArgs> handler = this.progressHandler;

				EventHandler<PopProgressEventArgs> comparand;
				do
				{
					comparand = handler;
					EventHandler<PopProgressEventArgs> updated = (EventHandler<PopProgressEventArgs>)Delegate.Remove(comparand, value);
					handler = Interlocked.CompareExchange(ref this.progressHandler, updated, comparand);
				}
				while (handler != comparand);
			}
		}

		[Browsable(false)]
		public PopMessageCollection Messages
		{
			get;
			private set;
		}

		/// <summary>
		/// Message disposal errors are swallowed so one failure does not stop the rest, and
		/// Messages is null afterwards. Directory.Delete without the recursive flag only removes an
		/// empty directory, and any failure is ignored.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			lock (this.SyncRoot)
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
		}

		/// <summary>
		/// Deletions are sent just before QUIT because POP3 only removes DELE-marked messages once
		/// the session ends with QUIT. Errors are swallowed, and the finally block always clears
		/// Capabilities and closes the socket.
		/// </summary>
		public void Close()
		{
			if (this.Connection.State != ConnectionState.Closed)
			{
				lock (this.SyncRoot)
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
						// Drains whatever the server sends after QUIT until it closes its side.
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
			}
		}

		/// <summary>
		/// A bodyLines of -1 sends RETR for the whole message; any other value sends TOP. For
		/// example, message 5 with 0 lines gives "TOP 5 0", which returns the headers only.
		/// </summary>
		internal void RetrieveMessage(PopMessage message, Stream destination, int bodyLines)
		{
			lock (this.SyncRoot)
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
					// The total in each progress event is Math.Max(destination.Length, Size), so
					// the reported total is never smaller than the bytes already received.
					this.OnProgress(new PopProgressEventArgs(message, 0L, message.Size, false));
					Stream dataDestination = new BoundarySearchStream(MimeConstants.CrLfDotDot, MimeConstants.CrLfDot, destination, 0);
					// The loop ends when the DelimiterStream stops accepting writes or when
					// Connection.Read returns null.
					DelimiterStream delimited = new DelimiterStream(dataDestination, MimeConstants.CrLfDotCrLf);
					byte[] copyBuffer = new byte[this.Session.BlockSize];
					Data data = this.Connection.Read(copyBuffer);
					Exception writeError = null;
					while (data != null && delimited.CanWrite)
					{
						try
						{
							delimited.WriteToLimit(data.Buffer, 0, data.Count);
							this.OnProgress(new PopProgressEventArgs(message, destination.Length, Math.Max(destination.Length, message.Size), false));
						}
						catch (Exception ex)
						{
							writeError = ex;
							// The destination failed, so its error is kept and the rest of the
							// reply goes into a throwaway MemoryStream. The reply is still read up
							// to its terminator, which keeps the connection aligned for the next
							// command; the error is rethrown after the loop.
							delimited.innerStream = new MemoryStream();
						}
						if (delimited.CanWrite)
						{
							data = this.Connection.Read(copyBuffer);
						}
					}
					// Written straight to the inner stream, bypassing the delimiter check, after
					// reading has stopped.
					delimited.innerStream.Write(MimeConstants.CrLfBytes, 0, 2);
					delimited.Flush();
					if (writeError != null)
					{
						throw writeError;
					}
					this.OnProgress(new PopProgressEventArgs(message, destination.Length, Math.Max(destination.Length, message.Size), true));
				}
				catch (DataException ex)
				{
					// DataException is unwrapped so callers see the underlying cause.
					throw ((ex.InnerException != null) ? ex.InnerException : ex);
				}
			}
		}

		/// <summary>
		/// A port of 0 is replaced with the default only for this call; the finally block puts the
		/// caller's value back in Session. With implicit TLS the handshake runs before the greeting
		/// is read. A null greeting means the server closed the connection.
		/// </summary>
		public void Connect()
		{
			lock (this.SyncRoot)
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
					// Not strict: a -ERR reply to CAPA just gives an empty capability list.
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
		}

		/// <summary>
		/// With explicit encryption, capabilities are asked for again after the STLS upgrade. Any
		/// failure in that step closes the session before rethrowing. The stored greeting is passed
		/// on to the authenticator.
		/// </summary>
		public void Authenticate(bool getSizes, bool getUids)
		{
			lock (this.SyncRoot)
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
		}

		/// <summary>
		/// Sends a command whose +OK reply is followed by a multi-line list and collects trimmed
		/// lines up to the lone "." terminator. A non-OK status either throws or returns an empty
		/// array, depending on throwUnlessOk.
		/// </summary>
		private string[] SendListCommand(string command, bool throwUnlessOk)
		{
			try
			{
				List<string> list = new List<string>();
				byte[] bytes = this.Connection.Encoding.GetBytes(command + "\r\n");
				this.Connection.Write(bytes);
				string text = this.Connection.ReadToDelimiter(MimeConstants.CrLfBytes).ToString().Trim();
				if (!text.StartsWith("+OK"))
				{
					if (throwUnlessOk)
					{
						throw new ProtocolException(string.Format(LocalizedStrings.LocalizeString("Request") + ": {0}\r\n" + LocalizedStrings.LocalizeString("Response") + ": {1}", command, text));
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

		/// <summary>
		/// Every reply not starting with "+" throws. With throwUnlessOk false, a "+ " continuation
		/// line is also accepted; otherwise only "+OK" passes.
		/// </summary>
		internal string SendCommand(string command, Boolean throwUnlessOk)
		{
			try
			{
				byte[] bytes = this.Connection.Encoding.GetBytes(command + "\r\n");
				this.Connection.Write(bytes);
				string text = this.Connection.ReadToDelimiter(MimeConstants.CrLfBytes).ToString().Trim();
				if (!text.StartsWith("+") || (throwUnlessOk && !text.StartsWith("+OK")))
				{
					throw new ProtocolException(string.Format(LocalizedStrings.LocalizeString("Request") + ": {0}\r\n" + LocalizedStrings.LocalizeString("Response") + ": {1}", command, text));
				}
				return text;
			}
			catch (DataException ex)
			{
				throw ((ex.InnerException != null) ? ex.InnerException : ex);
			}
		}

		internal string SendCommand(string command)
		{
			return this.SendCommand(command, true);
		}

		/// <summary>
		/// A STAT reply such as "+OK 3 1200" splits into fields[1] = 3 messages and fields[2] =
		/// 1200 octets, giving PopMessages with ids 1 to 3. A LIST line "2 512" sets the size of
		/// Messages[1] to 512. UIDL lines map to messages the same way, and numbers beyond Count
		/// are skipped.
		/// </summary>
		private void LoadMessageList(bool getSizes, bool getUids)
		{
			string text = this.SendCommand("STAT");
			string[] fields = text.Split(MimeConstants.SpaceChars);
			this.Messages.mailboxSize = long.Parse(fields[2], NumberStyles.Integer);
			long count = long.Parse(fields[1], NumberStyles.Integer);
			this.Messages.Clear();
			for (int i = 1; i <= count; i++)
			{
				this.Messages.Add(new PopMessage(this, i));
			}
			if (getSizes)
			{
				string[] sizes = this.SendListCommand("LIST", true);
				for (int j = 0; j < sizes.Length; j++)
				{
					string sizeLine = sizes[j];
					fields = sizeLine.Split(MimeConstants.SpaceChars);
					int sizeIndex = int.Parse(fields[0], NumberStyles.Integer) - 1;
					if (sizeIndex < this.Messages.Count)
					{
						this.Messages[sizeIndex].Size = long.Parse(fields[1]);
					}
				}
			}
			if (getUids)
			{
				string[] uids = this.SendListCommand("UIDL", true);
				for (int k = 0; k < uids.Length; k++)
				{
					string uidLine = uids[k];
					fields = uidLine.Split(MimeConstants.SpaceChars);
					int uidIndex = int.Parse(fields[0], NumberStyles.Integer) - 1;
					if (uidIndex < this.Messages.Count)
					{
						this.Messages[uidIndex].Uid = fields[1];
					}
				}
			}
		}
	}
}
