/*
 * Sends a given command line and records every response. With a byte buffer the line announces a
 * {n} literal, and on the server's continuation the bytes are sent followed by a line break;
 * completion returns all recorded responses.
 */
namespace ImapCommands
{
	using System.Collections.Generic;
	using Briderix.Mail;

	class RawCommand : Command
	{
		internal List<ImapResponse> Responses = new List<ImapResponse>();

		public RawCommand(string command, Imap imap)
			: base(command, imap)
		{
		}

		public RawCommand(string command, byte[] buffer, Imap imap)
			: base(command, imap)
		{
			pendingData = buffer;
		}

		public override bool ProcessData(ImapResponse data)
		{
			Responses.Add(data);

			if (data.ResponseType == ImapResponseType.Continuation)
			{
				//The server is ready for the literal, so send it
				Client.SendBytes(pendingData, 0, pendingData.Length);
				Client.SendText("\r\n");
				return true;
			}

			return false;
		}

		protected override string InternalToString()
		{
			string s = Name;

			if (pendingData != null)
				s = s + " {" + pendingData.Length + "}";

			return s;
		}

		protected override object InternalComplete()
		{
			return Responses.ToArray();
		}
	}
}
