/*
 * A single message on a POP3 server, identified by its sequence number; its Get overloads hand it
 * to Pop.RetrieveMessage to fetch it whole or only its headers and first body lines.
 */
using System;
using System.IO;

namespace Briderix.Mail {
	public class PopMessage : MessageBase {

		//
		// Private variables
		//
		Pop pop;
		/// <summary>
		/// BodyLines -2 marks a message not yet fetched, which keeps it apart from -1, the value
		/// RetrieveMessage uses for a full RETR.
		/// </summary>
		internal PopMessage(Pop pop, int id) {
			this.pop = pop;
			this.Id = id;
			Deleted = false;
			BodyLines = -2;
	}

		//
		// Lines of body retrieved
		//
		public int BodyLines { get; internal set; }

		//
		// Marked for deletion on session close
		//
		public Boolean Deleted { get; set; }


		/// <summary>
		/// Get complete message 
		/// </summary>
		public void Get() {
			// Each call replaces Message with a new MailMessage, and the reply is written into its
			// encoding stream. The Stream overloads leave Message untouched.
			Message = new MailMessage();
			pop.RetrieveMessage(this, Message.GetEncodingStream(), -1);
		}

		/// <summary>
		/// Fetches with TOP, limited to bodyLines body lines.
		/// </summary>
		public void Get(int bodyLines) {
			Message = new MailMessage();
			pop.RetrieveMessage(this, Message.GetEncodingStream(), bodyLines);
		}

		public void Get(Stream destination) {
			pop.RetrieveMessage(this, destination, -1);
		}

		public void Get(Stream destination, int bodyLines) {
			pop.RetrieveMessage(this, destination, bodyLines);
		}
		//
		// Headers retrieved
		//
		public PopMessageInfo Info { get; internal set; }
	}

}
