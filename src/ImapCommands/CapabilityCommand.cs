/*
 * Sends CAPABILITY and, on the untagged CAPABILITY reply, replaces the client's capability list
 * with its explanation split on spaces; all other responses are left unhandled.
 */
namespace ImapCommands
{
	using System;
	using Briderix.Mail;

	class CapabilityCommand : Command
	{
		public CapabilityCommand(Imap imap)
			: base("CAPABILITY", imap)
		{
		}

		internal override void Prepare()
		{
		}

		public override bool ProcessData(ImapResponse data)
		{
			if (data.ResponseType == ImapResponseType.Data && data.Operation == "CAPABILITY")
			{
				/* Capability response sets the available capabilities */
				Client.Capabilities = data.Explanation.Split(MimeConstants.SpaceChars, StringSplitOptions.RemoveEmptyEntries);
				return true;
			}

			return false;
		}
	}
}
