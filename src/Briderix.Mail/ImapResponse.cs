/*
 * Parses one line received from an IMAP server into its parts: the response kind (continuation,
 * untagged data, tagged status or raw), the tag, the status, an optional bracketed response code
 * with its value, the operation and the trailing explanation. The constructor does all the work in
 * a fixed order. It first rewrites LIST and LSUB lines so the mailbox name is decoded through the
 * owning Imap client. It then classifies the line by its first token, reads the second word, reads
 * any bracketed code, and takes the text after the last consumed space as the explanation. The
 * properties only expose what the constructor filled in.
 */
namespace Briderix.Mail
{
	using System;
	using System.Globalization;

	public class ImapResponse
	{
		/// <summary>
		/// The line exactly as received, before decoding and trimming; ToString returns it, and the
		/// literal size is read from it.
		/// </summary>
		internal string raw;
		/// <summary>
		/// Set only for untagged lines that announce a {n} literal: LiteralSize is n, and
		/// hasLiteral tells the reader that more data follows this line.
		/// </summary>
		internal int LiteralSize;
		private ImapStatus statusResult;
		private ImapCode statusCode;
		private string explanation = string.Empty;
		private string codeValue = "";
		private string op;
		internal bool hasLiteral;
		private ImapResponseType responseType = ImapResponseType.Status;
		private string responseValue = "";
		private string tag = "";
		/// <summary>
		/// Used by ParseUtf7 to decode mailbox names, so LIST and LSUB lines need a non-null
		/// client.
		/// </summary>
		private Imap imap;

		/// <summary>
		/// Leaves every field at its default: Status type, empty tag, value and explanation, and a
		/// null raw line, operation and client.
		/// </summary>
		internal ImapResponse()
		{
		}

