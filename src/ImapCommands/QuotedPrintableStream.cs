/*
 * Decodes quoted-printable text on write and encodes raw bytes to quoted-printable on read. Write
 * passes bytes through and turns each '=' plus two hex digits into one byte, carrying an
 * unfinished escape across calls in hexSymbol. Read pulls raw bytes, and DecodeChunk encodes them
 * into outputBuffer. Up to three bytes are held in pendingBytes so a CR LF split between reads is
 * still recognised. linePosition tracks the output column for soft breaks, and encoded bytes that
 * do not fit the caller's buffer stay in outputBuffer for the next Read.
 */
using System;
using System.IO;

using Briderix.Mail;

namespace ImapCommands {
	///<summary>Defines a stream that will decode quoted-printable text within a stream.</summary>
	internal class QuotedPrintableStream : ResourceStream {
		private const byte Tab = 9; //tab
		private const byte CarriageReturn = 13; //carriage-return
		private const byte LineFeed = 10; //line feed
		private const byte Space = 32; //space
		private const byte DigitZero = 48; //ASCII zero
		private const byte DigitNine = 57; //ASCII nine
		private const byte UpperA = 65; //ASCII A
		private const byte LowerA = 97; //ASCII a
		private const byte LowerF = 102; //ASCII f
		private const byte UpperF = 70; //ASCII F
		private const byte EqualSign = 61; //equal sign
		private int hexLength; //number of bytes held in hexSymbol
		private int linePosition; //position on the line in the stream buffer
		private MemoryStream outputBuffer = new MemoryStream ();
		private byte[] readBuffer = new byte[1024];
		/// <summary>
		/// Holds the '=' and up to two hex digits of an escape that Write is decoding.
		/// </summary>
		private byte[] hexSymbol = new byte[3];
		private byte[] encodedSymbol = new byte[4];
		/// <summary>
		/// Input held back at the end of a chunk, because EncodeNext needs two bytes of look-ahead.
		/// </summary>
		private MemoryStream pendingBytes  = new MemoryStream (3);
		
		public QuotedPrintableStream (Resource part, Stream innerStream)
		    : base (part, innerStream)
		{
		}
		
		public override int Read (byte[] buffer, int offset, int count) {
			int read = 0;
			if (outputBuffer.Position < outputBuffer.Length) {
				int copy = outputBuffer.Read (buffer, offset, count);
				offset += copy;
				count -= copy;
				read += copy;
			}
			while (count > 0) {
				// Clearing is safe here because the loop continues only after the caller's buffer
				// has taken everything in outputBuffer.
				outputBuffer.SetLength (0L);
				int encoded = innerStream.Read (readBuffer, 0, Math.Min (readBuffer.Length, count));
				if (encoded == 0) {
					// With no more input coming, the held-back bytes are encoded one at a time
					// with line-length checks.
					if (pendingBytes.Length > 0L) {
						pendingBytes.Position = 0L;
						while (pendingBytes.Length > pendingBytes.Position) {
							int b = pendingBytes.ReadByte ();
							WriteEncodedByte ((byte)b, outputBuffer, true);
						}
						outputBuffer.Position = 0L;
						pendingBytes.SetLength (0L);
						int copy = outputBuffer.Read (buffer, offset, count);
						offset += copy;
						count -= copy;
						read += copy;
					}
					return read;
				}
				DecodeChunk (readBuffer, encoded, outputBuffer);
				outputBuffer.Position = 0L;
				int inCount = outputBuffer.Read (buffer, offset, count);
				offset += inCount;
				count -= inCount;
				read += inCount;
			}
			return read;
		}

		public override void Write (byte[] buffer, int offset, int count) {
			int maxPosition = offset + count;
			for (int index = offset; index < maxPosition; index++) {
				if (hexLength > 0) {
					hexSymbol[hexLength++] = buffer[index];
					if (hexLength == hexSymbol.Length) {
						DecodeHexSymbol ();
						offset = index + 1;
					}
				} else {
					if (buffer[index] == EqualSign) {
						// Plain bytes before the '=' are written, and the '=' starts an escape
						// whose two digits may arrive in later calls.
						base.Write (buffer, offset, index - offset);
						hexSymbol[hexLength++] = buffer[index];
					}
				}
			}
			// While an escape is open, everything before its '=' has already been written and its
			// bytes sit in hexSymbol, so nothing is left to write.
			if (offset < maxPosition && hexLength == 0) {
				base.Write (buffer, offset, maxPosition - offset);
			}
		}
		
		/// <summary>
		/// Combines two hex digits into one byte, e.g. "=3D" gives 3*16+13 = 61. If either byte is
		/// not a hex digit (HexValue returns 16), as in the soft break "=\r\n", all three bytes are
		/// dropped.
		/// </summary>
		private void DecodeHexSymbol () {
			int hex1 = HexValue (hexSymbol[1]);
			int hex2 = HexValue (hexSymbol[2]);
			if (hex1 < 16 && hex2 < 16) {
				hexSymbol[0] = (byte)((hex1 << 4) | hex2);
				base.Write (hexSymbol, 0, 1);
			}
			hexLength = 0;
		}
		
