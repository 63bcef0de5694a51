/*
 * Wraps one reply line whose first three characters are a numeric code and whose fourth is a
 * separator. Code parses those three digits with the invariant culture. Text returns everything
 * after the separator with continuation prefixes and line breaks removed.
 */
using Briderix.Mail;
using System;

namespace ImapCommands
{
    internal class ResponseLine
    {
        private string line;

        internal ResponseLine(string line)
        {
            this.line = line;
        }

        public override string ToString()
        {
            return this.line;
        }

        public int Code
        {
            get
            {
                return int.Parse(this.line.Substring(0, 3), System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        public string Text
        {
            get
            {
                // When the separator is '-', the line is multi-line, and the "code-" and "code "
                // prefixes of continuation lines are removed. Example: "250-first\r\n250 second"
                // becomes "first\r\nsecond", then "first second".
                string code = this.line.Substring(0, 3);
                string text = this.line.Substring(4);
                if (this.line.Substring(3, 1) == "-")
                {
                    text = text.Replace(code + "-", "");
                    text = text.Replace(code + " ", "");
                    if (text.EndsWith(code + "\r\n)"))
                    {
                        text = text.Replace(code + "\r\n", "");
                    }
                }
                text = text.Replace("\r\n", " ");
                // Runs of three spaces and then runs of two spaces are each replaced in one pass.
                text = text.Replace("   ", " ");
                text = text.Replace("  ", " ");
                return text;
            }
        }
    }
}
