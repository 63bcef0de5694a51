using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;

using ImapCommands;

namespace Briderix.Mail
{
	/// <summary>
	/// Mailbox.
	/// </summary>
	public class Mailbox : List<ImapMessage>, IComparable
	{
		/// <summary>
		/// PathName is the full delimited name. Equality, hashing and ordering all rest on it.
		/// </summary>
		internal string PathName = "";
		internal Mailbox ParentMailbox;
		internal uint UidValidity;
		internal uint UidNext;
		internal int RecentCount;
		/// <summary>
		/// FirstUnseenIndex is 1-based; 0 means there is no unseen message.
		/// </summary>
		internal int FirstUnseenIndex;
		internal MailboxCollection RootMailboxes;
		internal bool IsWritable;
		internal bool NotSelectable;
		internal bool NoSublevels;
		internal bool MarkedFlag;
		internal bool Subscribed;
		internal bool AutoRefresh = true;
		internal ulong HighestModSeq;
		
		
		/// <summary>
		/// Initializes a new instance of the <see cref="Mailbox"/> class.
		/// </summary>
		/// <param name="imap">The imap.</param>
		internal Mailbox(Imap imap)
		{
			this.Imap = imap;
			// RootMailboxes is the collection that holds this mailbox: the client's list here, the
			// parent's Mailboxes for a child.
			this.RootMailboxes = imap.Mailboxes ;
			Mailboxes = new MailboxCollection(this);
		}
		
		
		/// <summary>
		/// Initializes a new instance of the <see cref="Mailbox"/> class.
		/// </summary>
		/// <param name="mailbox">The mailbox.</param>
		internal Mailbox(Mailbox mailbox)
		{
			this.Imap = mailbox.Imap;
			this.ParentMailbox = mailbox;
			this.RootMailboxes = mailbox.Mailboxes;
			Mailboxes = new MailboxCollection(this);
		}


		/// <summary>
		/// Compares to.
		/// </summary>
		/// <param name="obj">The obj.</param>
		/// <returns></returns>
		public int CompareTo(object obj)
		{
			// Ordering ignores case under the invariant culture, but Equals is case-sensitive.
			// "Inbox" and "INBOX" compare as 0 yet are not equal. A non-Mailbox also compares as
			// 0.
			if (obj is Mailbox) {
				Mailbox m = (Mailbox)obj;
				return string.Compare(this.PathName, m.PathName, true, System.Globalization.CultureInfo.InvariantCulture);
			}
			return 0;
		}


		/// <summary>
		/// Equalses the specified obj.
		/// </summary>
		/// <param name="obj">The obj.</param>
		/// <returns></returns>
		public override bool Equals(object obj)
		{
			if (!(obj is Mailbox)) {
				return false;
			}
			Mailbox m = (Mailbox)obj;
			return this.PathName == m.PathName;
		}
		
		
		/// <summary>
		/// Gets the hash code.
		/// </summary>
		/// <returns></returns>
		public override int GetHashCode()
		{
			// PathName must not be null. The hash uses the same case-sensitive value as Equals.
			return PathName.GetHashCode();
		}


		/// <summary>
		/// Not supported. Use Add(Stream, ImapFlags, DateTime)
		/// </summary>
		/// <param name="message"></param>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public new void Add(ImapMessage message)
		{
			// The list mirrors server contents, so local adds throw. Loaded messages go through
			// AppendLoadedMessage.
			throw new InvalidOperationException(LocalizedStrings.LocalizeString("MailboxAddImapMessage"));
		}
		
		internal void AppendLoadedMessage(ImapMessage message)
		{
			base.Add(message);
		}


		/// <summary>
		/// Uploads an encoded (RFC 822) message to the server.
		/// </summary>
		/// <param name="encodedMessage">The encoded (RFC 822) message stream.</param>
		/// <param name="flags">An enumeration specifying message status flags.</param>
		/// <param name="date">Time and date of the message. This defaults to the current time if null.</param>
		/// <returns>An ImapMessage appended to the current mailbox, or null if an error occurs.</returns>
		public ImapMessage Add(Stream encodedMessage, ImapFlags flags, DateTime date)
		{
			AppendCommand cmd = new AppendCommand(encodedMessage, this, flags, date);
			return (ImapMessage)cmd.Execute();
		}
		
		
		/// <summary>
		/// Uploads a message to the server.
		/// </summary>
		/// <param name="message">The message to upload.</param>
		/// <returns>An ImapMessage appended to the current mailbox, or null if an error occurs.</returns>
		public ImapMessage Add(MailMessage message)
		{
			AppendCommand cmd = new AppendCommand(message, this);
			return (ImapMessage)cmd.Execute();
		}