		internal ImapResponse(string line, Imap imap)
		{
			raw = line;
			this.imap = imap;

			// All offsets below refer to this decoded and trimmed line, while the literal check
			// still scans raw.
			line = ParseUtf7(line).Trim();

			int tagEnd = line.IndexOf(" ");
			if (tagEnd == -1)
				tagEnd = line.Length;

			// The first token is the continuation marker, the untagged marker, or the command tag
			// of a tagged reply.
			string arg = line.Substring(0, tagEnd);

			if (arg == Imap.ContinuationMarker)
			{
				responseType = ImapResponseType.Continuation;
			}
			else if (arg == Imap.UntaggedMarker)
			{
				responseType = ImapResponseType.Data;

				// Only the last '{' counts, so '* 12 FETCH (BODY[] {342}' gives LiteralSize 342; a
				// non-digit after the brace or a number that fails to convert leaves hasLiteral
				// false, and the conversion error is swallowed.
				int openBrace = raw.LastIndexOf('{');
				if (openBrace != -1)
				{
					openBrace++;
					int closeBrace = raw.IndexOf('}', openBrace);
					if (closeBrace != -1)
					{
						if (Char.IsDigit(raw[openBrace]))
						{
							try
							{
								LiteralSize = Convert.ToInt32(raw.Substring(openBrace, closeBrace - openBrace));
								hasLiteral = true;
							}
							catch
							{
							}
						}
					}
				}
			}
			else
			{
				// A tagged line starts as Status and becomes Raw below if its second word is not a
				// status word.
				responseType = ImapResponseType.Status;
			}

			//We get rid of the * or + for the rest of our parsing
			if (tagEnd == line.Length)
				tagEnd = line.Length - 1;

			// For a line with no space, tagEnd was moved to the last character, so this search
			// finds nothing and keyword stays empty.
			int keywordEnd = line.IndexOf(" ", tagEnd + 1);
			string keyword = "";
			int explanationStart = -1;

			if (keywordEnd != -1)
			{
				keyword = line.Substring(tagEnd + 1, keywordEnd - (tagEnd + 1));
				// Searching from keywordEnd finds keywordEnd itself, so by default the explanation
				// is everything after the second word.
				explanationStart = line.IndexOf(" ", keywordEnd);

				keyword.ToUpper(System.Globalization.CultureInfo.InvariantCulture);
			}

			// Only the five status words set a status and keep the first token as the tag; an
			// untagged '* OK ...' therefore gets the untagged marker as its tag.
			switch (keyword)
			{
				//Response is OK
				case "OK":
					statusResult = ImapStatus.Ok;
					tag = arg;
					break;

				//Command was not recognized or had a syntax error
				case "BAD":
					statusResult = ImapStatus.Bad;
					tag = arg;
					break;

				//Command failed
				case "NO":
					statusResult = ImapStatus.No;
					tag = arg;
					break;

				//Connection is already authenticated
				case "PREAUTH":
					statusResult = ImapStatus.PreAuth;
					tag = arg;
					break;

				//Connection should be broken
				case "BYE":
					statusResult = ImapStatus.Bye;
					tag = arg;
					break;

				//This is not a status response
				default:
					statusResult = ImapStatus.None;
					tag = "";

					// A tagged line without a status word stops here as Raw, leaving Operation
					// null and Value and Explanation empty.
					if (arg != Imap.ContinuationMarker && arg != Imap.UntaggedMarker)
					{
						responseType = ImapResponseType.Raw;
						return;
					}

					// For untagged data the second word is either a known operation, whose
					// remaining text becomes the explanation, or a value such as a count with the
					// operation after it; '* 3 EXISTS' gives Value '3', Operation 'EXISTS' and an
					// empty explanation. This match ignores case.
					responseValue = keyword;
					switch (responseValue.ToUpper(System.Globalization.CultureInfo.InvariantCulture))
					{
						/* These prefixes come AFTER the * */
						case "CAPABILITY":
						case "LIST":
						case "FLAGS":
						case "LSUB":
						case "SEARCH":
							{
								op = responseValue;
								responseValue = "";

								break;
							}
						default:
							int operationEnd = line.IndexOf(" ", keywordEnd + 1);

							if (operationEnd == -1)
							{
								op = line.Substring(keywordEnd + 1, line.Length - (keywordEnd + 1));
							}
							else
							{
								op = line.Substring(keywordEnd + 1, operationEnd - (keywordEnd + 1));
								op.ToUpper(System.Globalization.CultureInfo.InvariantCulture);
							}
							// When no space follows the operation, operationEnd is -1 and the
							// explanation stays empty.
							explanationStart = operationEnd;
							break;
					}
					break;
			}

			// Codes are only read on status lines, and only when '[' directly follows the status
			// word, as in 'a1 OK [READ-WRITE] SELECT completed', which gives Code ReadWrite and
			// Explanation 'SELECT completed'.
			if (statusResult != ImapStatus.None)
			{
				int openbrace = line.IndexOf("[", keywordEnd + 1);

				if (openbrace == keywordEnd + 1)
				{
					int closebrace = line.IndexOf("]", openbrace + 1);

					// A '[' with no later ']' makes this Substring throw.
					string codeString = line.Substring(openbrace + 1, closebrace - openbrace - 1);

					//Terminate the keyword at the first delimiter (or the end of the string)
					int posSpace = codeString.IndexOfAny(Imap.ParenthesisDelimiters);

					string codeKeyword;

					if (posSpace == -1)
						codeKeyword = codeString;
					else
						codeKeyword = codeString.Substring(0, posSpace);

					codeKeyword = codeKeyword.ToUpper(System.Globalization.CultureInfo.InvariantCulture);

					// With no delimiter found, posSpace is -1 and codeText is the whole code
					// string; only the four codes that carry data copy it into CodeValue.
					string codeText = codeString.Substring(posSpace + 1);

					// Unknown code keywords leave Code at its default and CodeValue empty.
					switch (codeKeyword)
					{
						case "ALERT":
							statusCode = ImapCode.Alert;
							break;
						case "BADCHARSET":
							statusCode = ImapCode.BadCharset;
							break;
						case "CAPABILITY":
							statusCode = ImapCode.Capability;
							break;
						case "PARSE":
							statusCode = ImapCode.Parse;
							break;
						case "READ-ONLY":
							statusCode = ImapCode.ReadOnly;
							break;
						case "READ-WRITE":
							statusCode = ImapCode.ReadWrite;
							break;
						case "TRYCREATE":
							statusCode = ImapCode.TryCreate;
							break;
						case "PERMANENTFLAGS":
							statusCode = ImapCode.PermanentFlags;
							codeValue = codeText;
							break;
						case "UIDNEXT":
							statusCode = ImapCode.UidNext;
							codeValue = codeText;
							break;
						case "UNSEEN":
							statusCode = ImapCode.Unseen;
							codeValue = codeText;
							break;
						case "UIDVALIDITY":
							statusCode = ImapCode.UidValidity;
							codeValue = codeText;
							break;
						default:
							break;
					}

					// With no space after ']', explanationStart becomes -1 and the explanation
					// stays empty.
					explanationStart = line.IndexOf(" ", closebrace + 1);
				}
			}

			if (explanationStart != -1)
			{
				// Explanation 
				explanation = line.Substring(explanationStart + 1, line.Length - (explanationStart + 1));
			}
		}

