/*
 * Builds an IMAP COPY, or UID COPY, that copies messages from the selected source mailbox into a
 * destination mailbox. The constructors take one message, a start/end pair, or a list. Prepare
 * selects the source through the base class and refuses an empty mailbox. InternalToString uses
 * UIDs when every listed message has one and sequence ids otherwise.
 */
using Briderix.Mail;
using System;

namespace ImapCommands
{
    internal class CopyCommand : SelectMailboxCommand
    {
        // Fields
        private ImapMessage[] messageList;
        private Mailbox destinationMailbox;
        /// <summary>
        /// When true, messageList holds only the first and last messages of a contiguous range, not
        /// every message.
        /// </summary>
        private bool isRange;

        // Methods
        public CopyCommand(Mailbox source, Mailbox target) : base("COPY", source)
        {
            this.destinationMailbox = target;
        }

        public CopyCommand(ImapMessage message, Mailbox target) : base("COPY", message.Mailbox)
        {
            this.destinationMailbox = target;
            this.messageList = new ImapMessage[] { message };
        }

        public CopyCommand(ImapMessage start, ImapMessage end, Mailbox target) : base("COPY", start.Mailbox)
        {
            this.destinationMailbox = target;
            this.messageList = new ImapMessage[] { start, end };
            this.isRange = true;
        }

        public CopyCommand(ImapMessage[] messages, Mailbox source, Mailbox target) : base("COPY", source)
        {
            this.messageList = messages;
            this.destinationMailbox = target;
        }

        internal override void Prepare()
        {
            base.Prepare();
            // The count check runs after base.Prepare, and an empty source throws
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
            command = command + "COPY ";
            // Example: endpoints with UIDs 5 and 9 give "UID COPY 5:9" followed by the
            // destination's encoded name.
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
            return (command + " " + this.destinationMailbox.EncodedName);
        }
    }
}
