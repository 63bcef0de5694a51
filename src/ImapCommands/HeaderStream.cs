/*
 * Turns a header dictionary into header bytes and parses header bytes back into it. The first Read
 * serializes every field and then every duplicate into a memory buffer. Non-ASCII values become
 * base64 encoded words, long lines are folded, and a blank line ends the block. Write only buffers
 * bytes. Flush decodes them, unfolds continuation lines, adds each header, and parses
 * Content-Disposition and Content-Type. Flush then drops the buffer, so the next Write or Read
 * starts again from scratch.
 */
using System;
using System.IO;
using System.Text;
using Briderix.Mail;
using MailAddress = System.Net.Mail.MailAddress;
using MailAddressCollection = System.Net.Mail.MailAddressCollection;
using Convert = System.Convert;

namespace ImapCommands
{
	/// <summary>Provides access to the header lines of a message.</summary>
	internal class HeaderStream : ForwardingStream
	{
		internal HeaderDictionary Headers;

		public HeaderStream(HeaderDictionary headers)
		{
			this.Headers = headers;
		}

		public override long Length { get { return Headers.Length; } }

		public override int Read(Byte[] buffer, int offset, int count)
		{
			// The serialized form is built once, on the first Read, and later reads continue
			// through the same buffer.
			if (this.innerStream == null) {
				Headers.Update();
				this.innerStream = new MemoryStream();

				foreach (HeaderField hf in Headers.Values)
					this.WriteHeader(hf, this.innerStream);

				foreach (HeaderField hf in Headers.Duplicates)
					this.WriteHeader(hf, this.innerStream);

				// The empty CRLF line marks the end of the header block.
				this.innerStream.Write(MimeConstants.CrLfBytes, 0, 2);
				this.innerStream.Position = 0;
			}

			int ret = this.innerStream.Read(buffer, offset, count);
			// streamPosition is kept in step with the buffer so that position queries match what
			// has been read.
			this.streamPosition = this.innerStream.Position;
			return ret;
		}

		void WriteHeader(HeaderField hf, Stream dest)
		{
			string str = HeaderStream.EncodeHeaderValue(hf, Headers.Encoding);
			StreamWriter writer = new StreamWriter(dest, Encoding.ASCII);
			writer.NewLine = MimeConstants.CrLf;
			// max is the length allowed on the current line; continuation lines get one less
			// because they start with a written space.
			int max = MailMessage.MaxEncodedLineLength;

			while (str.Length != 0) {
				if (str.Length <= max) {
					writer.WriteLine(str);
					str = string.Empty;
					continue;
				}

				// Breaks are tried after a comma, then after a semicolon, then at any space.
				// Example with max 10: "To: a@x, b@y" finds ", " at 7, writes "To: a@x,", then
				// continues " b@y".
				int idx = str.LastIndexOf(", ", max - 1);

				if (idx != -1) {
					writer.WriteLine(str.Substring(0, idx + 1));
					writer.Write(" ");
					max = (MailMessage.MaxEncodedLineLength - 1);
					str = str.Substring(idx + 2);
					continue;
				}

				idx = str.LastIndexOf("; ", max - 1);

				if (idx != -1) {
					writer.WriteLine(str.Substring(0, idx + 1));
					writer.Write(" ");
					max = (MailMessage.MaxEncodedLineLength - 1);
					str = str.Substring(idx + 2);
					continue;
				}

				idx = str.LastIndexOf(" ", max - 1);

				if (idx != -1) {
					// For a plain space the space itself is dropped, and the leading space of the
					// continuation takes its place.
					writer.WriteLine(str.Substring(0, idx));
					writer.Write(" ");
					max = (MailMessage.MaxEncodedLineLength - 1);
					str = str.Substring(idx + 1);
					continue;
				}

				// With no space in range, the line is cut at exactly max characters, even
				// mid-word; max is reset only after the cut.
				writer.WriteLine(str.Substring(0, max));
				writer.Write(" ");
				str = str.Substring(max);
				max = (MailMessage.MaxEncodedLineLength - 1);
			}
			writer.Flush();
		}

		internal static string EncodeHeaderValue(HeaderField hf, Encoding encoding)
		{
			if (hf == null)
				return null;

			// Any character above 127 sends the field through encoding; a field that is pure ASCII
			// is returned exactly as stored.
			for (int i = 0; i < hf.RawText.Length; i++)
				if (hf.RawText[i] > 127)
					return HeaderStream.EncodeAddressHeader(hf, encoding);

			return hf.RawText;
		}

