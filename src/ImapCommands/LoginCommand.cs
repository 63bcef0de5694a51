/*
 * LOGIN whose wire text is whatever ClientText holds; execution is handed entirely to
 * ImapAuthenticator.Authenticate.
 */
namespace ImapCommands
{
	class LoginCommand : Command
	{
		internal string ClientText;
		public LoginCommand(Briderix.Mail.Imap imap)
			: base("LOGIN", imap)
		{
		}
		protected override string InternalToString()
		{
			return ClientText;
		}
		public override object InternalExecute()
		{
			return ImapAuthenticator.Authenticate(this);
		}
		internal override void Prepare()
		{
		}
	}
}
