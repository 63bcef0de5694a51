/*
 * Builds an IMAP STORE, or UID STORE, that adds (+FLAGS) or removes (-FLAGS) system flags on one
 * message, a range, or a list in the selected mailbox. Prepare makes a lone target the client's
 * CurrentMessage before the base preparation and refuses an empty mailbox. InternalComplete clears
 * CurrentMessage again. ProcessData claims the untagged FETCH responses that report updated flags.
 * Silent adds the ".SILENT" suffix to the FLAGS item.
 */
using Briderix.Mail;
using System;

namespace ImapCommands
{
    internal class StoreCommand : SelectMailboxCommand
    {
        // Fields
        private ImapMessage[] messageList;
        /// <summary>
        /// True sends "+FLAGS" to add the flags; false sends "-FLAGS" to remove them.
        /// </summary>
        private bool setFlags;
        private ImapFlags flagsToChange;
        /// <summary>
        /// When true, messageList holds only the range endpoints.
        /// </summary>
        private bool isRange;
        private bool silent;

        // Methods
        public StoreCommand(ImapMessage message, bool set, ImapFlags flags) : base("STORE", message.Mailbox)
        {
            this.messageList = new ImapMessage[] { message };
            this.setFlags = set;
            this.flagsToChange = flags;
        }

        public StoreCommand(ImapMessage start, ImapMessage end, bool set, ImapFlags flags) : base("STORE", start.Mailbox)
        {
            this.messageList = new ImapMessage[] { start, end };
            this.setFlags = set;
            this.flagsToChange = flags;
            this.isRange = true;
        }

        public StoreCommand(ImapMessage[] messages, Mailbox source, bool set, ImapFlags flags) : base("STORE", source)
        {
            this.messageList = messages;
            this.setFlags = set;
            this.flagsToChange = flags;
        }

        internal override void Prepare()
        {
            // Only a single-message list sets CurrentMessage, and it is set before base.Prepare
            // runs.
            if ((this.messageList != null) && (this.messageList.Length == 1))
            {
                base.Client.CurrentMessage = this.messageList[0];
            }
            base.Prepare();
            // The emptiness check runs after base.Prepare, and an empty mailbox throws
            // InvalidOperationException.
            if (base.TargetMailbox.Count <= 0)
            {
                throw new InvalidOperationException(LocalizedStrings.LocalizeString("MailboxEmpty"));
            }
        }

        protected override string InternalToString()
        {
            string command = "";
            if (AllHaveUids(this.messageList))
            {
                command = "UID ";
            }
            command = command + "STORE ";
            // Example: UIDs 3 and 7, add, Seen|Deleted, silent gives "UID STORE 3:7 +FLAGS.SILENT
            // (\Deleted \Seen)".
            if (this.isRange)
            {
                if (AllHaveUids(this.messageList))
                {
                    command = command + this.messageList[0].Uid;
                    command = command + ":";
                    command = command + this.messageList[this.messageList.Length - 1].Uid;
                }
                else
                {
                    command = command + this.messageList[0].Id;
                    command = command + ":";
                    command = command + this.messageList[this.messageList.Length - 1].Id;
                }
            }
            else
            {
                command = command + GetMessageSet(this.messageList);
            }
            if (this.setFlags)
            {
                command = command + " +";
            }
            else
            {
                command = command + " -";
            }
            command = command + "FLAGS";
            if (this.silent)
            {
                command = command + ".SILENT";
            }
            command = command + " (";
            string flagList = "";
            // Flags are listed in the fixed order Answered, Deleted, Draft, Flagged, Seen. With no
            // flags the list is sent as "()".
            if ((this.flagsToChange & ImapFlags.Answered) == ImapFlags.Answered)
            {
                if (flagList.Length > 0)
                {
                    flagList = flagList + " ";
                }
                flagList = flagList + "\\Answered";
            }
            if ((this.flagsToChange & ImapFlags.Deleted) == ImapFlags.Deleted)
            {
                if (flagList.Length > 0)
                {
                    flagList = flagList + " ";
                }
                flagList = flagList + "\\Deleted";
            }
            if ((this.flagsToChange & ImapFlags.Draft) == ImapFlags.Draft)
            {
                if (flagList.Length > 0)
                {
                    flagList = flagList + " ";
                }
                flagList = flagList + "\\Draft";
            }
            if ((this.flagsToChange & ImapFlags.Flagged) == ImapFlags.Flagged)
            {
                if (flagList.Length > 0)
                {
                    flagList = flagList + " ";
                }
                flagList = flagList + "\\Flagged";
            }
            if ((this.flagsToChange & ImapFlags.Seen) == ImapFlags.Seen)
            {
                if (flagList.Length > 0)
                {
                    flagList = flagList + " ";
                }
                flagList = flagList + "\\Seen";
            }
            if (flagList.Length > 0)
            {
                command = command + flagList;
            }
            command = command + ")";
            // The finished command text is passed through the client's EncodeMailboxName before it
            // is returned.
            return base.Client.EncodeMailboxName(command);
        }

        public override bool ProcessData(ImapResponse data)
        {
            if ((data.ResponseType == ImapResponseType.Data) && (data.Operation == "FETCH"))
            {
                return true;
            }
            return false;
        }

        protected override object InternalComplete()
        {
            // CurrentMessage is cleared whatever the response status, and the response is
            // returned.
            if (base.Client.CurrentMessage != null)
            {
                base.Client.CurrentMessage = null;
            }
            return base.Response;
        }

        /// <summary>
        /// Must be set before InternalToString builds the command to take effect.
        /// </summary>
        public bool Silent
        {
            get
            {
                return this.silent;
            }
            set
            {
                this.silent = value;
            }
        }
    }
}
