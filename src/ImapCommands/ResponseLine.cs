using Briderix.Mail;
using System;

namespace ImapCommands
{
    internal class ResponseLine
    {
        private string line;

        internal ResponseLine(string y)
        {
            this.line = y;
        }

        public override string ToString()
        {
            return this.line;
        }

        public int Code
        {
            get
            {
                return int.Parse(this.line.Substring(0, 3), (IFormatProvider)System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        public string Text
        {
            get
            {
                string str = this.line.Substring(0, 3);
                string str2 = this.line.Substring(4);
                if (this.line.Substring(3, 1) == "-")
                {
                    str2 = str2.Replace(str + "-", "");
                    str2 = str2.Replace(str + " ", "");
                    if (str2.EndsWith(str + "\r\n)"))
                    {
                        str2 = str2.Replace(str + "\r\n", "");
                    }
                }
                str2 = str2.Replace("\r\n", " ");
                str2 = str2.Replace("   ", " ");
                str2 = str2.Replace("  ", " ");
                return str2;
            }
        }
    }
}