		/// <summary>
		/// Bytes with two more following them go straight to EncodeNext, and the last two bytes of
		/// a chunk go to pendingBytes. Two pending bytes forming CR LF are written as a line break.
		/// At three pending bytes, EncodeNext runs on them and any bytes it did not consume stay
		/// pending.
		/// </summary>
		internal void DecodeChunk (byte[] unconvertedBytes, int unconvertedCount, MemoryStream buffer) {
			int index = 0;
			while (index < unconvertedCount) {
				if (pendingBytes.Length > 0L) {
					pendingBytes.WriteByte (unconvertedBytes[index]);
					if (pendingBytes.Length == 2L) {
						byte[] builderBytes = pendingBytes.ToArray ();
						if (builderBytes[0] == MimeConstants.CrLf[0] && builderBytes[1] == MimeConstants.CrLf[1]) {
							//the current data is the CRLF
							buffer.Write (MimeConstants.CrLfBytes, 0, 2);
							pendingBytes.SetLength (0L);
							linePosition = 0;
						}
					} else if (pendingBytes.Length == 3L) {
						byte[] builderBytes = pendingBytes.ToArray ();
						int offset = EncodeNext (builderBytes, 0, buffer);
						pendingBytes.SetLength (0L);
						// EncodeNext consumed 1 to 3 bytes, and the rest stay pending. For pending
						// "a\r\n" it returns 3, writing "a" and CR LF, so none remain.
						pendingBytes.Write (builderBytes, offset, 3 - offset);
					}
					index++;
				} else {
					if (index < unconvertedCount - 2) {
						index += EncodeNext (unconvertedBytes, index, buffer);
					} else {
						pendingBytes.WriteByte (unconvertedBytes[index++]);
					}
				}
			}
		}

		/// <summary>
		/// Reads buffer[index] through buffer[index+2]. A CR LF passes through as a hard break and
		/// resets the column. The byte just before a CR LF is encoded without a soft-break check,
		/// so a trailing space or tab becomes =20 or =09. Other tabs and spaces are written
		/// literally.
		/// </summary>
		private int EncodeNext (byte[] buffer, int index, MemoryStream outBuffer) {
			if (buffer[index] == MimeConstants.CrLf[0] && buffer[index + 1] == MimeConstants.CrLf[1]) {
				//the current data is the end of line marker
				outBuffer.Write (MimeConstants.CrLfBytes, 0, 2);
				linePosition = 0;
				return 2;
			}
			if (buffer[index + 1] == MimeConstants.CrLf[0] && buffer[index + 2] == MimeConstants.CrLf[1]) {
				//the current data is the last character before CRLF
				WriteEncodedByte (buffer[index], outBuffer, false);
				outBuffer.Write (MimeConstants.CrLfBytes, 0, 2);
				linePosition = 0;
				return 3;
			}
			if (buffer[index] == Tab || buffer[index] == Space) {
				//the current data is TAB or SP
				WriteLiteralByte (buffer[index++], outBuffer, true);
				return 1;
			}
			WriteEncodedByte (buffer[index], outBuffer, true);
			return 1;
		}
		
		/// <summary>
		/// Bytes from '!' to '~' other than '=' are written literally, and all others become '='
		/// plus two uppercase hex digits. For 0xE9 the high nibble is 14+'0' = 62, past '9', so
		/// adding 7 gives 'E', and the result is "=E9". A soft break comes first when 73 or more
		/// characters are already on the line.
		/// </summary>
		internal void WriteEncodedByte (byte data, MemoryStream outBuffer, bool checkLineLength)
		{
			if (data > (byte)' ' && data < (byte)'\x7f' && data != (byte)'=') {
				WriteLiteralByte (data, outBuffer, checkLineLength);
				return;
			}
			//check whether the encoded data is long enough to trigger a line break
			if (linePosition >= 73) {
				if (checkLineLength) {
					WriteSoftBreak (outBuffer);
				}
			}
			encodedSymbol[0] = (byte)'=';
			encodedSymbol[1] = (byte)((data >> 4) + (byte)'0');
			if (encodedSymbol[1] > (byte)'9') {
				encodedSymbol[1] += (byte)'\x07';
			}
			encodedSymbol[2] = (byte)((data & (byte)15) + (byte)'0');
			if (encodedSymbol[2] > (byte)'9') {
				encodedSymbol[2] += (byte)'\x07';
			}
			outBuffer.Write (encodedSymbol, 0, 3);
			linePosition += 3;
		}
		
		/// <summary>
		/// Writes '=' CR LF, which quoted-printable decoders remove, and restarts the column count.
		/// </summary>
		internal void WriteSoftBreak (MemoryStream outBuffer) {
			outBuffer.Write (softBreak, 0, softBreak.Length);
			linePosition = 0;
		}
		
		private void WriteLiteralByte (byte data, MemoryStream outBuffer, bool checkLineLength)
		{
			// A soft break is inserted only when exactly 75 characters are on the line and the
			// check is requested.
			if (linePosition == 75) {
				if (checkLineLength) {
					//the line is full; insert a soft line break
					WriteSoftBreak (outBuffer);
				}
			}
			outBuffer.WriteByte (data);
			linePosition++;
		}
		
		/// <summary>
		/// Accepts both letter cases. 16 marks a non-hex byte for DecodeHexSymbol.
		/// </summary>
		private int HexValue (byte data) {
			if (data >= DigitZero && data <= DigitNine) {
				return data - DigitZero;
			}
			if (data >= UpperA && data <= UpperF) {
				return data - UpperA + 10;
			}
			if (data >= LowerA && data <= LowerF) {
				return data - LowerA + 10;
			}
			return 16;
		}
		
		private static byte[] softBreak = new byte[] {0x3d, 0x0d, 0x0a};
	}
}
