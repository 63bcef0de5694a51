/*
 * Sends IMAP SEARCH with each term formatted using the invariant format, and maps the returned
 * sequence numbers to messages of the target mailbox. ProcessData parses every untagged SEARCH
 * response and adds the matches in order. InternalComplete returns them as an array on OK and
 * throws ProtocolException otherwise.
 */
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
        public SearchCommand(Mailbox box, ImapSearchParameter[] searchTerms) : base("SEARCH", box, false)
        {
            this.matches = new List<ImapMessage>();
            this.searchTerms = searchTerms;
        }

        protected override string InternalToString()
        {
            string command = "SEARCH";
            foreach (ImapSearchParameter parameter in this.searchTerms)
            {
                command = command + " ";
                command = command + parameter.ToString(Imap.GetInvariantFormat());
            }
            return command;
        }

        public override bool ProcessData(ImapResponse data)
        {
            if ((data.ResponseType == ImapResponseType.Data) && (data.Operation == "SEARCH"))
            {
                // Sequence numbers are 1-based, so number n maps to index n-1. Example: "2 5" in a
                // 10-message mailbox adds box[1] and box[4]. A 0 or a number above Count throws
                // ProtocolException, and a repeated number adds the same message twice.
                string[] ids = data.Explanation.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string id in ids)
                {
                    int number = int.Parse(id, Imap.GetInvariantFormat());
                    if (number == 0)
                    {
                        throw new ProtocolException(LocalizedStrings.LocalizeString("MessageSequence0"));
                    }
                    ImapMessage item = null;
                    if (base.TargetMailbox.Count < number)
                    {
                        throw new ProtocolException(LocalizedStrings.LocalizeString("NoMatch"));
                    }
                    item = base.TargetMailbox[number - 1];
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
