/*
 * Moves a MIME part to or from raw bytes. Read writes out a part's headers and then switches to
 * its encoded content. Write parses incoming bytes: header bytes are collected until the header
 * block ends, then a part is built and the rest goes to its content stream. The keepRawData
 * constructor also keeps a copy of every written byte, which is attached to the part it builds.
 */
using Briderix.Mail;
using System;
using System.IO;

namespace ImapCommands
{
	internal class PartStream : ForwardingStream
	{
		/// <summary>
		/// Null in the parsing constructor until the header block is complete or Flush builds the
		/// part.
		/// </summary>
		private Part part;

		private MemoryStream rawBuffer;

		/// <summary>
		/// Set when a plain text body does not end in CRLF, so that Read adds one.
		/// </summary>
		private bool appendLineBreak;

		/// <summary>
		/// The part whose content follows the headers during reading; this can be a nested child
		/// when single-child multiparts are collapsed.
		/// </summary>
		private Part currentPart;

		private long writtenLength;

		internal PartStream(Part p)
		{
			this.part = p;
		}

		internal PartStream(bool keepRawData)
		{
			this.part = null;
			if (keepRawData)
			{
				this.rawBuffer = new MemoryStream();
			}
		}

		internal Part GetPart()
		{
			return this.part;
		}

