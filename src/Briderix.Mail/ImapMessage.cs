namespace Briderix.Mail
{
	using System;

	/// <summary>
	/// All flags start cleared, and Info starts as ImapMessageInfo.Empty until a fetch or store
	/// fills them in.
	/// </summary>
	public class ImapMessage : MessageBase
	{
		internal ImapMessage(Mailbox mailbox)
		{
			Mailbox = mailbox;
			Info = ImapMessageInfo.Empty;
			Answered = false;
			Flagged = false;
			Draft = false;
			Recent = false;
			Seen = false;
			Deleted = false;
		}

		/// <summary>
		/// Indicates whether the message is marked as answered.
		/// </summary>
		public bool Answered { get; internal set; }

		/// <summary>
		/// Copies a message from one mailbox to another without changing the selected mailbox on the server.
		/// </summary>
		/// <param name="destination">The mailbox to copy the message to.</param>
		public void CopyTo(Mailbox destination)
		{
			ImapCommands.CopyCommand command = new ImapCommands.CopyCommand(this, destination);
			command.Execute();
		}

		/// <summary>
		/// The date of the message.
		/// </summary>
		public DateTime Date { get; internal set; }

		/// <summary>
		/// Indicates whether the message is marked as deleted.
		/// </summary>
		public bool Deleted { get; internal set; }

		/// <summary>
		/// Indicates whether the message is marked as a draft.
		/// </summary>
		public bool Draft { get; internal set; }

		/// <summary>
		/// Indicates whether the message is marked as flagged.
		/// </summary>
		public bool Flagged { get; internal set; }

		/// <summary>
		/// Gets the message from the connected server and stores the result in the Message property.
		/// </summary>
		public void Get()
		{
			// An Id of 0 is treated as an expunged message, so the fetch is refused before any
			// command is built.
			if (Id == 0)
				throw new ProtocolException(ImapCommands.LocalizedStrings.LocalizeString("MessageExpunged"));

			ImapCommands.FetchCommand command = new ImapCommands.FetchCommand(this);
			command.Execute();
		}

		/// <summary>
		/// Gets the specified parts of the message and stores the result in the Message property.
		/// </summary>
		/// <param name="sections">A custom collection of sections to get from the message.</param>
		public void Get(ImapMessageInfo sections)
		{
			if (Id == 0)
				throw new ProtocolException(ImapCommands.LocalizedStrings.LocalizeString("MessageExpunged"));

			ImapCommands.FetchCommand command = new ImapCommands.FetchCommand(this, sections);
			command.Execute();
		}

		/// <summary>
		/// Gets the specified parts of the message and writes them to a stream.
		/// </summary>
		/// <param name="destination">The stream that the message will be written to.</param>
		/// <param name="sections">A custom collection of sections to get from the message.</param>
		public void Get(System.IO.Stream destination, ImapMessageInfo sections)
		{
			if (Id == 0)
				throw new ProtocolException(ImapCommands.LocalizedStrings.LocalizeString("MessageExpunged"));

			// The fetched sections go to the caller's stream instead of the Message property.
			new ImapCommands.FetchCommand(this, sections) { TargetStream = destination }.Execute();
		}

		/// <summary>
		/// Gets the specified part of the message and prepares it for decoding.
		/// </summary>
		/// <param name="part">The part to receive and prepare.</param>
		/// <param name="peek">True, if the message should not be marked as seen, false otherwise.</param>
		/// <returns>The part's data stream.</returns>
		public System.IO.Stream GetPart(Part part, bool peek)
		{
			if (Id == 0)
				throw new ProtocolException(ImapCommands.LocalizedStrings.LocalizeString("MessageExpunged"));

			// When peek is true, the fetch asks the server not to mark the message as seen.
			ImapCommands.FetchCommand command = new ImapCommands.FetchCommand(this, part, peek);
			command.Execute();

			// The encoding stream is taken only after Execute has run, so it reflects the data
			// just fetched into the part.
			return part.GetEncodingStream();
		}

		/// <summary>
		/// Gets the message into as defined by the ImapMessageInfo option.
		/// </summary>
		public ImapMessageInfo Info { get; internal set; }

		/// <summary>
		/// The mailbox that the message is contained by.
		/// </summary>
		public Mailbox Mailbox { get; internal set; }

		/// <summary>
		/// Indicates whether the message is recent.
		/// </summary>
		public bool Recent { get; internal set; }

		/// <summary>
		/// Indicates whether the message has been seen.
		/// </summary>
		public bool Seen { get; internal set; }

		/// <summary>
		/// Updates the message's flags with the specified flags.
		/// </summary>
		/// <param name="set">True, is the flags should be set from scratch, false otherwise.</param>
		/// <param name="flags">The flags to update.</param>
		public ImapResponse Update(bool set, ImapFlags flags)
		{
			// When set is true, the given flags replace the existing ones; when false, they are
			// applied to them.
			ImapCommands.StoreCommand command = new ImapCommands.StoreCommand(this, set, flags);
			// The result is cast with as, so a result that is not an ImapResponse is returned as
			// null rather than throwing.
			return command.Execute() as ImapResponse;
		}
	}
}