		/// <summary>
		/// Deletes all messages in the mailbox.
		/// </summary>
		public new void Clear()
		{
			// The base list is not cleared here; only the expunge command runs.
			ExpungeCommand cmd = new ExpungeCommand(this, true);
			cmd.Execute();
		}
		
		
		/// <summary>
		/// Gets the URL-style name of this mailbox, quoted with "&amp;" for non-ASCII characters.
		/// </summary>
		internal string EncodedName {
			get {
				return Command.QuoteName(Imap.EncodeMailboxName(this.PathName));
			}
		}
		
		
		/// <summary>
		/// Gets the first unseen message in the mailbox.
		/// </summary>
		public ImapMessage FirstUnseen {
			get {
				if (FirstUnseenIndex == 0) {
					return null;
				}
				// Converts the 1-based index, e.g. FirstUnseenIndex 3 returns this[2].
				return this[FirstUnseenIndex - 1];
			}
		}
		
		
		/// <summary>
		/// Gets ot sets the full name of the mailbox.
		/// </summary>
		public string FullName {
			get { return PathName; }
			set {
				// The setter only sends the rename command; PathName is not changed here.
				RenameCommand cmd = new RenameCommand(this, value);
				cmd.Execute();
			}
		}
		
		/// <summary>
		/// Gets all messages in the mailbox.
		/// </summary>
		/// <returns></returns>
		public ImapMessage[] Get()
		{
			FetchCommand cmd = new FetchCommand(this);
			cmd.Execute();
			// Returns a snapshot array after the fetch, not the live list.
			return ToArray();
		}
		
		
		/// <summary>
		/// Gets a specific set of fields or headers for messages in the mailbox.
		/// </summary>
		/// <param name="messages">The messages to get.</param>
		/// <param name="sections">The sections (or headers) of the messages to get.</param>
		/// <returns></returns>
		public ImapMessage[] Get(ImapMessage[] messages, ImapMessageInfo sections)
		{
			FetchCommand cmd = new FetchCommand(messages, this, sections);
			cmd.Execute();
			return messages;
		}
		
		
		/// <summary>
		/// Gets a specific set of fields or headers for messages in the mailbox.
		/// </summary>
		/// <param name="startIndex">The starting index. Not zero based.</param>
		/// <param name="length">The length.</param>
		/// <param name="sections">The sections (or headers) of the messages to get.</param>
		/// <returns></returns>
		public ImapMessage[] Get(int startIndex, int length, ImapMessageInfo sections)
		{
			// startIndex is 1-based: startIndex 3 with length 2 uses list items 2 and 3. An
			// out-of-range value throws before any command is sent. A non-Ok status returns an
			// empty array.
			FetchCommand cmd = new FetchCommand(this[startIndex - 1], this[startIndex + length - 2], sections);
			ImapResponse response = (ImapResponse)cmd.Execute();
			ImapMessage[] messages = new ImapMessage[length];
			if (response.Status == ImapStatus.Ok) {
				for (int i = 0; i < length; i++) {
					messages[i] = this[i + startIndex - 1];
				}
				return messages;
			} else {
				return new ImapMessage[0];
			}	
		}
		
		
		/// <summary>
		/// Gets the Imap client.
		/// </summary>
		public Imap Imap { get; internal set; }
		
		
		/// <summary>
		/// Gets or sets the name of the mailbox.
		/// </summary>
		public string Name {
			get {
				// The name is the text after the last delimiter, e.g. "A/B/C" with '/' gives "C".
				int ind = this.PathName.LastIndexOf(Imap.Delimiter);
				if (ind == -1) {
					return this.PathName;
				} else {
					return this.PathName.Substring(ind + 1);	
				}
			}
			set {
				// A child's new name is joined under the parent's path. A top-level mailbox uses
				// the value as the full path.
				string fullname = "";
				if (this.ParentMailbox != null) {
					fullname = ParentMailbox.PathName + Imap.Delimiter + value;
				} else {
					fullname = value;
				}
				RenameCommand cmd = new RenameCommand(this, fullname);
				cmd.Execute();
			}
		}
		
		
		/// <summary>
		/// Gets the mailbox's parent.
		/// </summary>
		public Mailbox Parent {
			get { return ParentMailbox; }
		}
		
		
		/// <summary>
		/// Gets a value indicating whether this mailbox is read only. To change the state of this value, 
		/// use Imap.Close() and Imap.Open() to re-open the mailbox and specify the new value.
		/// </summary>
		public bool ReadOnly {
			get {
				return !IsWritable;
			}
		}
		
		
		/// <summary>
		/// Gets the number of new messages in the mailbox.
		/// </summary>
		public int Recent {
			get { return RecentCount; }
		}
		
		
		/// <summary>
		/// Not supported. Use Update(ImapMessage[], bool ImapFlags)
		/// </summary>
		/// <param name="message"></param>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public new void Remove(ImapMessage message)
		{
			throw new InvalidOperationException(LocalizedStrings.LocalizeString("MailboxRemove"));
		}
		
		
		/// <summary>
		/// Not supported. Use Update(ImapMessage[], bool ImapFlags)
		/// </summary>
		/// <param name="index"></param>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public new void RemoveAt(int index)
		{
			throw new InvalidOperationException(LocalizedStrings.LocalizeString("MailboxRemoveAt"));
		}
		
		
		/// <summary>
		/// Removes the message only from the local list and sets its Id to 0. Later Ids are
		/// renumbered so that Id stays index + 1: removing index 1 of four leaves Ids 1, 2, 3.
		/// </summary>
		internal ImapMessage ExtractMessageAt(int index)
		{
			ImapMessage message = this[index];
			message.Id = 0;
			base.RemoveAt(index);
			for (int i=index; i<this.Count; i++) {
				this[i].Id = i + 1;
			}
			return message;
		}
		
		
		/// <summary>
		/// Gets a value indicating whether this mailbox is selectable.
		/// </summary>
		public bool Selectable {
			get { return !NotSelectable; }
		}
		
		
		/// <summary>
		/// Gets a value indicating whether sublevels of this mailbox are permitted.
		/// </summary>
		public bool SublevelsAllowed {
			get { return !NoSublevels; }
		}
		
		
		/// <summary>
		/// Gets a value indicating whether this mailbox is decorated with the "\Marked" attribute meaning the server thinks that it is interesting.
		/// </summary>
		public bool Marked {
			get { return MarkedFlag; }
		}
		
		
		/// <summary>
		/// Gets or sets user-defined data.
		/// </summary>
		public object Tag { get; set; }
		
		
		/// <summary>
		/// Gets the mailboxes collection.
		/// </summary>
		public MailboxCollection Mailboxes { get; private set; }
		
		
		/// <summary>
		/// Subscribes to the mailbox.
		/// </summary>
		/// <returns>An ImapResponse, indicating success or error.</returns>
		public ImapResponse Subscribe()
		{
			SubscribeCommand cmd = new SubscribeCommand(this);
			return (ImapResponse)cmd.Execute();
		}
		
		
		/// <summary>
		/// Deletes all messages in the mailbox. DON'T USE THIS unless you really know what you are doing.
		/// </summary>
		/// <returns>An array of ImapResponses, indicating success or error for each message.</returns>
		public ImapResponse[] Purge()
		{
			// Passes false to ExpungeCommand where Clear passes true, and returns one response per
			// message.
			ExpungeCommand cmd = new ExpungeCommand(this, false);
			return (ImapResponse[])cmd.Execute();
		}
		
		
		/// <summary>
		/// Unsubscribes to the mailbox.
		/// </summary>
		/// <returns>An ImapResponse, indicating success or error.</returns>
		public ImapResponse Unsubscribe()
		{
			UnsubscribeCommand cmd = new UnsubscribeCommand(this);
			return (ImapResponse)cmd.Execute();
		}


