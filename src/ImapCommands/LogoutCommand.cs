/*
 * Before LOGOUT, closes the current mailbox if one is open, swallowing any failure so the logout
 * still goes ahead.
 */
namespace ImapCommands
{
	class LogoutCommand : Command
	{
		public LogoutCommand(Briderix.Mail.Imap imap)
			: base("LOGOUT", imap)
		{
		}

		internal override void Prepare()
		{
			try
			{
				if (Client.CurrentMailbox != null)
				{
					CloseCommand command = new CloseCommand(this.Client);
					command.Execute();
				}
			}
			catch
			{
			}
		}
	}
}
