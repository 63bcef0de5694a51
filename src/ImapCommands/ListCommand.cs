/*
 * Runs LIST or LSUB and turns each untagged reply into a Mailbox, reusing the client's existing
 * object when the name is already known. A reply containing an empty quoted string is instead read
 * as the hierarchy delimiter and stored on the client. Mailboxes are gathered in FoundMailboxes as
 * replies arrive. Only on an OK status does InternalComplete copy them into the parent's children,
 * or, for a top-level list built with populateImap, replace the client's whole collection.
 */
namespace ImapCommands
{
	using System;
	using System.Globalization;
	using System.Collections.Generic;
	using Briderix.Mail;

	internal class ListCommand : Command
	{
		internal Mailbox Parent;
		protected bool PopulateImap;
		protected List<Mailbox> FoundMailboxes = new List<Mailbox>();

		public ListCommand(Imap imap, bool populateImap)
			: base("LIST", imap)
		{
			Reference = string.Empty;
			SearchTerm = "%";
			PopulateImap = populateImap;
		}

		/// <summary>
		/// The parent's path becomes the reference, so the '%' pattern lists only names one level
		/// below it.
		/// </summary>
		public ListCommand(Mailbox parent)
			: base("LIST", parent.Imap)
		{
			Reference = string.Empty;
			SearchTerm = "%";
			Parent = parent;
			if (Parent != null)
				Reference = Parent.PathName;
		}

		protected override string InternalToString()
		{
			string s = "";

			if (Subscribed)
				s = s + "LSUB ";
			else
				s = s + "LIST ";

			string encodedReference = Client.EncodeMailboxName(Reference);
			// A non-empty reference gets the delimiter appended before QuoteName, with a backslash
			// delimiter doubled; reference 'Work' with '/' passes 'Work/'. The length test uses
			// the unencoded reference.
			if (Reference.Length > 0)
			{
				if (Client.Delimiter.Equals('\\'))
					s = s + QuoteName(encodedReference + "\\\\") + " " + QuoteName(SearchTerm);
				else
					s = s + QuoteName(encodedReference + Client.Delimiter) + " " + QuoteName(SearchTerm);
			}
			else
				s = s + QuoteName(encodedReference) + " " + QuoteName(SearchTerm);
			return s;
		}

		public override bool ProcessData(ImapResponse data)
		{
			if (data.ResponseType == ImapResponseType.Data)
			{
				// Taken as the reply to an empty-name query: the character after the first quote
				// is the delimiter, so '(\Noselect) "/" ""' yields '/'.
				if (data.Explanation.IndexOf("\"\"") != -1)
				{
					int pos = data.Explanation.IndexOf("\"");
					Client.Delimiter = data.Explanation[pos + 1];
					return true;
				}
				else
				{
					Mailbox box = null;
					if ((data.Operation != "LIST") & (data.Operation != "LSUB"))
						return false;

					int end = -1;
					string serverName = "";
					string listText = "";
					// The name is the last quoted string when the explanation ends in a quote,
					// otherwise the last word; '(\HasNoChildren) "/" "Work/Old"' gives 'Work/Old'.
					if (data.Explanation[data.Explanation.Length - 1] == '\"')
					{
						listText = data.Explanation.Substring(0, data.Explanation.Length - 1);
						end = listText.LastIndexOf("\"");
					}
					else
					{
						listText = data.Explanation;
						end = data.Explanation.LastIndexOf(" ");
					}

					if (end == -1)
						return false;

					serverName = listText.Substring(end + 1);

					/* Create a new mailbox object or add it to the collection */
					box = Client.Mailboxes[serverName];
					// A reused object keeps its earlier flags, and a new one is created under
					// Parent when listing children.
					if (box == null)
					{
						if (Parent != null)
							box = new Mailbox(Parent);
						else
							box = new Mailbox(Client);

						box.PathName = serverName;
					}

					if (Parent != null)
					{
						// The parent can be returned for its own reference and is skipped so it
						// isn't listed as its own child.
						if (box.PathName == Parent.PathName)
							return true;
					}

					string upper = data.Explanation.ToUpper(System.Globalization.CultureInfo.InvariantCulture);
					int open = upper.IndexOf("(");
					int close = upper.IndexOf(")");
					// Flags are found by substring in the upper-cased attribute list; UNMARKED is
					// tested first because it contains MARKED. An explanation without parentheses
					// makes this Substring throw.
					string attributes = upper.Substring(open + 1, close - open - 1);
					if (attributes.IndexOf("UNMARKED") != -1)
						box.MarkedFlag = false;
					else if (attributes.IndexOf("MARKED") != -1)
						box.MarkedFlag = true;

					if (attributes.IndexOf("NOINFERIORS") != -1)
						box.NoSublevels = true;
					if (attributes.IndexOf("NOSELECT") != -1)
						box.NotSelectable = true;
					if (attributes.IndexOf("HASNOCHILDREN") != -1)
						box.AutoRefresh = false;
					if (attributes.IndexOf("HASCHILDREN") != -1)
						box.AutoRefresh = true;

					FoundMailboxes.Add(box);
				}
				return true;
			}

			return false;
		}

		protected override object InternalComplete()
		{
			// On any status other than OK nothing is stored and null is returned.
			if (Response.Status == ImapStatus.Ok)
			{
				if (Parent == null)
				{
					if (PopulateImap)
					{
						Client.Mailboxes.Clear();
						Client.Mailboxes.AddRange(FoundMailboxes);
					}
				}
				else
				{
					Parent.Mailboxes.Clear();
					Parent.Mailboxes.AddRange(FoundMailboxes.ToArray());
				}
				return FoundMailboxes.ToArray();
			}

			return null;
		}

		/// <summary>
		/// Gets/Sets the mailbox name pattern to list.
		/// </summary>
		public string SearchTerm { get; set; }

		/// <summary>
		/// Gets/Sets whether to get only subscribed mailboxes
		/// </summary>
		public bool Subscribed { get; set; }

		/// <summary>
		/// Gets/Sets the search reference.
		/// </summary>
		public string Reference { get; set; }

		/// <summary>
		/// Gets the mailboxes found by the command.
		/// </summary>
		public List<Mailbox> Mailboxes
		{
			get
			{
				return FoundMailboxes;
			}
		}
	}
}