		internal bool ContainsUIDs {
			get {
				// An empty mailbox reports false, and so does any message with an empty Uid.
				if (this.Count == 0) {
					return false;
				}
				foreach (ImapMessage m in this) {
					if (m.Uid.Length == 0) {
						return false;
					}
				}
				return true;
			}
		}


		#region UPDATE
		
		/// <summary>
		/// Sets the attributes of the message to the specified flags.
		/// </summary>
		/// <param name="messages">An array of ImapMessages to update.</param>
		/// <param name="set">If true, set message flags, otherwise unset flags specified.</param>
		/// <param name="flags">An enumeration specifying message flags.</param>
		/// <returns>An ImapResponse, indicating success or error.</returns>
		public ImapResponse Update(ImapMessage[] messages, bool set, ImapFlags flags)
		{
			StoreCommand cmd = new StoreCommand(messages, this, set, flags);
			return (ImapResponse)cmd.Execute();
		}
		
		
		/// <summary>
		/// Sets the attributes of the message to the specified flags.
		/// </summary>
		/// <param name="startIndex">The starting index.</param>
		/// <param name="length">The length.</param>
		/// <param name="set">If true, set message flags, otherwise unset flags specified.</param>
		/// <param name="flags">An enumeration specifying message flags.</param>
		/// <returns>An ImapResponse, indicating success or error.</returns>
		public ImapResponse Update(int startIndex, int length, bool set, ImapFlags flags)
		{
			// Unlike Get(int, int, ...), startIndex here is zero-based: startIndex 0 with length 3
			// covers this[0] to this[2].
			StoreCommand cmd = new StoreCommand(this[startIndex], this[startIndex + length - 1], set, flags);
			return (ImapResponse)cmd.Execute();
		}
		
