using Briderix.Mail;
using System;
using System.Collections.Generic;

namespace ImapCommands
{
    internal class SearchCommand : SelectMailboxCommand
    {
        // Fields
        internal List<ImapMessage> matches;
        internal ImapSearchParameter[] searchTerms;

        // Methods
        public SearchCommand(Mailbox box, ImapSearchParameter[] searchterms) : base("SEARCH", box, false)
        {
            this.matches = new List<ImapMessage>();
            this.searchTerms = searchterms;
        }

        protected override string InternalToString()
        {
            string str = "SEARCH";
            foreach (ImapSearchParameter parameter in this.searchTerms)
            {
                str = str + " ";
                str = str + parameter.ToString(Imap.GetInvariantFormat());
            }
            return str;
        }

        public override bool ProcessData(ImapResponse data)
        {
            if ((data.ResponseType == ImapResponseType.Data) && (data.Operation == "SEARCH"))
            {
                string[] strArray = data.Explanation.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string str in strArray)
                {
                    int num = int.Parse(str, Imap.GetInvariantFormat());
                    if (num == 0)
                    {
                        throw new ProtocolException(LocalizedStrings.LocalizeString("MessageSequence0"));
                    }
                    ImapMessage item = null;
                    if (base.TargetMailbox.Count < num)
                    {
                        throw new ProtocolException(LocalizedStrings.LocalizeString("NoMatch"));
                    }
                    item = base.TargetMailbox[num - 1];
                    this.matches.Add(item);
                }
                return true;
            }
            return false;
        }

        protected override object InternalComplete()
        {
            if (base.Response.Status == ImapStatus.Ok)
            {
                return this.matches.ToArray();
            }
            throw new ProtocolException(base.Response.Explanation);
        }
    }
}
