/*
 * Splits written text into MIME parts and turns embedded uuencoded files into attachments. Bytes
 * flow through a DelimiterStream whose marker depends on writeState. Text goes to a Textpart until
 * a begin-line prefix, and the rest of that line is gathered as the file name. The body then goes
 * to a uuencode Attachment until the end marker, after which a new Textpart starts. Reading is not
 * supported.
 */
using System;
using System.IO;
using System.Text;

using Briderix.Mail;

namespace ImapCommands {

	internal class MultipartAttachmentStream : ForwardingStream {
		private WriteState writeState = WriteState.Text;
		private DelimiterStream delimiterStream;
		private MultipartContent multipart;
		
		public MultipartAttachmentStream (MultipartContent content) {
			multipart = content;
		}
		
		public override int Read (byte[] buffer, int offset, int count) {
			throw new NotSupportedException ();
		}
		
		public override void Write (byte[] buffer, int offset, int count) {
			if (delimiterStream == null) {
				writeState = WriteState.Text;
				Textpart part = new Textpart ((string)null);
				multipart.Add (part);
				delimiterStream = new DelimiterStream (part.GetContentEncodingStream (), MimeConstants.BeginPrefixBytes);
				// A CR LF is written first so that a begin line at the very start of the data
				// still matches the marker, which starts with CR LF. Flush strips this CR LF from
				// the text part again.
				delimiterStream.WriteToLimit (MimeConstants.CrLfBytes, 0, 2);
			}
			while (count > 0) {
				// WriteToLimit reports how many bytes it consumed, so after each change of state
				// the remainder goes to the next delimiter stream.
				int written = delimiterStream.WriteToLimit (buffer, offset, count);
				offset += written;
				count -= written;
				if (!delimiterStream.CanWrite) {
					switch (writeState) {
						case WriteState.Text:
							// The text part is stored and trimmed, then the file-name line is
							// gathered in memory up to the next CR LF.
							Flush();
							delimiterStream = new DelimiterStream (new MemoryStream (), MimeConstants.CrLfBytes);
							writeState = WriteState.FileName;
							break;
						case WriteState.FileName:
							string beginLine = Encoding.ASCII.GetString ((delimiterStream.innerStream as MemoryStream).ToArray ());
							HeaderDictionary header = new HeaderDictionary ();
							header.ContentDisposition = new ContentDisposition ("attachment");
							// The gathered text begins after "begin ". Substring(4) skips the
							// first four characters, such as the mode and its space in "644
							// photo.jpg", and the rest becomes the file name.
							header.ContentDisposition.FileName = beginLine.Substring (4).Trim ();
							header.TransferEncoding = TransferEncoding.Uuencode;
							Attachment attachment = new Attachment (header);
							multipart.Add (attachment);
							attachment.TransferEncoding = TransferEncoding.Uuencode;
							delimiterStream = new DelimiterStream (attachment.GetContentEncodingStream(), MimeConstants.UuEndBytes);
							writeState = WriteState.FileBody;
							break;
						case WriteState.FileBody:
							// The attachment's stream is flushed so it can finish any buffered
							// data before a new text part starts.
							delimiterStream.Flush ();
							delimiterStream.Close ();
							Textpart text = new Textpart ((string)null);
							multipart.Add (text);
							delimiterStream = new DelimiterStream (text.GetContentEncodingStream (), MimeConstants.BeginPrefixBytes);
							writeState = WriteState.Text;
							break;
					}
				}				
			}
		}

		public override void Flush () {
			if (delimiterStream != null) {
				delimiterStream.Flush ();
				// For a text part whose stream is a ResourceStream, the CR LF added when the part
				// was created is removed from its content.
				if (writeState == WriteState.Text && delimiterStream.innerStream is ResourceStream) {
					Textpart part = (delimiterStream.innerStream as ResourceStream).resource as Textpart;
					if (part.Content.Length > 2 && part.Content.StartsWith (MimeConstants.CrLf)) {
						part.Content = part.Content.Substring (2);
					}
				}
			}
		}

		private enum WriteState {
			Text,
			FileName,
			FileBody
		}
	}
}
