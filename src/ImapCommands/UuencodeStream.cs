/*
 * Decodes uuencoded text written to it and passes the bytes to the inner stream. Reading is not
 * supported. Write collects one line at a time in lineChars, and each control character or a full
 * buffer ends the line, which DecodeLine turns into bytes.
 */
using System;
using System.IO;

using Briderix.Mail;

namespace ImapCommands {
	///<summary>Defines a stream that will decode Uuencode text within the stream.</summary>
	internal class UuencodeStream : ResourceStream {
		private int charCount; //number of bytes in lineChars
		private byte[] decodedBytes = new byte[45];
		private byte[] lineChars = new byte[61];
		
		public UuencodeStream (Briderix.Mail.Resource part, Stream innerStream)
		    : base (part, innerStream)
		{
		}
		
		public override int Read (byte[] buffer, int offset, int count) {
			throw new NotSupportedException ();
		}
		
		///<summary>Buffers Uuencoded lines and writes the decoded data to the inner stream.</summary>
		///<remarks>Line breaks and other control characters end the current line.</remarks>
		public override void Write (byte[] buffer, int offset, int count) {
			int maxIndex = offset + count;
			for (int index = offset; index < maxIndex; index++) {
				// Characters below space end a line, so a CR LF flushes only once, and empty lines
				// are skipped.
				if (buffer[index] < (byte)' ') {
					if (charCount > 0) {
						DecodeLine ();
					}
					continue;
				}
				// lineChars holds 61 characters: one length character plus 60 characters encoding
				// 45 bytes.
				if (charCount == lineChars.Length) {
					DecodeLine ();
				}
				lineChars[charCount++] = buffer[index];
			}
		}
		
		private void DecodeLine () {
			int inPosition = 1;
			int outPosition = 0;
			while (inPosition < charCount) {
				DecodeGroup (lineChars, inPosition, decodedBytes, outPosition);
				inPosition += 4;
				outPosition += 3;
			}
			// The first character is the line's byte count plus 32, and only that many decoded
			// bytes are written. 'M' (77) gives 45, a full line.
			base.Write (decodedBytes, 0, lineChars[0] - 32);
			charCount = 0;
		}
		
		private void DecodeGroup (byte[] inChars, long inPosition, byte[] outChars, long outPosition) {
			for (int index = 0; index < 4; index++) {
				// Each character minus 32, modulo 64, is a 6-bit value, overwritten in place.
				// "0V%T" gives 16,54,5,52, which repack as 16<<2+54>>4 = 67, (54%16)<<4+5>>2 = 97
				// and (5%4)<<6+52 = 116, spelling "Cat".
				inChars[inPosition + index] = (byte)((inChars[inPosition + index] - 32) % (1 << 6));
			}
			outChars[outPosition] = (byte)((inChars[inPosition] << 2) + (inChars[inPosition + 1] >> 4));
			outChars[outPosition + 1] = (byte)(((inChars[inPosition + 1] % (1 << 4)) << 4) + (inChars[inPosition + 2] >> 2));
			outChars[outPosition + 2] = (byte)(((inChars[inPosition + 2] % (1 << 2)) << 6) + inChars[inPosition + 3]);
		}

		public override void Flush () {
			if (charCount > 0) {
				DecodeLine ();
			}
			base.Flush ();
		}
	}
}
