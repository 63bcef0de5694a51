using System;
using Briderix.Mail;

namespace ImapCommands
{
	internal class Command
	{
		/// <summary>
		/// Characters that require a name to be quoted.
		/// </summary>
		private static char[] QuoteChars = { '(', ')', '{', ' ', ']', '"', '\\', '%', '*' };

		internal Imap Client;
		protected byte[] pendingData;

		public Command(string name, Imap imap)
		{
			Name = name;
			pendingData = null;
			Client = imap;
			Tag = Client.NextTag();
			Response = new ImapResponse();
		}

		/// <summary>
		/// Gets the name of this instance.
		/// </summary>
		public string Name { get; protected set; }

		/// <summary>
		/// Gets the alpha-numeric prefix
		/// </summary>
		public string Tag { get; protected set; }

		/// <summary>
		/// Gets or sets the response from the remote server.
		/// </summary>
		public ImapResponse Response { get; set; }

		/// <summary>
		/// Returns the command line without its tag.
		/// </summary>
		protected virtual string InternalToString()
		{
			return Name;
		}

		/// <summary>
		/// Quotes a name when it is empty or contains special characters.
		/// </summary>
		public static string QuoteName(string s)
		{
			if (string.IsNullOrEmpty(s))
				return "\"\"";

			if (s.IndexOfAny(QuoteChars) != -1)
				return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

			return s;
		}

		/// <summary>
		/// Returns the value that follows the given name in the data, up to the next space.
		/// </summary>
		public static string ExtractValue(string data, string name)
		{
			// One character after the name is skipped as a separator; "UIDNEXT 42 ]" with name
			// "UIDNEXT" gives "42". An absent name or no following space gives an empty string.
			int start = data.IndexOf(name);
			if (start == -1)
				return "";

			start += name.Length;
			int end = data.IndexOf(" ", start + 1);
			if (end == -1)
				return "";

			return data.Substring(start + 1, end - (start + 1));
		}

		/// <summary>
		/// When overriden in a derived class, prepares the command before it is sent.
		/// </summary>
		internal virtual void Prepare()
		{
		}

		/// <summary>
		/// When overriden in a derived class, handles a response received for this command.
		/// </summary>
		public virtual bool ProcessData(ImapResponse data)
		{
			return false;
		}

		/// <summary>
		/// When overriden in a derived class, returns the result once the command has completed.
		/// </summary>
		protected virtual object InternalComplete()
		{
			return Response;
		}

		public override string ToString()
		{
			// Every command line is the tag, a space, the command text and CRLF.
			return Tag + " " + InternalToString() + "\r\n";
		}

		/// <summary>
		/// Executes the action that this instance represents.
		/// </summary>
		public object Execute()
		{
			return InternalExecute();
		}

		/// <summary>
		/// When overriden in a derived class, a subclass provides additional to execute.
		/// </summary>
		public virtual object InternalExecute()
		{
			try {
				// Counts every command inside this method, including those still waiting for the
				// lock; an IDLE is dropped when another command is already counted.
				Client.IssuedCommands++;
				// An active IDLE is ended before waiting on SyncRoot, so this command is not left
				// waiting behind it.
				lock (Client.Mailboxes) {
					IdleCommand idler = Client.ActiveCommand as IdleCommand;
					if (idler != null) {
						Client.ActiveCommand = null;
						idler.Deactivate();
					}
				}
				lock (Client.SyncRoot) {
					try {
						Client.ActiveCommand = this;
						if (this is IdleCommand && Client.IssuedCommands > 1)
							return null;
						Prepare();
						var commandLine = ToString();
						object retval = null;
						// A null command line sends nothing and returns null.
						if (commandLine != null) {
							Client.SendText(commandLine);
							Client.ProcessResponses(this);
							retval = InternalComplete();
						}
						return retval;
					} finally {
						// Cleared on every exit, including exceptions, so no finished command
						// stays active.
						Client.ActiveCommand = null;
					}
				}
			} finally {
				Client.IssuedCommands--;
			}
		}
	}

	internal class CloseCommand : Command
	{
		public CloseCommand(Imap imap) : base("CLOSE", imap)
		{
		}

		protected override object InternalComplete()
		{
			base.InternalComplete();
			// The current mailbox is cleared whatever the response status.
			Client.CurrentMailbox = null;
			return Response;
		}
	}

	internal class NoopCommand : Command
	{
		public NoopCommand(Imap imap) : base("NOOP", imap)
		{
		}
	}
}
