/*
 * Base for commands that act on messages in a mailbox: Prepare first selects the target mailbox
 * unless it is already selected with matching access, and GetMessageSet builds the comma-separated
 * message list.
 */
namespace ImapCommands
{
	using System.Text;
	using Briderix.Mail;

	internal abstract class SelectMailboxCommand : MailboxCommand
	{
		internal bool Writable = true;

		public SelectMailboxCommand(string name, Mailbox box, bool write)
			: base(name, box)
		{
			Writable = write;
		}

		public SelectMailboxCommand(string name, Mailbox box)
			: base(name, box)
		{
		}

		protected override string InternalToString()
		{
			return Name;
		}

		internal override void Prepare()
		{
			base.Prepare();

			// Reselects when nothing is selected, another mailbox is selected, or ReadOnly equals
			// Writable, meaning a read-only selection when writing or a writable one when reading.
			if (Client.SelectedMailbox == null || !Client.SelectedMailbox.Equals(TargetMailbox) || Client.SelectedMailbox.ReadOnly == Writable)
			{
				SelectCommand command = new SelectCommand(TargetMailbox, Writable);
				command.Execute();
			}
		}

		/// <summary>
		/// UIDs are used only when every message has one, otherwise sequence numbers; UIDs '5' and
		/// '9' give '5,9'.
		/// </summary>
		protected string GetMessageSet(ImapMessage[] messages)
		{
			StringBuilder set = new StringBuilder();
			bool useUids = AllHaveUids(messages);
			bool separate = false;

			foreach (ImapMessage message in messages)
			{
				if (separate)
					set.Append(",");
				else
					separate = true;

				if (useUids)
					set.Append(message.Uid);
				else
					set.Append(message.Id);
			}

			return set.ToString();
		}

		protected bool AllHaveUids(ImapMessage[] messages)
		{
			// An empty array reports false, so sequence numbers are chosen and the set is empty.
			if (messages.Length == 0)
				return false;

			foreach (ImapMessage message in messages)
			{
				if (message.Uid.Length == 0)
					return false;
			}

			return true;
		}
	}
}
