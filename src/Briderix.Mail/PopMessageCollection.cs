/*
 * A list of PopMessage that also holds the mailbox octet total taken from the STAT reply.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace Briderix.Mail {
	public class PopMessageCollection : List<PopMessage> {

		//
		// Retrieved size
		//
		internal long mailboxSize = 0;
		[Browsable(false)]

		public long Size {
			// Returns 0 while the list is empty, whatever the last STAT total was.
			get { return (Count!=0) ? mailboxSize : 0; }
		}

	}
}