		static string EncodeAddressHeader(HeaderField hf, Encoding encoding)
		{
			// Headers that are not address headers have their whole raw line encoded as text.
			if (!HeaderStream.IsAddressHeader(hf.Name)) 
				return HeaderStream.EncodeText(hf.RawText, encoding);

			try {
				MailAddressCollection source = new MailAddressCollection();
				source.Add(hf.EncodedBody);
				MailAddressCollection target = new MailAddressCollection();
				// Each address's user@host and display name are encoded separately, so the list
				// punctuation rebuilt by ToString stays ASCII.
				foreach (MailAddress ma in source) {
					target.Add(new MailAddress(HeaderStream.EncodeText(ma.User + "@" + ma.Host, encoding),
						HeaderStream.EncodeText(ma.DisplayName, encoding)));
				}
				return hf.Name + ": " + target.ToString();
			} catch (Exception) {
				// Catching all exceptions because there could be innumerable format errors.
				// Just encode without attempting to parse addresses.
				return HeaderStream.EncodeText(hf.RawText, encoding);
			}
		}

		internal static string EncodeText(string str, Encoding encoding)
		{
			if (str == null)
				return str;
			// Only the span from the first to the last non-ASCII character becomes one encoded
			// word. With UTF-8, "Hi Zoë!" becomes "Hi Zo=?utf-8?B?w6s=?=!".
			int i;
			for (i = 0; i < str.Length; i++)
				if (str[i] > 127)
					break;
			if (i == str.Length)
				return str;

			string pre = str.Substring(0, i);
			int j = str.Length - 1;
			for (; j >= i; j--)
				if (str[j] > 127)
					break;
			string nonAscii = str.Substring(i, j - i + 1);
			string post = str.Substring(j + 1);
			return pre + HeaderStream.EncodeBase64Word(nonAscii, encoding) + post;
		}

		internal static string EncodeBase64Word(string str, Encoding encoding)
		{
			return "=?" + encoding.WebName + "?B?" + Convert.ToBase64String(encoding.GetBytes(str)) + "?=";
		}

		static bool IsAddressHeader(string name)
		{
			// "To" must match exactly, while the other names match by case-insensitive prefix.
			return (name.Equals("To", StringComparison.OrdinalIgnoreCase) ||
				name.StartsWith("From", StringComparison.OrdinalIgnoreCase) ||
				name.StartsWith("cc", StringComparison.OrdinalIgnoreCase) ||
				name.StartsWith("Reply-To", StringComparison.OrdinalIgnoreCase) ||
				name.StartsWith("In-Reply-To", StringComparison.OrdinalIgnoreCase) ||
				name.StartsWith("Sender", StringComparison.OrdinalIgnoreCase) ||
				name.StartsWith("In-Reply-To", StringComparison.OrdinalIgnoreCase));
		}

		public override void Write(Byte[] buffer, Int32 offset, Int32 count)
		{
			if (this.innerStream == null)
				this.innerStream = new MemoryStream();

			this.innerStream.Write(buffer, offset, count);
			this.streamPosition = this.innerStream.Position;
		}

		public override void Flush()
		{
			if (this.innerStream == null)
				return;

			// The buffer is rewound so parsing starts at the first byte written.
			this.innerStream.Position = 0;

			using (StreamReader reader = new StreamReader(this.innerStream, Part.EncodingMap["headers"])) {
				String line = reader.ReadLine();

				// One leading blank line is skipped.
				if (string.IsNullOrEmpty(line))
					line = reader.ReadLine();

				while (line != null) {
					String nextLine = reader.ReadLine();

					// Lines starting with a space or tab are unfolded onto the previous header
					// with a single space. Lines without a colon are appended with no separator.
					while (!string.IsNullOrEmpty(nextLine) &&
						(nextLine[0] == ' ' || nextLine[0] == '\t' || nextLine.IndexOf(':') == -1)) {
						if (nextLine[0] == ' ' || nextLine[0] == '\t') {
							line += " ";
							line += nextLine.Substring(1).TrimStart();
						}
						else
							line += nextLine;
						nextLine = reader.ReadLine();
					}

					Headers.Add(line);
					line = nextLine;
				}
			}

			// The using block has already closed the buffer, so it is cleared for the next Write.
			this.innerStream = null;

			// Parse failures here land in ParseErrors rather than being thrown.
			if (Headers.ContainsKey("Content-Disposition"))
				this.ParseContentDisposition(Headers["Content-Disposition"].EncodedBody);

			if (Headers.ContainsKey("Content-Type"))
				this.ParseContentType(Headers["Content-Type"].EncodedBody);
		}

		void ParseContentType(string type)
		{
			try {
				// Fix invalid syntax from broken clients
				type = type.Replace(" = ", "=");
				type = type.Replace("=3D", "=");
				type = type.Replace("\\", "");

				// A value that starts at its parameters gets a media type, so "; charset=utf-8"
				// becomes "text/plain; charset=utf-8".
				if (type.StartsWith(";"))
					type = "text/plain" + type;
				else if (string.IsNullOrEmpty(type))
					type = "text/plain";

				Headers.ContentType = new ContentType(type);
			} catch (Exception ex) {
				Headers.ParseErrors.Add(ex);
			}
		}

		void ParseContentDisposition(string disposition)
		{
			try {
				Headers.ContentDisposition = new ContentDisposition(disposition);
			} catch (Exception ex) {
				Headers.ParseErrors.Add(ex);
			}
		}

	}
}
