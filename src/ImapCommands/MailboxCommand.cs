/*
 * Base for commands that send one mailbox name after the command name. The name-based constructors
 * look the path up in the client's mailboxes or in a given collection, and create a new Mailbox
 * with that path when no match is found. A null or empty name leaves TargetMailbox null.
 */
namespace ImapCommands
{
	internal class MailboxCommand : Command
	{
		protected Briderix.Mail.Mailbox TargetMailbox;

		public MailboxCommand(string name, string mailboxName, Briderix.Mail.Imap imap)
			: base(name, imap)
		{
			if (string.IsNullOrEmpty(mailboxName))
			{
				TargetMailbox = null;
				return;
			}

			MailboxName = mailboxName;

			if (imap.Mailboxes != null)
			{
				foreach (Briderix.Mail.Mailbox box in imap.Mailboxes)
				{
					if (box.PathName == mailboxName)
					{
						TargetMailbox = box;
						break;
					}
				}
			}
			if (TargetMailbox == null)
			{
				TargetMailbox = new Briderix.Mail.Mailbox(Client);
				TargetMailbox.PathName = mailboxName;
			}
		}

		public MailboxCommand(string name, string mailboxName, Briderix.Mail.Imap imap, Briderix.Mail.MailboxCollection boxes)
			: base(name, imap)
		{
			if (mailboxName == null || mailboxName.Length == 0)
			{
				TargetMailbox = null;
				return;
			}

			MailboxName = mailboxName;

			if (boxes != null)
			{
				foreach (Briderix.Mail.Mailbox box in boxes)
				{
					if (box.PathName == mailboxName)
					{
						TargetMailbox = box;
						break;
					}
				}
			}
			if (TargetMailbox == null)
			{
				TargetMailbox = new Briderix.Mail.Mailbox(Client);
				TargetMailbox.PathName = mailboxName;
			}
		}

		public MailboxCommand(string name, Briderix.Mail.Mailbox box)
			: base(name, box.Imap)
		{
			if (box == null)
			{
				MailboxName = "";
				return;
			}

			MailboxName = box.PathName;
			TargetMailbox = box;
		}

		protected override string InternalToString()
		{
			// Needs TargetMailbox; after an empty-name constructor it is null, and this line
			// throws.
			return Name + " " + TargetMailbox.EncodedName;
		}

		public string MailboxName { get; set; }
	}
}
