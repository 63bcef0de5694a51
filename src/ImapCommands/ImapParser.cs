/*
 * Static helpers that read values out of IMAP response text: quoted strings, parenthesized groups,
 * {n} literals, atoms, quoted name/value pairs, literal sizes and envelope addresses, plus
 * formatting a date in UTC. GetToken is the core reader: it returns the text after the token it
 * consumed, so callers chain calls. It relies on GetParenGroup to find where a balanced group ends
 * while skipping quoted text and literals.
 */
namespace ImapCommands
{
	using System;
	using System.Collections;
	using System.Net.Mail;

	internal class ImapParser
	{
		internal ImapParser()
		{
		}

		/// <summary>
		/// Returns the text between starttoken and the next endtoken, falling back to the next ')';
		/// buf 'UID 17 FLAGS' with 'UID ' and ' ' gives '17'. It returns an empty string when
		/// starttoken or both ends are missing.
		/// </summary>
		public static string ExtractValue(string buf, string starttoken, string endtoken)
		{
			string result = "";
			int startindex = buf.IndexOf(starttoken);
			if (startindex != -1)
			{
				int endindex = buf.IndexOf(endtoken, startindex + starttoken.Length);
				if (endindex == -1)
					endindex = buf.IndexOf(")", startindex + starttoken.Length);
				if (endindex != -1)
				{
					result = buf.Substring(startindex + starttoken.Length, endindex - (startindex + starttoken.Length));
				}
			}
			return result;
		}

		/// <summary>
		/// Reads a literal size between the tokens, then returns that many characters starting two
		/// past the end token, which skips the line break after '{n}'. With '{' and '}' on
		/// '{5}\r\nhello' it returns 'hello'. A non-numeric size makes Int32.Parse throw, and a
		/// size past the buffer end makes Substring throw.
		/// </summary>
		public static string ExtractValueBySize(string buf, string starttoken, string endtoken)
		{
			string result = "";

			int startindex = buf.IndexOf(starttoken);
			if (startindex != -1)
			{
				int endindex = buf.IndexOf(endtoken, startindex + starttoken.Length);
				if (endindex == -1)
					endindex = buf.IndexOf(")", startindex + starttoken.Length);
				if (endindex != -1)
				{
					string sizeText = buf.Substring(startindex + starttoken.Length, endindex - (startindex + starttoken.Length));
					int size = Int32.Parse(sizeText, Briderix.Mail.Imap.GetInvariantFormat());
					result += buf.Substring(endindex + endtoken.Length + 2, size);

				}
			}
			return result;
		}

		/// <summary>
		/// Returns only the size, with no ')' fallback; -1 means the tokens were not found.
		/// </summary>
		public static int ExtractSizeOfValue(string buf, string starttoken, string endtoken)
		{
			int startindex = buf.IndexOf(starttoken);
			if (startindex != -1)
			{
				int endindex = buf.IndexOf(endtoken, startindex + starttoken.Length);
				if (endindex != -1)
				{
					string sizeText = buf.Substring(startindex + starttoken.Length, endindex - (startindex + starttoken.Length));
					int size = Int32.Parse(sizeText, Briderix.Mail.Imap.GetInvariantFormat());
					return size;
				}
			}
			return -1;
		}

		/// <summary>
		/// Counts consecutive parenthesized groups from the start of s, cutting each one off after
		/// GetParenGroup reads it; '(a b)(c d) x' yields two groups and returns true.
		/// </summary>
		public static bool HasMultipleParts(string s)
		{
			int cur = 0;
			int count = 0;
			string group = "";

			while (cur != -1)
			{
				cur = GetParenGroup(s, ref group);
				if (cur != -1)
				{
					s = s.Substring(cur);
					count++;
				}
			}

			if (count > 1)
				return true;

			return false;
		}