		#endregion
		
		
		#region COPY
		
		/// <summary>
		/// Copies the specified array of messages to another mailbox.
		/// </summary>
		/// <param name="messages">An array of ImapMessages to copy.</param>
		/// <param name="destination">The destination Mailbox.</param>
		/// <returns>An ImapResponse, indicating success or error.</returns>
		public ImapResponse Copy(ImapMessage[] messages, Mailbox destination)
		{
			CopyCommand cmd = new CopyCommand(messages, this, destination);
			return (ImapResponse)cmd.Execute();
		}
		
		
		/// <summary>
		/// Copies the specified array of messages to another mailbox.
		/// </summary>
		/// <param name="first">The starting ImapMessage.</param>
		/// <param name="last">The ending ImapMessage</param>
		/// <param name="destination">The destination Mailbox.</param>
		/// <returns>An ImapResponse, indicating success or error.</returns>
		public ImapResponse Copy(ImapMessage first, ImapMessage last, Mailbox destination)
		{
			CopyCommand cmd = new CopyCommand(first, last, destination);
			return (ImapResponse)cmd.Execute();
		}
		
		#endregion
		
		#region SEARCH
		
		/// <summary>
		/// Searches the mailbox for the specified criteria.
		/// </summary>
		/// <param name="criteria">An array of search parameters.</param>
		/// <returns>An array of ImapMessages that meet the specified criteria.</returns>
		public ImapMessage[] Search(ImapSearchParameter[] criteria)
		{
			SearchCommand cmd = new SearchCommand(this, criteria);
			return (ImapMessage[])cmd.Execute();
		}

		#endregion
		
		
		internal void LoadMessageStubs(int count)
		{
			// base.Clear is used because Clear on this class expunges on the server. The stubs get
			// Ids 1 to count.
			base.Clear();
			for (int i=1; i<=count; i++) {
				ImapMessage m = new ImapMessage(this);
				m.Id = i;
				AppendLoadedMessage(m);
			}
		}
		
		
		internal bool IsSameTopLevel(string name)
		{
			// A name with no delimiter always returns false, even when it equals this mailbox's
			// own top level. For example, "A/X" matches PathName "A/B", but "A" does not.
			int end = name.IndexOf(Imap.Delimiter);
			if (end == -1) {
				return false;
			}
			string top = name.Substring(0, end);
			int ownEnd = this.PathName.IndexOf(Imap.Delimiter);
			string ownTop = ownEnd == -1 ? this.PathName : this.PathName.Substring(0, ownEnd);
			if (top == ownTop) {
				return true;
			} else {
				return false;
			}
		}
	}
}
