using System;
using System.IO;

namespace ImapCommands {
	///<summary>Defines a stream that will decode Base64 text within a stream.</summary>
	internal class Base64EncodeStream : ResourceStream {
		private int charCount;
		private byte[] readBuffer = new byte[57];
		/// <summary>
		/// Fits a 76-character line (57 bytes give 57 / 3 * 4 = 76) plus the CR LF added by Read.
		/// </summary>
		private char[] lineChars = new char[78];
		private MemoryStream pendingOutput = new MemoryStream (78);
		
		public Base64EncodeStream (Briderix.Mail.Resource part, Stream innerStream)
		    : base (part, innerStream)
		{
		}
		
		///<summary>Buffers Base64 text and writes the decoded data to the inner stream.</summary>
		///<remarks>Line breaks and other characters below '*' end the current line.</remarks>
		public override void Write (byte[] buffer, int offset, int count) {
			int maxIndex = offset + count;
			for (int index = offset; index < maxIndex; index++) {
				// Only whitespace and control bytes fall below '*'; every Base64 character, '='
				// included, is above it.
				if (buffer[index] < (byte)'*') {
					if (charCount > 0) {
						DecodeLine ();
					}
					continue;
				}
				// Caps an unbroken line at 76 characters so lineChars cannot overflow.
				if (charCount == 76) {
					DecodeLine ();
				}
				lineChars[charCount++] = (char)buffer[index];
			}
		}
		
		///<summary>Reads data from the inner stream and returns it encoded as Base64 lines.</summary>
		public override int Read (byte[] buffer, int offset, int count) {
			int readBytes = 0;
			// Bytes left over from the last line go out first.
			if (pendingOutput.Length > pendingOutput.Position) {
				int inMemoryBytes = pendingOutput.Read (buffer, offset, count);
				offset += inMemoryBytes;
				count -= inMemoryBytes;
				readBytes += inMemoryBytes;
			}
			while (count > 0) {
				if (innerStream is FileStream && !innerStream.CanRead) {
					return readBytes;
				}
				int read = innerStream.Read (readBuffer, 0, readBuffer.Length);
				if (read == 0) {
					return readBytes;
				}
				int totalChars = Convert.ToBase64CharArray (readBuffer, 0, read, lineChars, 0, Base64FormattingOptions.None);
				lineChars[totalChars++] = '\r';
				lineChars[totalChars++] = '\n';
				// Only reached once pending bytes are drained, so clearing loses nothing.
				pendingOutput.SetLength (0);
				for (int index = 0; index < totalChars; index++) {
					if (count > 0) {
						buffer[offset] = (byte)lineChars[index];
						offset++;
						count--;
						readBytes++;
					} else {
						pendingOutput.WriteByte ((byte)lineChars[index]);
					}
				}
				pendingOutput.Position = 0;
			}
			return readBytes;
		}
		
		///<summary>Decodes the buffered Base64 characters into the inner stream.</summary>
		private void DecodeLine () {
			try {
				byte[] buffer = Convert.FromBase64CharArray (lineChars, 0, charCount);
				innerStream.Write (buffer, 0, buffer.Length);
			} catch (Exception ex) {
				// Malformed text is recorded, not thrown; the line is discarded either way.
				this.resource.DecodeErrors.Add (ex);
			} finally {
				charCount = 0;
			}
		}

		public override void Flush () {
			if (charCount > 0) {
				DecodeLine ();
			}
			base.Flush ();
		}
	}
}