		/// <summary>
		/// Skips leading spaces and scans from the first '(' until the depth returns to zero,
		/// storing the group with both parentheses and returning the index just past it.
		/// Parentheses inside quotes are ignored, a backslash makes the next character literal, and
		/// a literal is jumped over: in '(BODY {3}\r\nabc)' the '{' at 6 jumps to the ')' at 14,
		/// and 15 is returned. It returns -1 for input shorter than three characters, another
		/// character before '(', an unbalanced group, or a caught exception, whose message is
		/// written to the console.
		/// </summary>
		public static int GetParenGroup(string s, ref string group)
		{
			try
			{

				if (s.Length < 3)
				{
					group = "";
					return -1;
				}

				int i = 0;
				while (s[i] != '(' && i < s.Length)
				{
					if (s[i] != ' ')
						return -1;

					i++;
				}

				if (i >= s.Length)
				{
					group = "";
					return -1;
				}

				string temp = s.Substring(i);
				int n = 0;
				int depth = 0;
				bool inQuotes = false;
				bool inSlashes = false;

				do
				{
					if (temp[n] == '\\')
					{
						inSlashes = !inSlashes;
					}
					else
					{
						if (!inQuotes && !inSlashes && temp[n] == '{')
						{
							int closeBrace = temp.IndexOf("}", n + 1);
							int literalSize = Convert.ToInt32(temp.Substring(n + 1, closeBrace - (n + 1)));
							n = closeBrace + literalSize + 3;
						}

						if (temp[n] == '\"' && !inSlashes)
						{
							inQuotes = !inQuotes;
						}

						if (temp[n] == '(' & !inQuotes)
						{
							depth += 1;
						}
						if (temp[n] == ')' & !inQuotes)
						{
							depth -= 1;
						}
						inSlashes = false;
					}

					n++;
				}
				while ((depth > 0) && (n < temp.Length) && (n != -1));

				//We found the end of the parenthtical group;
				//n is the length of the group
				if (depth == 0)
				{
					group = temp.Substring(0, n);
					return i + n;
				}

			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.Message);
			}

			return -1;
		}

		/// <summary>
		/// Reads consecutive pairs of quoted strings as key and value, stopping quietly at the
		/// first missing quote; '("A" "x" "B" "y")' adds A=x and B=y. Hashtable.Add throws on a
		/// repeated key, and an empty s throws on the first index.
		/// </summary>
		public static void ParseFields(string s, Hashtable fields)
		{
			int left = 0;

			if (s[0] == '(')
				left = 1;

			while (left < s.Length)
			{
				int start = s.IndexOf("\"", left);
				if (start == -1)
					return;
				int end = s.IndexOf("\"", start + 1);
				if (end == -1)
					return;

				string key = s.Substring(start + 1, end - (start + 1));
				left = end + 1;

				start = s.IndexOf("\"", left);
				if (start == -1)
					return;
				end = s.IndexOf("\"", start + 1);
				if (end == -1)
					return;

				string val = s.Substring(start + 1, end - (start + 1));

				fields.Add(key, val);

				left = end + 1;
			}
		}

		/// <summary>
		/// Reads only the first two quoted strings and stores them through the indexer, so a
		/// repeated key overwrites; it returns false if any of the four quotes is missing.
		/// </summary>
		public static bool ParseNVP(string data, Hashtable fields)
		{
			int start = data.IndexOf("\"");
			if (start == -1)
				return false;
			int end = data.IndexOf("\"", start + 1);
			if (end == -1)
				return false;
			string key = data.Substring(start + 1, end - (start + 1));

			start = data.IndexOf("\"", end + 1);
			if (start == -1)
				return false;
			end = data.IndexOf("\"", start + 1);
			if (end == -1)
				return false;

			string val = data.Substring(start + 1, end - (start + 1));

			fields[key] = val;

			return true;
		}

