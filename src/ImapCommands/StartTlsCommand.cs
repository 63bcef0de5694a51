/*
 * Sends STARTTLS with no arguments, leaving all handling to the base command.
 */
namespace ImapCommands
{
	class StartTlsCommand : Command
	{
		public StartTlsCommand(Briderix.Mail.Imap imap)
			: base("STARTTLS", imap)
		{
		}
	}
}
