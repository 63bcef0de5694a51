/*
 * Starts IDLE only when the capability list contains IDLE, ignoring case. Prepare saves the socket
 * receive timeout and sets it to zero, and Deactivate sends DONE and restores the saved value, so
 * Deactivate must follow Prepare.
 */
namespace ImapCommands
{
	using Briderix.Mail;

	class IdleCommand : Command
	{
		int timeout;
		public IdleCommand(Imap imap)
			: base("IDLE", imap)
		{
		}

		public void Deactivate()
		{
			Client.Connection.Write("DONE\r\n");
			Client.Connection.SocketOption.ReceiveTimeout = timeout;
		}

		internal override void Prepare()
		{
			bool ok = false;
			foreach (string capability in Client.Capabilities)
			{
				if (capability.Equals("IDLE", System.StringComparison.OrdinalIgnoreCase))
					ok = true;
			}

			if (!ok)
				throw new System.NotSupportedException(LocalizedStrings.LocalizeString("IdleNotSupported"));

			timeout = Client.Connection.SocketOption.ReceiveTimeout;
			Client.Connection.SocketOption.ReceiveTimeout = 0;
		}
	}
}