		/// <summary>
		/// Returns the bytes written if any; otherwise the part's own length.
		/// </summary>
		public override long Length
		{
			get
			{
				if (this.writtenLength > 0L)
				{
					return this.writtenLength;
				}
				return this.part.Length;
			}
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			HeaderDictionary headerDictionary;
			Textpart textpart;
			if (this.innerStream == null)
			{
				this.currentPart = this.part;



				// A message with no parts is written as text/plain with a body of one CRLF.
				if (this.currentPart is MailMessage && (this.currentPart as MailMessage).Parts.Count == 0)
				{
					this.currentPart = new Textpart("\r\n");
					headerDictionary = this.part.Headers.Copy();

					headerDictionary.ContentType = new ContentType("text/plain");
					this.innerStream = headerDictionary.OpenReadStream();
				}

				else if (this.currentPart is Multipart && (this.currentPart as Multipart).Parts.Count == 1)
				{
					// Collapses chains of single-child multiparts. For example, multipart/mixed
					// holding multipart/alternative holding one text part becomes that text part.
					// It keeps the outer headers but takes the inner type, transfer encoding and
					// disposition.
					while (this.currentPart is Multipart && (this.currentPart as Multipart).Parts.Count == 1)
					{
						this.currentPart = (this.currentPart as Multipart).Parts[0];
					}
					HeaderDictionary innerHeaders = this.part.Headers.Copy();
					innerHeaders.ContentType = this.currentPart.ContentType;
					if (this.currentPart is Resource)
					{
						innerHeaders.TransferEncoding = (this.currentPart as Resource).TransferEncoding;
					}
					if (this.currentPart is Attachment)
					{
						innerHeaders.ContentDisposition = (this.currentPart as Attachment).ContentDisposition;
					}
					this.innerStream = innerHeaders.OpenReadStream();
					if (this.currentPart is Textpart)
					{
						textpart = (this.currentPart as Textpart);
						// Base64 and quoted-printable content is excluded from the trailing CRLF
						// check.
						if (textpart.TransferEncoding != TransferEncoding.Base64 && textpart.TransferEncoding != TransferEncoding.QuotedPrintable && textpart.Content != null && !textpart.Content.EndsWith("\r\n"))
						{
							this.appendLineBreak = true;
						}
					}
				}
				else
				{
					this.innerStream = this.currentPart.Headers.OpenReadStream();
				}
			}
			int total = 0;
			// When the header stream runs out, the same call continues into the content stream.
			// Running out of content ends the loop early, so a return below count, or 0, marks the
			// end.
			while (total < count)
			{
				int read = this.innerStream.Read(buffer, offset + total, count - total);
				this.streamPosition += read;
				total += read;
				if (read == 0)
				{
					if (!(this.innerStream is HeaderStream))
					{
						break;
					}
					this.innerStream = this.currentPart.GetContentEncodingStream();
					if (this.appendLineBreak)
					{
						// Seeks to the end to add CRLF and then back to 0, so the content stream
						// must support seeking.
						this.innerStream.Position = this.innerStream.Length;
						this.innerStream.Write(MimeConstants.CrLfBytes, 0, 2);
						this.innerStream.Position = 0L;
					}
				}
			}
			return total;
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			this.writtenLength += count;
			if (this.rawBuffer != null)
			{
				this.rawBuffer.Write(buffer, offset, count);
			}
			int written = 0;
			if (this.innerStream == null)
			{
				// An existing MailMessage is cleared and its own headers are parsed until a blank
				// line.
				if (this.part is MailMessage)
				{
					(this.part as MailMessage).Clear();
					this.innerStream = new DelimiterStream(this.part.Headers.OpenReadStream(), MimeConstants.CrLfCrLfBytes);
				}
				else
				{
					// A first byte of 13 (CR) means the data opens with an empty line, so there
					// are no headers and a single CRLF ends the header section.
					if (count > 0 && buffer[offset] == 13)
					{
						this.innerStream = new DelimiterStream(new HeaderDictionary().OpenReadStream(), MimeConstants.CrLfBytes);
					}
					else
					{
						this.innerStream = new DelimiterStream(new HeaderDictionary().OpenReadStream(), MimeConstants.CrLfCrLfBytes);
					}
				}
			}
			if (this.innerStream is DelimiterStream)
			{
				DelimiterStream delimited = this.innerStream as DelimiterStream;
				// WriteToLimit returns how many bytes the header section used; the rest of this
				// buffer is then written as body below.
				written = delimited.WriteToLimit(buffer, offset, count);
				if (!delimited.CanWrite)
				{
					HeaderStream headerStream = delimited.innerStream as HeaderStream;
					// Adds a CRLF after the header bytes before flushing the header stream.
					headerStream.Write(MimeConstants.CrLfBytes, 0, 2);
					headerStream.Flush();
					if (this.part is MailMessage)
					{
						MailMessage mailMessage = this.part as MailMessage;
						if (mailMessage.ContentType == null)
						{
							// A message with no Content-Type is turned into multipart/mixed with
							// MIME-Version 1.0, and its body feeds a MultipartAttachmentStream
							// over its parts.
							this.innerStream = new MultipartAttachmentStream(mailMessage.Parts);
							mailMessage.SetContentType("multipart/mixed");
							mailMessage.Headers.SetValue("MIME-Version", "1.0");
						}
						else
						{
							// The content headers move to a new child part, and the message itself
							// becomes multipart/mixed with no disposition or transfer encoding.
							// Body bytes go to the child's content stream.
							if (!mailMessage.ContentType.MediaType.StartsWith("multipart", StringComparison.OrdinalIgnoreCase))
							{
								HeaderDictionary headerDictionary = new HeaderDictionary();
								headerDictionary.ContentType = mailMessage.Headers.ContentType;
								headerDictionary.ContentDisposition = mailMessage.Headers.ContentDisposition;
								headerDictionary.TransferEncoding = mailMessage.Headers.TransferEncoding;
								Part item = headerDictionary.CreatePart();
								mailMessage.SetContentType("multipart/mixed");
								mailMessage.Headers.ContentDisposition = null;
								mailMessage.Headers.TransferEncoding = TransferEncoding.None;
								mailMessage.Headers.Update();
								mailMessage.Parts.Add(item);
								this.innerStream = item.GetContentEncodingStream();
							}
							else
							{
								this.innerStream = mailMessage.GetContentEncodingStream();
							}
						}
					}
					else
					{
						// Parsing mode builds the part from the collected headers. A MailMessage
						// takes its full encoding stream; any other part takes only its content
						// stream.
						this.part = headerStream.Headers.CreatePart();
						this.part.RawData = this.rawBuffer;
						if (this.part is MailMessage)
						{
							this.innerStream = this.part.GetEncodingStream();
						}
						else
						{
							this.innerStream = this.part.GetContentEncodingStream();
						}
					}
				}
			}
			if (!(this.innerStream is DelimiterStream))
			{
				this.innerStream.Write(buffer, offset + written, count - written);
			}
			// Counts every byte passed in, headers included.
			this.streamPosition += count;
		}

		/// <summary>
		/// If the data ended inside the header block, builds the part from the headers collected so
		/// far, so GetPart does not stay null.
		/// </summary>
		public override void Flush()
		{
			base.Flush();
			if (this.part == null && this.innerStream is DelimiterStream)
			{
				DelimiterStream delimited = this.innerStream as DelimiterStream;
				HeaderStream headerStream = delimited.innerStream as HeaderStream;
				this.part = headerStream.Headers.CreatePart();
			}
		}
	}
}
