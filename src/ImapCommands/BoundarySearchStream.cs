using System.IO;

namespace ImapCommands {
	///<summary>Defines a stream that will compare a stream's incoming data to a
	///marker; if a match is found, it sends a second marker to the stream.</summary>
	internal class BoundarySearchStream : StreamWrapper {
		private byte[] searchMarker;
		private byte[] replacementMarker;
		/// <summary>
		/// Count of marker bytes seen but held back; they are either replaced as a whole or
		/// released unchanged.
		/// </summary>
		private int matchPosition; //the offset within the marker
		private MemoryStream readBuffer;
		private MemoryStream pendingOutput;
		
		/// <summary>Initializes a new instance of BoundarySearchStream.</summary>
		internal BoundarySearchStream (byte[] oldValue, byte[] newValue, Stream innerStream, int bufferSize)
			: base (innerStream) {
			searchMarker = oldValue;
			replacementMarker = newValue;
			readBuffer = new MemoryStream (bufferSize);
			pendingOutput = new MemoryStream ();
		}

		/// <summary>Reads a block of bytes from the stream and writes the 
		/// data in a given buffer.</summary>
		public override int Read (byte[] buffer, int offset, int count) {
			// Reads byte by byte through ReadByte; fewer than count bytes are returned only at the
			// end of the inner stream.
			int maximumPosition = offset + count;
			for (int index = offset; index < maximumPosition; index++) {
				int byteValue = ReadByte ();
				if (byteValue == -1) {
					return index - offset;
				}
				buffer[index] = (byte)byteValue;
			}
			return count;
		}
		
		/// <summary>Reads a byte from a stream and advances the position within the 
		/// stream by one byte, or returns -1 if at the end of the stream.</summary>
		public override int ReadByte () {
			// Replacement bytes or released partial-match bytes are always handed out before more
			// input is read.
			if (pendingOutput.Position < pendingOutput.Length) {
				return pendingOutput.ReadByte ();
			}
			// The buffer created in the constructor starts empty, so the first read always refills
			// here, 8192 bytes at a time.
			if (readBuffer.Length == readBuffer.Position) {
				byte[] buffer = new byte[8192];
				int count = base.Read (buffer, 0, buffer.Length);
				if (count == 0) {
					return -1;
				}
				readBuffer = new MemoryStream (buffer, 0, count);
			}
			byte nextByte = (byte)readBuffer.ReadByte ();
			// Matching bytes are withheld rather than returned, and reading continues with the
			// next byte.
			if (nextByte == searchMarker[matchPosition]) {
				//we're in the middle of a match; increase the match count, and if
				//we've found a full match, send the stream the new marker
				matchPosition++;
				if (matchPosition == searchMarker.Length) {
					pendingOutput = new MemoryStream (replacementMarker);
					matchPosition = 0;
				}
				return ReadByte ();
			} else {
				// With marker "abc", input "aab" releases the first 'a' and keeps the second as a
				// new one-byte match.
				if (matchPosition > 0) {
					//the next character broke a partial match;
					//send the last section that matched to the stream
					pendingOutput = new MemoryStream ();
					pendingOutput.Write (searchMarker, 0, matchPosition);
					if (nextByte == searchMarker[0]) {
						matchPosition = 1;
					} else {
						pendingOutput.WriteByte (nextByte);
						matchPosition = 0;
					}
					pendingOutput.Position = 0;
					return ReadByte ();
				} else {
					return nextByte;
				}
			}
		}
		
		/// <summary>Writes a block of bytes to the stream.</summary>
		public override void Write (byte[] buffer, int offset, int count) {
			int maximumPosition = offset + count;
			for (int index = offset; index < maximumPosition; index++) {
				// Bytes held from an earlier call are no longer in this buffer, so they are
				// rewritten from the marker; bytes matched in this call are still in the buffer
				// and go out with the rest.
				if (matchPosition > 0 && buffer[index] != searchMarker[matchPosition]) {
					//the next character broke a partial match;
					//send the last section that matched to the stream
					int length = matchPosition - (index - offset);
					if (length > 0) {
						base.Write (searchMarker, 0, length);
					}
					matchPosition = 0;
				}
				if (buffer[index] == searchMarker[matchPosition]) {
					//we're in the middle of a match: increase the match count, and if
					//we've found a full match, send the stream a marker
					matchPosition++;
					if (matchPosition == searchMarker.Length) {
						// Bytes of this call before the marker; negative when the marker began in
						// an earlier call, so nothing is written.
						int bytes = index - offset + 1 - matchPosition;
						if (bytes > 0) {
							base.Write (buffer, offset, bytes);
						}
						base.Write (replacementMarker, 0, replacementMarker.Length);
						offset = index + 1;
						matchPosition = 0; //reset the counters
					}
				}
			}
			// A trailing partial match is withheld until the next Write or Flush decides it.
			int writeLength = maximumPosition - offset - matchPosition;
			if (writeLength > 0) {
				base.Write (buffer, offset, writeLength);
			}
		}

		public override void Flush () {
			//we didn't hit the end marker; pass on the data we've been absorbing
			if (matchPosition != 0) {
				base.Write (searchMarker, 0, matchPosition);
				matchPosition = 0;
			}
			innerStream.Flush ();
		}
	}
}