		/// <summary>
		/// Consumes one token after trimming leading whitespace, writes it to token and returns the
		/// rest. Quoted strings lose their quotes, parenthesized groups come back whole, {n}
		/// literals yield the n characters after the brace and a two-character line break, and
		/// atoms end at the next space, with NIL turned into an empty string. A missing closing
		/// quote or brace, or an atom with no space after it, gives an empty token and an empty
		/// rest.
		/// </summary>
		public static string GetToken(string data, ref string token)
		{
			data = data.TrimStart(null);

			string quoted = "\"";
			string space = " ";
			string open = "(";
			string close = ")";
			string litopen = "{";
			string litclose = "}";

			if (data.StartsWith(quoted))
			{
				int cursor = -1;
				int searchstart = quoted.Length;

				while (cursor == -1 && searchstart < data.Length)
				{
					cursor = data.IndexOf(quoted, searchstart);
					if (cursor == -1)
						break;
					// A quote preceded by one backslash is escaped and searching continues; a
					// quote after a doubled backslash ends the string.
					if ((cursor > 0) && (data[cursor - 1] == '\\' && ((cursor > 1) && data[cursor - 2] != '\\')))
					{
						searchstart = cursor + 1;
						cursor = -1;
					}
				}

				if (cursor == -1)
				{
					token = "";
					return "";
				}

				token = data.Substring(1, cursor - 1);
				return data.Substring(cursor + quoted.Length);
			}

			if (data.StartsWith(open))
			{
				int depth = GetParenGroup(data, ref token);

				
				// GetParenGroup returns the index just past the group, and one more character,
				// normally a space, is skipped; a -1 result makes the rest the whole of data.
				return data.Substring(Math.Min(depth + close.Length, data.Length));
			}

			if (data.StartsWith(litopen))
			{
				int cursor = data.IndexOf(litclose, litopen.Length);
				if (cursor == -1)
				{
					token = "";
					return "";
				}
				int size = Convert.ToInt32(data.Substring(1, cursor - 1));

				// cursor + 3 skips the '}' and the line break: '{3}\r\nabc def' gives token 'abc'
				// and rest ' def'.
				token = data.Substring(cursor + 3, size);

				return data.Substring(cursor + size + 3);
			}

			int pos = data.IndexOf(space);
			if (pos == -1)
			{
				/* End of command */
				token = "";
				return "";
			}

			token = data.Substring(0, pos);

			if (token.Equals("NIL", StringComparison.OrdinalIgnoreCase))
				token = "";

			return data.Substring(pos + space.Length);
		}

		/// <summary>
		/// Converts to UTC and writes a two-digit day, an English three-letter month, the year as a
		/// plain number, and zero-padded hours, minutes and seconds with a fixed +0000 zone; day 5,
		/// month 3 and 09:07:03 give '05-Mar-&lt;year&gt; 09:07:03 +0000'.
		/// </summary>
		public static string FormatDate(DateTime date)
		{
			DateTime utc = date.ToUniversalTime();

			string s = "";
			if (utc.Day < 10)
				s += "0";
			s += utc.Day;

			s += "-";
			switch (utc.Month)
			{
				case 1:
					s += "Jan";
					break;
				case 2:
					s += "Feb";
					break;
				case 3:
					s += "Mar";
					break;
				case 4:
					s += "Apr";
					break;
				case 5:
					s += "May";
					break;
				case 6:
					s += "Jun";
					break;
				case 7:
					s += "Jul";
					break;
				case 8:
					s += "Aug";
					break;
				case 9:
					s += "Sep";
					break;
				case 10:
					s += "Oct";
					break;
				case 11:
					s += "Nov";
					break;
				case 12:
					s += "Dec";
					break;
				default:
					throw new FormatException(LocalizedStrings.LocalizeString("InvalidMonth"));
			}

			s += "-";
			s += utc.Year;

			s += " ";
			if (utc.Hour < 10)
				s += "0";
			s += utc.Hour;

			s += ":";
			if (utc.Minute < 10)
				s += "0";
			s += utc.Minute;

			s += ":";
			if (utc.Second < 10)
				s += "0";
			s += utc.Second;

			s += " +0000";

			return s;
		}

		/// <summary>
		/// Drops the opening '(' of an envelope address and then reads name, route, mailbox and
		/// host in that order; '("N" NIL "m" "h")' gives m@h with display name N. A missing or NIL
		/// host returns null, as does any exception from parsing or from MailAddress.
		/// </summary>
		public static MailAddress ParseMailAddress(string addr)
		{
			try
			{
				if (addr.Length == 0)
					return null;

				string original = addr;
				string name = "";
				string route = "";
				string mailbox = "";
				string hostname = "";
				string q = "\"";
				addr = addr.Substring(1);

				string rest = GetToken(addr, ref name);
				if (name == "NIL" && original.Substring(0, 1) != q)
					name = "";
				rest = GetToken(rest, ref route);
				rest = GetToken(rest, ref mailbox);
				rest = GetToken(rest, ref hostname);

				if (String.IsNullOrEmpty(hostname))
					return null;

				// Text up to a ':' in the mailbox part is dropped, so 'list:m' keeps 'm'.
				int i = mailbox.IndexOf(':');
				if (i != -1)
					mailbox = mailbox.Substring(i + 1);

				return new MailAddress(mailbox + "@" + hostname, name);
			}
			catch (Exception)
			{
				return null;
			}
		}
	}
}