		/// <summary>
		/// Only lines whose characters 2 to 5 read LIST or LSUB are changed. When the third
		/// character from the end is a quote, the name is the text after the last quote before it;
		/// otherwise it is everything after the last space. Every occurrence of that text in the
		/// line is replaced by the decoded name.
		/// </summary>
		private string ParseUtf7(string line)
		{
			int nameStart = -1;
			string name = "";
			string text = "";
			string command = "";

			if (line.Length < 6)
				return line;

			command = line.Substring(2, 4).ToUpper();

			if ((command.CompareTo("LIST") != 0) && (command.CompareTo("LSUB") != 0))
				return line;

			if (line[line.Length - 3] != '"')
			{
				text = line;
				nameStart = line.LastIndexOf(" ");
			}
			else
			{
				text = line.Substring(0, line.Length - 3);
				nameStart = text.LastIndexOf("\"");
			}

			if (nameStart == -1)
				return line;

			name = text.Substring(nameStart + 1);

			if (name.Length == 0)
				return line;

			line = line.Replace(name, imap.DecodeMailboxName(name));

			return line;
		}

		public override string ToString()
		{
			return raw;
		}

		/// <summary>
		/// Indicates the status of the response.
		/// </summary>
		public ImapStatus Status
		{
			get
			{
				return statusResult;
			}
		}

		internal ImapResponseType ResponseType
		{
			get
			{
				return responseType;
			}
		}

		/// <summary>
		/// Gets the response code from the server.
		/// </summary>
		public ImapCode Code
		{
			get
			{
				return statusCode;
			}
		}

		/// <summary>
		/// Gets any text describing an ImapCode that was received.
		/// </summary>
		public string Explanation
		{
			get
			{
				return explanation;
			}
		}

		/// <summary>
		/// Gets the tag of the message.
		/// </summary>
		public string Tag
		{
			get
			{
				return tag;
			}
		}

		/// <summary>
		/// Gets the literal response from a command.
		/// </summary>
		public string Value
		{
			get
			{
				return responseValue;
			}
		}

		/// <summary>
		/// Gets the value of the CODE in status messages.
		/// </summary>
		public string CodeValue
		{
			get
			{
				return codeValue;
			}
		}

		/// <summary>
		/// Gets the common name of the command that the response is a result of
		/// </summary>
		public string Operation
		{
			get
			{
				// Null for status and raw lines, since op is only assigned for untagged and
				// continuation lines.
				return op;
			}
		}
	}
}
