namespace Briderix.Mail
{
	using System;

	/// <summary>
	/// Base progress data. Values are fixed at construction, and only code in this assembly can
	/// create instances.
	/// </summary>
	public class ProgressEventArgs : EventArgs
	{
		internal ProgressEventArgs(long position, long length, bool final)
		{
			Position = position;
			Length = length;
			Final = final;
		}

		/// <summary>
		/// Indicates whether this is the last progress notification of the transfer.
		/// </summary>
		public bool Final { get; private set; }

		/// <summary>
		/// Gets the current position of the transfer.
		/// </summary>
		public long Position { get; private set; }

		/// <summary>
		/// Gets the total length of the transfer.
		/// </summary>
		public long Length { get; private set; }
	}

	/// <summary>
	/// Adds the message being transferred to the base progress data.
	/// </summary>
	public class ImapProgressEventArgs : ProgressEventArgs
	{
		internal ImapProgressEventArgs(ImapMessage message, long position, long length, bool final)
			: base(position, length, final)
		{
			Message = message;
		}

		/// <summary>
		/// Gets the message that is being downloaded or uploaded.
		/// </summary>
		public ImapMessage Message { get; private set; }
	}

	/// <summary>
	/// Pairs the server response with the messages it affected. The array is stored as given, and
	/// callers can read and change its items.
	/// </summary>
	public class ImapUpdateEventArgs : EventArgs
	{
		internal ImapUpdateEventArgs(ImapResponse response, ImapMessage[] messages)
		{
			Response = response;
			Messages = messages;
		}

		/// <summary>
		/// Gets the response received from the server.
		/// </summary>
		public ImapResponse Response { get; private set; }

		/// <summary>
		/// Gets the messages affected by the update.
		/// </summary>
		public ImapMessage[] Messages { get; private set; }

	}

	/// <summary>
	/// The class containing data for alert messages received from the server.
	/// </summary>
	public class ImapAlertEventArgs : EventArgs
	{
		internal ImapAlertEventArgs(string message)
		{
			Message = message;
		}

		/// <summary>
		/// Gets the message received from the server.
		/// </summary>
		public string Message { get; private set; }
	}
}
