using System;
using System.Collections.Generic;

using ImapCommands;

namespace Briderix.Mail
{
	/// <summary>
	/// MailboxCollection.
	/// </summary>
	public class MailboxCollection : List<Mailbox>
	{
		internal Mailbox OwnerMailbox;
		internal Imap OwnerImap;
			
			
		/// <summary>
		/// Initializes a new instance of the <see cref="MailboxCollection"/> class.
		/// </summary>
		/// <param name="imap">The imap.</param>
		internal MailboxCollection(Imap imap)
		{
			this.OwnerImap = imap;
		}
		
		
		/// <summary>
		/// Initializes a new instance of the <see cref="MailboxCollection"/> class.
		/// </summary>
		/// <param name="mailbox">The mailbox.</param>
		internal MailboxCollection(Mailbox mailbox)
		{
			this.OwnerImap = mailbox.Imap;
			this.OwnerMailbox = mailbox;
		}
		
		
		/// <summary>
		/// Adds the specified name.
		/// </summary>
		/// <param name="name">The name.</param>
		/// <returns></returns>
		public Mailbox Add(string name)
		{
			// A child collection prefixes the owner's path and delimiter, so the name given is
			// relative to the owner.
			string fullname = "";
			if (this.OwnerMailbox != null) {
				fullname += OwnerMailbox.PathName + OwnerImap.Delimiter;
			}
			fullname += name;
			CreateCommand cmd = new CreateCommand(fullname, this.OwnerMailbox, this.OwnerImap);
			return (Mailbox)cmd.Execute();
		}


		/// <summary>
		/// Gets the <see cref="Mailbox"/> with the specified name.
		/// </summary>
		/// <value></value>
		public Mailbox this[string name]
		{
			get {
				// An exact full path is tried first, then the name taken as relative to the owner.
				// Only after that does the search walk path segments.
				foreach(Mailbox m in this) {
					if (m.PathName == name) {
						return m;
					}
					if (this.OwnerMailbox != null) {
						string childPath = OwnerMailbox.PathName + OwnerImap.Delimiter + name;
						if (m.PathName == childPath) {
							return m;
						}
					}
				}
				// FindByPath takes the list by ref, so the list is passed through a local
				// variable.
				List<Mailbox> list = this;
				return FindByPath(name, ref list);
			}
		}
		
		
		internal Mailbox FindByPath(string name, ref List<Mailbox> list)
		{
			// The name is split into the first segment and the rest, so "A/B/C" finds A here and
			// then searches "B/C" in A's children. A missing segment or an empty child list
			// returns null.
			string[] parts = name.Split(new char[]{OwnerImap.Delimiter}, 2);
			if (parts.Length > 1) {
				Mailbox m = list.Find(delegate(Mailbox box) { return box.Name.Equals(parts[0]); });
				if (m == null || m.Mailboxes.Count == 0) {
					return null;
				}
				List<Mailbox> sublist = m.Mailboxes;
				return FindByPath(parts[1], ref sublist);
			}

            return list.Find(delegate(Mailbox box) { return box.Name.Equals(name); });
		}
		
		
		/// <summary>
		/// Refreshes this mailbox collection. Updates the collection if necessary by querying the server.
		/// </summary>
		public void Refresh()
		{
			// A child collection queries the server only when its owner has AutoRefresh set; the
			// root collection always does.
			if (this.OwnerMailbox != null) {
				if (OwnerMailbox.AutoRefresh) {
					ListCommand cmd = new ListCommand(this.OwnerMailbox);
					cmd.Execute();
				}
			} else {
				ListCommand cmd = new ListCommand(this.OwnerImap, true);
				cmd.Execute();
			}
		}
		
		
		/// <summary>
		/// Removes the specified value.
		/// </summary>
		/// <param name="value">The value.</param>
		public new void Remove(Mailbox value)
		{
			// Only the server command is sent here; the local list changes through RemoveInternal.
			DeleteCommand cmd = new DeleteCommand(value, this);
			cmd.Execute();
		}
		
		
		internal void RemoveInternal(Mailbox m)
		{
			base.Remove(m);
			// Re-sorting keeps the order given by Mailbox.CompareTo.
			Sort();
		}
		
		
		/// <summary>
		/// Not supported. Use Add.
		/// </summary>
		/// <param name="index"></param>
		/// <param name="item"></param>
		public new void Insert(int index, Mailbox item)
		{
			throw new InvalidOperationException(LocalizedStrings.LocalizeString("UseAdd"));
		}
	}
}
