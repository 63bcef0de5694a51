/*
 * Drives an IMAP client session over a TcpBase connection. Connect reads the greeting and
 * capabilities, and Authenticate optionally runs STARTTLS, then logs in and refreshes the
 * mailboxes. The other public methods build command objects whose InternalExecute sends a tagged
 * line and then calls ProcessResponses. ProcessResponses reads lines until the matching tagged
 * reply, giving each untagged line first to the command's ProcessData and then to HandleResponse.
 * HandleResponse and ParseFetchResponse update shared state: Capabilities, CurrentMailbox,
 * CurrentMessage, MessageStream, PendingBytes and pendingFetchText, which carries fetch text from
 * one call to the next.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using Briderix.Common;
using ImapCommands;

namespace Briderix.Mail
{
	#region ImapCore

	/// <remarks>
	/// Provides access to a root mailbox and nested folders beneath that root.
	/// </remarks>

	[ToolboxItem(true), LicenseProvider(typeof(System.ComponentModel.LicenseProvider))]
	public class Imap : MailBase
	{

		#region Members

		/// <summary>
		/// Character used in messages for line termination.
		/// </summary>
		internal static readonly char[] CrLfChars = { '\r', '\n' };

		/// <summary>
		/// Character used in IMAP responses for delimiting tokens.
		/// </summary>
		internal static readonly char[] ParenthesisDelimiters = { ' ', '(', ']' };

		/// <summary>
		/// Command to indicate to the running command to stop processing. (eg IDLE)
		/// </summary>
		internal const string ContinuationMarker = "+";

		/// <summary>
		/// Status code to indicate an unsolicited response from the server
		/// </summary>
		internal const string UntaggedMarker = "*";

		/// <summary>
		/// Character used in mailbox names to delimit datasets in the mailbox hierarchy.
		/// </summary>
		internal const char DefaultDelimiterChar = '/';

		/// <summary>
		/// Line delimiter use in message data
		/// </summary>
		internal const string CrLf = "\r\n";

		/// <summary>
		/// Prefix of the tag used to identify commands in server responses.
		/// </summary>
		const string TagPrefix = "A";

		/// <summary>
		/// Mailbox that untagged EXISTS, EXPUNGE, RECENT, FETCH and status codes apply to. Connect
		/// resets it to null and CloseCommand clears it on completion. Most handlers skip their
		/// update when it is null, but a FETCH then throws.
		/// </summary>
		internal Mailbox CurrentMailbox;
		/// <summary>
		/// Set by Command.InternalExecute while a command runs and cleared in its finally block. An
		/// IdleCommand found here is deactivated before the next command is sent.
		/// </summary>
		internal Command ActiveCommand;

		/// <summary>
		/// Byte count of the literal announced by the last fetch line. ProcessResponses copies that
		/// many bytes into MessageStream and then sets it back to 0.
		/// </summary>
		internal int PendingBytes;
		/// <summary>
		/// Destination for literal message data, taken from
		/// CurrentMessage.Message.GetEncodingStream. While it is non-null, HandleResponse does not
		/// pass Raw responses to ParseFetchResponse.
		/// </summary>
		internal Stream MessageStream;
		/// <summary>
		/// Message that the current FETCH lines describe, chosen by sequence number in
		/// HandleResponse.
		/// </summary>
		internal ImapMessage CurrentMessage;

		/// <summary>
		/// Incremented by NextTag and reset to 0 in Connect, so the first command after connecting
		/// is tagged A1.
		/// </summary>
		private int tagCounter = 0;

		/// <summary>
		/// Number of commands currently being executed by this instance.
		/// </summary>
		internal volatile int IssuedCommands;

		/// <summary>
		/// Delegate fields behind the Progress, Alert and Update events; the accessors replace them
		/// with compare-and-exchange rather than a lock.
		/// </summary>
		private EventHandler<ImapProgressEventArgs> progressHandler;
		private EventHandler<ImapAlertEventArgs> alertHandler;
		private EventHandler<ImapUpdateEventArgs> updateHandler;

		/// <summary>
		/// Checked and set under the SyncRoot lock, so the body of Dispose runs once.
		/// </summary>
		bool disposed = false;

		/// <summary>
		/// Fetch response text kept until the rest of it has been received.
		/// </summary>
		private string pendingFetchText = string.Empty;

		#endregion

		#region constructors and destructors

		/// <remarks>
		/// Initializes a new instance of the Imap class.
		/// </remarks>

		public Imap()
		{
			Briderix.Common.LicenseManager.CheckLicense(typeof(Imap));

			Mailboxes = new MailboxCollection(this);
			MailboxNameEncoding = new ImapUTF7();
			Delimiter = DefaultDelimiterChar;
		}

		#endregion

		#region getters and setters

		/// <remarks>
		/// Gets the TCP connection used to send and read data from the remote server.
		/// </remarks>

		[Description("TCP connection used for server communications.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public TcpBase Connection
		{
			get { return connection; }
		}

		/// <remarks>
		/// Gets the default port to connect to on the remote host.
		/// </remarks>

		public static int GetDefaultPort(MailSession session)
		{
			// Implicit encryption uses the secure IMAP port 993 from the first byte; plain and
			// STARTTLS sessions use 143.
			if (session.Security.Encrypt == Encrypt.Implicit)
				return(993);

			return(143);
		}

		/// <summary>
		/// Gets a collection of mailboxs owned by this instance.
		/// </summary>
		[Browsable(false)]
		public MailboxCollection Mailboxes { get; private set; }

		/// <summary>
		/// Gets or sets the encoding to use when exchanging folder names with the server.
		/// </summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public System.Text.Encoding MailboxNameEncoding { get; set; }

		internal string DecodeMailboxName(string name)
		{
			// Wire names are treated as ASCII bytes and decoded with MailboxNameEncoding, which is
			// ImapUTF7 unless replaced. The result is the readable folder name.
			byte[] bytes = System.Text.Encoding.ASCII.GetBytes(name);
			return MailboxNameEncoding.GetString(bytes);
		}

		internal string EncodeMailboxName(string name)
		{
			// Reverse of DecodeMailboxName: the name is encoded with MailboxNameEncoding and the
			// bytes are read back as ASCII for sending to the server.
			byte[] bytes = MailboxNameEncoding.GetBytes(name);
			return System.Text.Encoding.ASCII.GetString(bytes);
		}

		/// <summary>
		/// Gets or sets the mailbox currently selected.
		/// </summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public Mailbox SelectedMailbox
		{
			get { return CurrentMailbox; }
			set
			{
				// Reassigning the current mailbox sends nothing. The setter never stores the value
				// itself: null issues CLOSE, whose completion clears CurrentMailbox, and any other
				// value issues SELECT.
				if (value == CurrentMailbox)
					return;

				if (value == null)
					new CloseCommand(this).Execute();
				else
					new SelectCommand(value, true).Execute();
			}
		}

		/// <summary>
		/// Gets the character used to delimit mailboxes.
		/// </summary>
		[Browsable(false)]
		public char Delimiter { get; internal set; }

		/// <summary>
		/// Gets the number of commands currently being executed.
		/// </summary>
		[Browsable(false)]
		public int CommandCount { get { return IssuedCommands; } }
		#endregion

		#region Methods

		/// <summary>
		/// Returns the tag for the next command sent to the server.
		/// </summary>
		internal string NextTag()
		{
			// Every Command constructor calls this, so each command object uses up a tag even if
			// it is never sent. Example: A1, A2 and A3 in turn after a Connect.
			tagCounter++;
			return TagPrefix + tagCounter.ToString(GetInvariantFormat());
		}

		/// <summary>
		/// Returns the invariant number format used for tags and numeric response values.
		/// </summary>
		internal static IFormatProvider GetInvariantFormat()
		{
			// Tags and parsed numbers use invariant digits, so they do not change with the thread
			// culture.
			return (IFormatProvider)CultureInfo.InvariantCulture.GetFormat(typeof(NumberFormatInfo));
		}

		/// <remarks>
		/// Establishes the connection to the remote host specified in the Connection.EndPoint property.
		/// <seealso cref="Authenticate"/>
		/// </remarks>

		public void Connect()
		{
			// Keeps the configured port. A 0 port is replaced by the default only for this
			// connect, and the finally block puts the original value back.
			int defaultPort = this.Session.RemoteEndPoint.Port;

			try {
				// Logs out any existing session and clears Capabilities, so values from an earlier
				// server are not reused.
				Close();

				CurrentMailbox = null;
				ActiveCommand = null;

				IssuedCommands = 0;
				tagCounter = 0; // command number

				Connection.SynchronizingObject = SynchronizingObject;

				if (this.Session.RemoteEndPoint.Port == 0)
					this.Session.RemoteEndPoint.Port = GetDefaultPort(this.Session);

				Mailboxes.Clear();

				Connection.Connect(this.Session);

				// With implicit encryption, AuthenticateClient runs straight after connecting, and
				// the greeting is read only after it.
				if (this.Session.Security.Encrypt == Encrypt.Implicit) {
					AuthenticateClient();
				}

				// sever greeting
				Data data = Connection.ReadToDelimiter(MimeConstants.CrLfBytes);
				// A null read means the server closed the connection before sending a greeting.
				if (data == null)
					throw new ProtocolException(LocalizedStrings.LocalizeString("ServerClosed"));

				ServerGreeting = data.ToString().Trim();

				var response = new ImapResponse(ServerGreeting, this);
				// The greeting goes through HandleResponse, so a code such as "* OK [CAPABILITY
				// IMAP4rev1 IDLE] ready" fills Capabilities. A CAPABILITY command is sent only if
				// the greeting gave none.
				HandleResponse(response, false);

				if (Capabilities.Length == 0) {
					RefreshCapabilities();
				}
			} catch (DataException ex) {
				// DataException is unwrapped so callers see the underlying error.
				throw ex.InnerException != null ? ex.InnerException : ex;
			} finally {
				this.Session.RemoteEndPoint.Port = defaultPort;
			}
		}

		private void RefreshCapabilities()
		{
			var capabilityCommand = new CapabilityCommand(this);
			capabilityCommand.Execute();
		}

		/// <remarks>
		/// <para>Used after connection acknowledgment to access the server. Does not occur automatically.</para>
		/// </remarks>

		public void Authenticate()
		{
			try {
				// For explicit encryption, STARTTLS and AuthenticateClient run before LOGIN. The
				// capability list is then fetched again for the upgraded session.
				if (this.Session.Security.Encrypt == Encrypt.Explicit) {
					var startTlsCommand = new StartTlsCommand(this);
					startTlsCommand.Execute();
					AuthenticateClient();

					RefreshCapabilities();
				}

				var authenticate = new LoginCommand(this);
				authenticate.Execute();

				// The login reply may carry a CAPABILITY code, which HandleResponse stores. The
				// separate command is sent only when nothing was stored.
				if (Capabilities.Length == 0) {
					RefreshCapabilities();
				}

				Mailboxes.Refresh();
			} catch (DataException ex) {
				throw ex.InnerException != null ? ex.InnerException : ex;
			}
		}

		/// <remarks>
		/// Used to retreive alerts and mailbox updates from the server
		/// </remarks>

		public ImapResponse Idle()
		{
			// IDLE needs a selected mailbox, so the check runs before any command object is built.
			if (CurrentMailbox == null)
				throw new InvalidOperationException(LocalizedStrings.LocalizeString("NoMailboxSelected"));

			var idle = new IdleCommand(this);
			// Yields null when the result is not an ImapResponse, including when InternalExecute
			// returns early because another command is in progress.
			return idle.Execute() as ImapResponse;
		}

		/// <remarks>
		/// Closes the connection to the remote server.
		/// </remarks>

		public ImapResponse Close()
		{
			// Capabilities is cleared even when the connection is already closed.
			Capabilities = new string[0];

			if (Connection.State == ConnectionState.Closed)
				return null;

			var quit = new LogoutCommand(this);
			ImapResponse response;
			try {
				// The connection is closed in finally, so a failing LOGOUT still drops the socket.
				response = (ImapResponse)quit.Execute();
			} finally {
				Connection.Close();
			}

			// if something bad happens and stream isn't closed
			// we need to flush the buffer to the file
			if (MessageStream != null) {
				// Flushes any partly written literal into its message before the stream reference
				// is dropped.
				MessageStream.Flush();
				MessageStream = null;
			}

			return response;
		}

		/// <remarks>
		/// Issues a No-Operation to remote host to maintain an idle connection and
		/// to determine activity during blocked commands.
		/// </remarks>

		public ImapResponse Noop()
		{
			var noop = new NoopCommand(this);
			return (ImapResponse)noop.Execute();
		}

		/// <remarks>
		/// Issues an IMAP command to the remote server.
		/// </remarks>

		public ImapResponse[] Invoke(string command)
		{
			var raw = new RawCommand(command, this);
			return (ImapResponse[])raw.Execute();
		}

		/// <remarks>
		/// <para>Issues an IMAP command to the remote server that accepts a data argument.</para>
		/// </remarks>

		public ImapResponse[] Invoke(string command, byte[] data)
		{
			var raw = new RawCommand(command, data, this);
			return (ImapResponse[])raw.Execute();
		}

		/// <remarks>
		/// <para>Returns all available mailboxes</para>
		/// </remarks>

		public Mailbox[] List()
		{
			// Empty reference with "%", which in IMAP LIST matches names at one hierarchy level
			// only, unlike "*".
			return List(string.Empty, "%", false);
		}

		/// <remarks>
		/// <para>Returns available mailboxes based on the method arguments</para>
		/// </remarks>

		public Mailbox[] List(string directory, string searchTerm, bool subscribedOnly)
		{
			// The properties are set in the initializer, before Execute builds and sends the
			// command line.
			return (Mailbox[])new ListCommand(this, false) {
				Reference = directory,
				SearchTerm = searchTerm,
				Subscribed = subscribedOnly
			}.Execute();
		}

		#endregion

		#region Event raisers

		/// <remarks>
		/// Called when a progress event is executed
		/// </remarks>

		protected virtual void OnProgress(ImapProgressEventArgs e)
		{
			// Only progress passes its own Final flag to InvokeHandler; alerts and updates pass
			// false.
			this.InvokeHandler(this.progressHandler, e, e.Final);
		}

		/// <remarks>
		/// Called when an alert event is executed
		/// </remarks>

		protected virtual void OnAlert(ImapAlertEventArgs e)
		{
			this.InvokeHandler(this.alertHandler, e, false);
		}

		/// <remarks>
		/// Called when the data on an active mailbox or message is updated.
		/// </remarks>

		protected virtual void OnUpdate(ImapUpdateEventArgs e)
		{
			this.InvokeHandler(this.updateHandler, e, false);
		}
		#endregion

		#region Events

		/// <remarks>
		/// Occurs when progress is made in issuing an IMAP command on the remote host.
		/// </remarks>
		[Category("Progress")]
		public event EventHandler<ImapProgressEventArgs> Progress {
			// Reads the delegate, combines it, and swaps it in only if the field is unchanged. If
			// another thread changed it in between, the loop retries, so no subscription is lost.
			add {
				do {
					EventHandler<ImapProgressEventArgs> current = this.progressHandler;
					EventHandler<ImapProgressEventArgs> update = (EventHandler<ImapProgressEventArgs>)Delegate.Combine(current, value);
					if (object.ReferenceEquals(System.Threading.Interlocked.CompareExchange(ref this.progressHandler, update, current), current))
						break;
				} while (true);
			}
			// Same retry pattern as add, using Delegate.Remove.
			remove {
				do {
					EventHandler<ImapProgressEventArgs> current = this.progressHandler;
					EventHandler<ImapProgressEventArgs> update = (EventHandler<ImapProgressEventArgs>)Delegate.Remove(current, value);
					if (object.ReferenceEquals(System.Threading.Interlocked.CompareExchange(ref this.progressHandler, update, current), current))
						break;
				} while (true);
			}
		}

		/// <remarks>
		/// Occurs with server generated notifications and alert messages.
		/// </remarks>
		[Category("Progress")]
		public event EventHandler<ImapAlertEventArgs> Alert {
			// Same lock-free combine-and-retry as the Progress accessors.
			add {
				do {
					EventHandler<ImapAlertEventArgs> current = this.alertHandler;
					EventHandler<ImapAlertEventArgs> update = (EventHandler<ImapAlertEventArgs>)Delegate.Combine(current, value);
					if (object.ReferenceEquals(System.Threading.Interlocked.CompareExchange(ref this.alertHandler, update, current), current))
						break;
				} while (true);
			}
			remove {
				do {
					EventHandler<ImapAlertEventArgs> current = this.alertHandler;
					EventHandler<ImapAlertEventArgs> update = (EventHandler<ImapAlertEventArgs>)Delegate.Remove(current, value);
					if (object.ReferenceEquals(System.Threading.Interlocked.CompareExchange(ref this.alertHandler, update, current), current))
						break;
				} while (true);
			}
		}

		/// <remarks>
		/// Occurs when an IDLE command is executed and a mailbox has been updated or a new message
		/// reaches the remote mail server.
		/// </remarks>
		[Category("Progress")]
		public event EventHandler<ImapUpdateEventArgs> Update {
			// Same lock-free combine-and-retry as the Progress accessors.
			add {
				do {
					EventHandler<ImapUpdateEventArgs> current = this.updateHandler;
					EventHandler<ImapUpdateEventArgs> update = (EventHandler<ImapUpdateEventArgs>)Delegate.Combine(current, value);
					if (object.ReferenceEquals(System.Threading.Interlocked.CompareExchange(ref this.updateHandler, update, current), current))
						break;
				} while (true);
			}
			remove {
				do {
					EventHandler<ImapUpdateEventArgs> current = this.updateHandler;
					EventHandler<ImapUpdateEventArgs> update = (EventHandler<ImapUpdateEventArgs>)Delegate.Remove(current, value);
					if (object.ReferenceEquals(System.Threading.Interlocked.CompareExchange(ref this.updateHandler, update, current), current))
						break;
				} while (true);
			}
		}

		#endregion

		#region Internals

		internal void SendText(string text)
		{
			Connection.Write(text);
		}

		internal ImapResponse SendBytes(byte[] buffer, int offset, int count)
		{
			Connection.Write(buffer, offset, count);
			// Always returns null; the server's reply is read by ProcessResponses, not here.
			return null;
		}

		/// <summary>
		/// Called by Command.InternalExecute right after the command line is sent, with the command
		/// as state. It reads CRLF-terminated lines until one carries the command's tag. Every line
		/// before that is untagged data handled inside the loop. The tagged line becomes
		/// command.Response.
		/// </summary>
		internal void ProcessResponses(object state)
		{
			try {
				var command = state as Command;
				Data data = Connection.ReadToDelimiter(MimeConstants.CrLfBytes);
				ImapResponse response = null;
				if (data != null) {
					response = new ImapResponse(data.ToString(), this);
				}
				while (response != null && response.Tag != command.Tag) {
					// A LIST line ending in a {n} literal has its n bytes read, the "{n}" removed
					// by DataResponse, and the bytes appended. Example: `* LIST () "/" {5}`
					// followed by Inbox becomes `* LIST () "/" Inbox`.
					if (command is ListCommand && response.hasLiteral) {
						var size = new byte[response.LiteralSize];
						data = Connection.ReadToCount(size, 0, size.Length);

						DataResponse(ref response.raw);
						response = new ImapResponse(response.raw + data.ToString(), this);
						// read remaining /r/n
						Connection.ReadToDelimiter(MimeConstants.CrLfBytes);
					}

					// The command sees the line first. Its result is passed as handled, so
					// HandleResponse still updates state but raises no Update event for lines the
					// command consumed.
					bool handled = command.ProcessData(response);

					HandleResponse(response, handled);

					if (command is FetchCommand) {
						var fetch = (command as FetchCommand);
						// Message, Structure and Header are cleared before the new attributes are
						// ORed in, so they reflect only this fetch. Example: Info holding Header,
						// fetched with Structure, ends with Structure only.
						var replaced = ImapMessageInfo.Message | ImapMessageInfo.Structure | ImapMessageInfo.Header;
						if ((fetch.attributes & replaced) != 0) {
							//clear any existing that we will be overwriting so info works below
							CurrentMessage.Info &= ~replaced;
						}
						// append to existing information
						CurrentMessage.Info |= fetch.attributes;
					}

					// Copy literal data to the message stream
					if (MessageStream != null && PendingBytes > 0) {
						// Copies the literal announced by ParseFetchResponse in blocks of at most
						// Session.BlockSize, using the count actually read. Example: BlockSize
						// 4096 and PendingBytes 10000 read 4096, 4096 and 1808. A progress event
						// fires at 0 and after each block, and Final is true on the last.
						int count = 0;
						int blocksize;
						// The buffer is sized to the smaller of block size and literal size, so
						// small literals do not allocate a full block.
						var buffer = new byte[System.Math.Min(Session.BlockSize, PendingBytes)];
						OnProgress(new ImapProgressEventArgs(CurrentMessage, 0L, PendingBytes, count == PendingBytes));
						blocksize = System.Math.Min(Session.BlockSize, PendingBytes - count);
						data = Connection.Read(buffer, 0, blocksize);
						while (data != null && count < PendingBytes) {
							MessageStream.Write(buffer, 0, data.Count);
							count += data.Count;
							if (count == PendingBytes)
								MessageStream.Flush(); // forces the header to be written before we close
							OnProgress(new ImapProgressEventArgs(CurrentMessage, count, PendingBytes, count == PendingBytes));
							if (count < PendingBytes) {
								blocksize = System.Math.Min(Session.BlockSize, PendingBytes - count);
								data = Connection.Read(buffer, 0, blocksize);
							}
						}
						// Only PartStream and ResourceStream are closed; other streams are just
						// released here.
						if (MessageStream is PartStream || MessageStream is ResourceStream)
							MessageStream.Close(); // forces the body to be written to cache/message stream for in-memory mails
						MessageStream = null;
						PendingBytes = 0;

						// Reads the rest of the FETCH line after the literal, such as the closing
						// parenthesis; the line is not parsed.
						data = Connection.ReadToDelimiter(MimeConstants.CrLfBytes);
					}

					data = Connection.ReadToDelimiter(MimeConstants.CrLfBytes);
					if (data != null)
						response = new ImapResponse(data.ToString(), this);
				}

				if (data != null) {
					// Only reached after a tagged line. BAD or NO then throws with both the sent
					// line and the reply; otherwise Response holds the completion.
					command.Response = response;

					if (command.Response.Status == ImapStatus.Bad || command.Response.Status == ImapStatus.No)
						throw new ProtocolException(LocalizedStrings.LocalizeString("Request") + ": " + command.ToString() + "\r\n" + LocalizedStrings.LocalizeString("Response") + ": " + command.Response.ToString());
				}
			} catch (DataException ex) {
				throw ex.InnerException != null ? ex.InnerException : ex;
			}
		}

		private bool DataResponse(ref string line)
		{
			// If the trimmed line ends with "{n}" and n parses as an integer, the line is cut just
			// before "{" and true is returned. Any other line stays unchanged, with false.
			// Example: `* LIST () "/" {12}` becomes `* LIST () "/" ` with its trailing space.
			string l = line.Trim();
			if (l.EndsWith("}")) {
				try {
					int start = l.LastIndexOf("{") + 1;
					if (start > -1) {
						System.Convert.ToInt32(l.Substring(start, l.Length - 1 - start));
						line = l.Substring(0, start - 1);
						return true;
					}
				} catch { }
			}
			return false;
		}

		private void HandleResponse(ImapResponse response, bool handled)
		{
			// Raw lines continue fetch data, but they are parsed only while no literal is being
			// streamed. Data lines are dispatched on Operation, and the UNSEEN code is checked for
			// every response.
			if (response.ResponseType == ImapResponseType.Raw && MessageStream == null) {
				ParseFetchResponse(response);
			} else if (response.ResponseType == ImapResponseType.Data) {
				switch (response.Operation) {
					case "CAPABILITY":
						// An untagged CAPABILITY line replaces the whole list.
						Capabilities = response.Explanation.Split(MimeConstants.SpaceChars, StringSplitOptions.RemoveEmptyEntries);
						break;

					case "EXPUNGE":
						if (CurrentMailbox == null)
							return;
						// The number is a 1-based sequence number, so "* 3 EXPUNGE" removes the
						// message at index 2.
						var expunged = CurrentMailbox.ExtractMessageAt(int.Parse(response.Value, GetInvariantFormat()) - 1);
						if (!handled)
							OnUpdate(new ImapUpdateEventArgs(response, new[] { expunged }));
						break;

					case "EXISTS":
						var added = new List<ImapMessage>();
						if (CurrentMailbox != null) {
							var exists = int.Parse(response.Value, GetInvariantFormat());
							// Fewer than cached reloads stubs for the new count. More appends
							// stubs with the missing ids. Example: 5 cached and "* 7 EXISTS" add
							// ids 6 and 7 and report both.
							var count = CurrentMailbox.Count;
							if (count != exists) {
								if (exists < count) {
									CurrentMailbox.LoadMessageStubs(exists);
								} else {
									for (var i = count + 1; i <= exists; ++i) {
										var stub = new ImapMessage(CurrentMailbox);
										stub.Id = i;
										added.Add(stub);
										CurrentMailbox.AppendLoadedMessage(stub);
									}
								}
							}
							if (!handled)
								OnUpdate(new ImapUpdateEventArgs(response, added.ToArray()));
						}
						break;

					case "RECENT":
						if (CurrentMailbox != null)
							CurrentMailbox.RecentCount = int.Parse(response.Value, GetInvariantFormat());
						if (!handled)
							OnUpdate(new ImapUpdateEventArgs(response, null));
						break;

					case "FETCH":
						if (CurrentMailbox == null)
							throw new InvalidOperationException(LocalizedStrings.LocalizeString("NoMailboxSelected"));
						if (CurrentMessage == null) {
							// With no current message, an id beyond Count gets a new stub;
							// otherwise position id-1 is used. Example: "* 4 FETCH" with 10 cached
							// picks index 3.
							var msgId = int.Parse(response.Value, GetInvariantFormat());
							if (msgId > CurrentMailbox.Count) {
								CurrentMessage = new ImapMessage(CurrentMailbox);
								CurrentMessage.Id = msgId;
								CurrentMailbox.AppendLoadedMessage(CurrentMessage);
							} else {
								CurrentMessage = CurrentMailbox[msgId - 1];
							}
						} else if (CurrentMessage.Id != int.Parse(response.Value, GetInvariantFormat())) {
							if (MessageStream != null) {
								MessageStream.Flush();
								MessageStream = null;
							}
							// get the correct message
							CurrentMessage = null;
							foreach (ImapMessage m in CurrentMailbox) {
								if (m.Id == int.Parse(response.Value, GetInvariantFormat())) {
									CurrentMessage = m;
									break;
								}
							}
							if (CurrentMessage == null) {
								CurrentMessage = new ImapMessage(CurrentMailbox);
								CurrentMessage.Id = int.Parse(response.Value, GetInvariantFormat());
								CurrentMailbox.AppendLoadedMessage(CurrentMessage);
							}
						}
						// Cleared so that only a literal announced by this line starts a copy in
						// ProcessResponses.
						PendingBytes = 0;
						if (CurrentMessage != null)
							ParseFetchResponse(response);
						if (!handled)
							OnUpdate(new ImapUpdateEventArgs(response, new[] { CurrentMessage }));
						break;
						// Status Codes
					default:
						// Set only by mailbox-state codes, so only those raise Update; ALERT is
						// raised even when the command handled the line.
						var modified = false;

						if (response.Code == ImapCode.Alert)
							OnAlert(new ImapAlertEventArgs(response.Explanation));

						if (response.Code == ImapCode.Capability) {
							// Example: "* OK [CAPABILITY IMAP4rev1 IDLE]" yields {"IMAP4rev1",
							// "IDLE"}.
							var capabilities = ImapParser.ExtractValue(response.ToString(), "CAPABILITY", "]");
							Capabilities = capabilities.Split(MimeConstants.SpaceChars, StringSplitOptions.RemoveEmptyEntries);
						}
						if (response.Code == ImapCode.UidValidity) {
							if (CurrentMailbox != null)
								CurrentMailbox.UidValidity = uint.Parse(response.CodeValue, GetInvariantFormat());
							modified = true;
						}
						if (response.Code == ImapCode.UidNext) {
							if (CurrentMailbox != null)
								CurrentMailbox.UidNext = uint.Parse(response.CodeValue, GetInvariantFormat());
							modified = true;
						}
						if (response.Code == ImapCode.ReadOnly) {
							if (CurrentMailbox != null)
								CurrentMailbox.IsWritable = false;
							modified = true;
						}
						if (response.Code == ImapCode.ReadWrite) {
							if (CurrentMailbox != null)
								CurrentMailbox.IsWritable = true;
							modified = true;
						}

						if (!handled && modified)
							OnUpdate(new ImapUpdateEventArgs(response, null));
						break;
				}
			}

			// Stored as the server sends it, without shifting to a 0-based index.
			if (response.Code == ImapCode.Unseen && CurrentMailbox != null)
				CurrentMailbox.FirstUnseenIndex = int.Parse(response.CodeValue, GetInvariantFormat());
		}

		internal void ParseFetchResponse(ImapResponse response)
		{
			const string flagsKey = "FLAGS (";
			const string internalDateKey = "INTERNALDATE \"";
			const string messageKey = "RFC822 {";
			const string headerKey = "RFC822.HEADER {";
			const string sizeKey = "RFC822.SIZE ";
			const string textKey = "RFC822.TEXT {";
			const string structureKey = "BODYSTRUCTURE (";
			const string envelopeKey = "ENVELOPE ";
			const string bodyKey = "BODY[";
			const string literalStart = "{";
			const string literalEnd = "}\r\n";

			// Text left over from earlier calls is prefixed, so a fetch reply split over several
			// lines is parsed as one string.
			string line = pendingFetchText + response.ToString();

			if (CurrentMessage != null && CurrentMessage.Message == null)
				CurrentMessage.Message = new MailMessage();

			bool hasLiteral = false;

			// A line ending in "}\r\n" announces a literal. Header, text, full-message and
			// BODY[...] sizes are checked in turn, and each positive match overwrites
			// PendingBytes, so the last match wins.
			if (line.EndsWith(literalEnd)) {
				int headerSize = ImapParser.ExtractSizeOfValue(line, headerKey, "}");
				if (headerSize > 0) {
					// RFC822 keys start a new MailMessage and encoding stream only if no stream is
					// open yet.
					if (MessageStream == null) {
						CurrentMessage.Message = new MailMessage();
						MessageStream = CurrentMessage.Message.GetEncodingStream();
					}
					PendingBytes = headerSize;
					hasLiteral = true;
				}

				int textSize = ImapParser.ExtractSizeOfValue(line, textKey, "}");
				if (textSize > 0) {
					if (MessageStream == null) {
						CurrentMessage.Message = new MailMessage();
						MessageStream = CurrentMessage.Message.GetEncodingStream();
					}
					PendingBytes = textSize;
					hasLiteral = true;
				}

				int messageSize = ImapParser.ExtractSizeOfValue(line, messageKey, "}");
				if (messageSize > 0) {
					if (MessageStream == null) {
						CurrentMessage.Message = new MailMessage();
						MessageStream = CurrentMessage.Message.GetEncodingStream();
					}
					CurrentMessage.Size = messageSize;
					PendingBytes = messageSize;
					hasLiteral = true;
				}

				int bodyStart = line.IndexOf(bodyKey);
				// The size is taken from the first "{...}" after the section's "]". Example:
				// `BODY[TEXT] {1500}` sets PendingBytes to 1500. No stream is created on this
				// path.
				if (bodyStart != -1) {
					int sectionEnd = line.IndexOf("]", bodyStart);
					if (sectionEnd != -1) {
						int sizeStart = line.IndexOf(literalStart, sectionEnd);
						if (sizeStart != -1) {
							int sizeEnd = line.IndexOf("}", sizeStart);
							if (sizeEnd != -1) {
								string sizeText = line.Substring(sizeStart + literalStart.Length, sizeEnd - (sizeStart + literalStart.Length));
								int bodySize = int.Parse(sizeText, GetInvariantFormat());
								if (bodySize > 0) {
									PendingBytes = bodySize;
									hasLiteral = true;
								}
							}
						}
					}
				}

				// the envelope is parsed once the whole response has arrived
				if (line.IndexOf(envelopeKey) != -1) {
					// Returns before pendingFetchText is cleared, so the next call starts from
					// this text.
					pendingFetchText = line;
					return;
				}
			} else if (pendingFetchText.Length > 0) {
				// Looks for a "{n}" that does not belong to an RFC822 key, such as a literal
				// inside the envelope, and keeps waiting while the line is too short to hold it.
				// Example: "}" at 40 with n 12 needs at least 53 characters.
				int braceStart = line.IndexOf('{');
				int keyStart = braceStart - "RFC822.HEADER ".Length;
				if (keyStart > -1
					&& line.Substring(keyStart).IndexOf("RFC822.HEADER", StringComparison.OrdinalIgnoreCase) == -1
					&& line.Substring(keyStart).IndexOf("RFC822.TEXT", StringComparison.OrdinalIgnoreCase) == -1
					&& line.Substring(keyStart).IndexOf("RFC822 ", StringComparison.OrdinalIgnoreCase) == -1
					&& braceStart > -1) {
					int braceEnd = line.IndexOf('}', braceStart);
					if (braceEnd > -1) {
						int literalSize;
						try {
							literalSize = System.Convert.ToInt32(line.Substring(braceStart + 1, braceEnd - braceStart - 1));
						} catch {
							literalSize = 0;
						}
						// wait for the rest of the quoted literal
						if (line.Length < braceEnd + literalSize + 1) {
							pendingFetchText = line;
							return;
						}
					}
				}
			}

			pendingFetchText = "";
			// A literal marker that set no PendingBytes is stored, so its data arrives with the
			// next line.
			if (line.EndsWith(literalEnd) && !hasLiteral) {
				pendingFetchText = line;
				return;
			}

			if (line.IndexOf(flagsKey, StringComparison.OrdinalIgnoreCase) != -1) {
				// All six flags are reset, then set by substring match in the uppercased list.
				// Example: "FLAGS (\Seen \Answered)" sets Seen and Answered only.
				CurrentMessage.Recent = false;
				CurrentMessage.Draft = false;
				CurrentMessage.Seen = false;
				CurrentMessage.Deleted = false;
				CurrentMessage.Flagged = false;
				CurrentMessage.Answered = false;

				string flags = ImapParser.ExtractValue(line.ToUpper(), flagsKey.ToUpper(), ")");
				flags = flags.ToUpper(CultureInfo.InvariantCulture);
				if (flags.Length > 0) {
					if (flags.IndexOf("RECENT") != -1)
						CurrentMessage.Recent = true;
					if (flags.IndexOf("SEEN") != -1)
						CurrentMessage.Seen = true;
					if (flags.IndexOf("DELETED") != -1)
						CurrentMessage.Deleted = true;
					if (flags.IndexOf("FLAGGED") != -1)
						CurrentMessage.Flagged = true;
					if (flags.IndexOf("ANSWERED") != -1)
						CurrentMessage.Answered = true;
					if (flags.IndexOf("DRAFT") != -1)
						CurrentMessage.Draft = true;
				}
			}

			string uid = ExtractUid(line);
			if (uid.Length > 0)
				CurrentMessage.Uid = uid;

			// Example: "RFC822.SIZE 2048 " sets Size to 2048.
			string size = ImapParser.ExtractValue(line, sizeKey, " ");
			if (size.Length > 0)
				CurrentMessage.Size = long.Parse(size, GetInvariantFormat());

			string internalDate = ImapParser.ExtractValue(line, internalDateKey, "\"");
			if (internalDate.Length > 0)
				CurrentMessage.Date = DateTime.Parse(internalDate, CultureInfo.InvariantCulture);

			int structureStart = line.IndexOf(structureKey);
			if (structureStart != -1) {
				string structure = "";
				// Subtracting one keeps the opening parenthesis, so GetParenGroup receives a
				// balanced group. The new MailMessage replaces the current Message.
				ImapParser.GetParenGroup(line.Substring(structureStart + structureKey.Length - 1), ref structure);
				CurrentMessage.Message = new MailMessage(structure, true);
			}

			int envelopeStart = line.IndexOf(envelopeKey);
			if (envelopeStart != -1) {
				string envelope = "";
				// The substring begins at the space after ENVELOPE; when GetParenGroup reports a
				// group, its first character is dropped.
				if (ImapParser.GetParenGroup(line.Substring(envelopeStart + envelopeKey.Length - 1), ref envelope) > -1)
					envelope = envelope.Substring(1);

				CurrentMessage.Message.Subject = "";
				CurrentMessage.Message.To = string.Empty;
				CurrentMessage.Message.Cc = string.Empty;
				CurrentMessage.Message.Bcc = string.Empty;
				ParseEnvelope(envelope, CurrentMessage.Message);
			}
		}

		private string ExtractUid(string line)
		{
			string uid = "";
			// Scans after "FETCH", tracking parenthesis depth, and accepts "UID " only at depth 1,
			// or depth 0 when FETCH is absent. Example: "* 4 FETCH (UID 120 FLAGS (\Seen))"
			// returns "120".
			int position = line.IndexOf("FETCH");
			bool outsideFetch = position == -1;
			int depth = 0;

			for (position++; position < line.Length; position++) {
				char ch = line[position];
				if (ch == '(') {
					depth++;
				} else if (ch == ')') {
					depth--;
				} else if (position + 4 < line.Length && line.Substring(position, 4) == "UID ") {
					if ((outsideFetch && depth == 0) || (!outsideFetch && depth == 1)) {
						// The value ends at the next space or, failing that, at ")", so "(UID 7)"
						// returns "7".
						int end = line.IndexOf(' ', position + 5);
						if (end == -1)
							end = line.IndexOf(')', position + 5);
						if (end > -1)
							uid = line.Substring(position + 4, end - position - 4);
						break;
					}
				}
			}

			return uid;
		}

		internal void ParseEnvelope(string envelope, MailMessage message)
		{
			// Tokens are consumed in envelope order: date, subject, from, sender, reply-to, to,
			// cc, bcc, in-reply-to, message-id.
			string rest = envelope;

			string date = "";
			rest = ImapParser.GetToken(rest, ref date);
			if (!string.IsNullOrEmpty(date)) {
				try {
					message.Date = HeaderDictionary.ParseDate(date);
				} catch (Exception) {
					// An unparseable date becomes MinValue instead of failing the whole fetch.
					message.Date = DateTime.MinValue;
				}
			}

			string subject = "";
			rest = ImapParser.GetToken(rest, ref subject);

			// remove the escaping backslashes
			bool escaped = false;
			// Each backslash not itself escaped is removed and the next character kept. Example:
			// `a\"b\\c` becomes `a"b\c`.
			for (int i = 0; i < subject.Length; i++) {
				if (subject[i] == '\\' && !escaped) {
					escaped = true;
					continue;
				}
				if (escaped) {
					subject = subject.Remove(i - 1, 1);
					i--;
					escaped = false;
				}
			}
			message.Subject = subject;

			// from
			string addresses = "";
			rest = ImapParser.GetToken(rest, ref addresses);
			// The outer "(" of the address list is dropped, then one address group is parsed per
			// pass. From is overwritten each time, so the last address wins.
			if (addresses.Length > 0)
				addresses = addresses.Substring(1);

			int position = 0;
			while (position != -1) {
				string group = "";
				position = ImapParser.GetParenGroup(addresses, ref group);
				System.Net.Mail.MailAddress address = ImapParser.ParseMailAddress(group);
				if (address != null)
					message.From = address.ToString();

				if (position != -1 && addresses.Length > position + 1)
					addresses = addresses.Substring(position);
				else
					position = -1;
			}

			// sender
			rest = ImapParser.GetToken(rest, ref addresses);

			// reply-to
			rest = ImapParser.GetToken(rest, ref addresses);
			// The sender and reply-to tokens are read only to advance past them; ReplyTo is
			// cleared.
			message.ReplyTo = string.Empty;

			// to, cc and bcc
			var recipients = new System.Net.Mail.MailAddressCollection[3];
			// To, cc and bcc are read in that order into separate collections. Each is stored as
			// the collection's string form.
			for (int field = 0; field < recipients.Length; field++) {
				rest = ImapParser.GetToken(rest, ref addresses);
				if (addresses.Length > 0)
					addresses = addresses.Substring(1);

				recipients[field] = new System.Net.Mail.MailAddressCollection();
				position = 0;
				while (position != -1) {
					string group = "";
					position = ImapParser.GetParenGroup(addresses, ref group);
					System.Net.Mail.MailAddress address = ImapParser.ParseMailAddress(group);
					if (address != null)
						recipients[field].Add(address);

					if (position != -1 && addresses.Length > position + 1)
						addresses = addresses.Substring(position);
					else
						position = -1;
				}

				if (field == 0)
					message.To = recipients[field].ToString();
				else if (field == 1)
					message.Cc = recipients[field].ToString();
				else
					message.Bcc = recipients[field].ToString();
			}

			string inReplyTo = "";
			rest = ImapParser.GetToken(rest, ref inReplyTo);
			// Stored exactly as the token reads.
			message.Headers.SetValue("In-Reply-To", inReplyTo);

			string messageId = "";
			rest = ImapParser.GetToken(rest, ref messageId);
			message.Headers.SetValue("Message-ID", messageId);
		}

		#endregion

		#region IDisposable

		/// <summary>
		/// Releases the resources used by this instance of the Imap class.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			// Uses the same SyncRoot lock as Command.InternalExecute, so disposal does not overlap
			// a running command.
			lock (SyncRoot) {
				if (disposed)
					return;

				// If disposing equals true, dispose all managed
				// and unmanaged resources.
				if (disposing) {
					// Each message's MailMessage is disposed and any failure ignored. Mailboxes
					// ends as null, so commands cannot run on this instance afterwards.
					for (int x = 0; x < Mailboxes.Count; x++) {
						foreach (ImapMessage msg in Mailboxes[x]) {
							try {
								msg.Message.Dispose();
							} catch {
							}
						}
						((List<Mailbox>)Mailboxes)[x] = null;
					}
					Mailboxes.Clear();
					Mailboxes = null;
					try {
						// Directory.Delete without recursion removes only an empty directory; any
						// failure is ignored.
						System.IO.Directory.Delete(Attachment.Directory);
					} catch {
					}
				}

				// Call base class implementation.
				base.Dispose(disposing);

				// Set only after base.Dispose returns.
				disposed = true;
			}
		}

		#endregion
	}

	#endregion
}
