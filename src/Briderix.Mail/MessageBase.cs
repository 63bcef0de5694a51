namespace Briderix.Mail
{
	public abstract class MessageBase
	{
		/// <summary>
		/// Only this assembly can create or derive from it. A new message has no UID (empty
		/// string), Id 0 and size 0 until a server response fills them.
		/// </summary>
		internal MessageBase()
		{
			Message = new MailMessage();
			Size = 0;
			Tag = null;
			Uid = "";
			Id = 0;
		}

		/// <summary>
		/// The message's message ID.
		/// </summary>
		public int Id { get; internal set; }

		/// <summary>
		/// The gets/sets the size, in octets, of the message on the server.
		/// </summary>
		public long Size { get; internal set; }

		/// <summary>
		/// Gets/sets a tag used by user code to store additional information with the message.
		/// </summary>
		public object Tag { get; set; }

		/// <summary>
		/// Gets the message object associated with the ImapMessage object.
		/// </summary>
		public MailMessage Message { get; set; }

		/// <summary>
		/// Gets the message's UID value.
		/// </summary>
		public string Uid { get; internal set; }
	}
}
