using System.IO;

using Briderix.Mail;

namespace ImapCommands {
	///<summary>Defines the base class for reading or writing resources</summary>
	internal class ResourceStream : StreamWrapper {
		internal Resource resource;

		public ResourceStream (Resource part, Stream innerStream) : base (innerStream)
		{
			resource = part;
		}

		///<summary>Writes a block of bytes to the stream.</summary>
		public override void Write (byte[] buffer, int offset, int count) {
			base.Write (buffer, offset, count);
		}
		
		public override void Flush () {
			base.Flush ();
			if (innerStream is MemoryStream) {
				// Each flush replaces Content with the whole buffer written so far.
				resource.Content = (innerStream as MemoryStream).ToArray ();
			}
		}

		public override void Close () {
			// Only file streams are closed; a memory stream stays open.
			if (innerStream is FileStream) {
				innerStream.Close ();
			}
		}
	}
}
