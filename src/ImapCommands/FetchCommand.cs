/*
 * Builds an IMAP FETCH, or UID FETCH, for one message, a first/last range, a list, or a whole
 * mailbox, and routes fetched part content to a target stream. Prepare selects the mailbox and
 * hands TargetStream to the client as MessageStream. When no messages were given, Prepare takes
 * the whole mailbox. InternalToString turns the attribute flags into a FETCH item list and uses a
 * BODY[section] item when a part section is set. On OK completion the client's current message and
 * stream are cleared; any other status throws ProtocolException.
 */
using Briderix.Mail;
using System;
using System.IO;

namespace ImapCommands
{
    internal class FetchCommand : SelectMailboxCommand
    {
        // Fields
        private bool isRange;
        /// <summary>
        /// Holds either the full message set or, when isRange is true, only the first and last
        /// endpoints.
        /// </summary>
        internal ImapMessage[] messages;
        internal ImapMessage anchorMessage;
        internal string pendingText;
        /// <summary>
        /// Every constructor first sets the default of Message, Flags, Date, Size and Uid. The
        /// value is only read when hasAttributeList is true.
        /// </summary>
        internal ImapMessageInfo attributes;
        /// <summary>
        /// When false, InternalToString sends the fixed list "(FLAGS UID INTERNALDATE RFC822)" and
        /// ignores attributes.
        /// </summary>
        internal bool hasAttributeList;
        internal string section;
        /// <summary>
        /// Every constructor initialises these to -1, which omits the "&lt;offset.length&gt;"
        /// suffix from the BODY item.
        /// </summary>
        internal int partialOffset;
        internal int partialLength;
        /// <summary>
        /// When true, the body item is BODY.PEEK instead of BODY.
        /// </summary>
        private bool peek;

        // Methods
        public FetchCommand(ImapMessage message) : base("FETCH", message.Mailbox, true)
        {
            this.pendingText = "";
            this.attributes = ImapMessageInfo.Message | ImapMessageInfo.Flags | ImapMessageInfo.Date | ImapMessageInfo.Size | ImapMessageInfo.Uid;
            this.section = "";
            this.partialOffset = -1;
            this.partialLength = -1;
            this.messages = new ImapMessage[] { message };
        }

        /// <summary>
        /// Fetches one part of a message. The part's section path goes through the Section setter,
        /// which switches the attributes to Message only. The part's stored content is cleared and
        /// its content encoding stream becomes the target, so fetched data arrives in that stream.
        /// </summary>
        public FetchCommand(ImapMessage message, Briderix.Mail.Part part, bool peek) : base("FETCH", message.Mailbox, true)
        {
            this.pendingText = "";
            this.attributes = ImapMessageInfo.Message | ImapMessageInfo.Flags | ImapMessageInfo.Date | ImapMessageInfo.Size | ImapMessageInfo.Uid;
            this.section = "";
            this.partialOffset = -1;
            this.partialLength = -1;
            // GetPartSection throws ArgumentException if the part is not found in the message.
            this.Section = this.GetPartSection(message.Message, part);
            this.messages = new ImapMessage[] { message };
            this.peek = peek;
            if (part is Briderix.Mail.Attachment)
            {
                (part as Briderix.Mail.Attachment).Content = null;
            }
            else if (part is Resource)
            {
                (part as Resource).Content = null;
            }
            this.TargetStream = part.GetContentEncodingStream();
        }

        public FetchCommand(ImapMessage message, ImapMessageInfo info) : base("FETCH", message.Mailbox, true)
        {
            this.pendingText = "";
            this.attributes = ImapMessageInfo.Message | ImapMessageInfo.Flags | ImapMessageInfo.Date | ImapMessageInfo.Size | ImapMessageInfo.Uid;
            this.section = "";
            this.partialOffset = -1;
            this.partialLength = -1;
            this.messages = new ImapMessage[] { message };
            this.attributes = info;
            this.hasAttributeList = true;
        }

        public FetchCommand(ImapMessage first, ImapMessage last, ImapMessageInfo info) : base("FETCH", first.Mailbox, true)
        {
            this.pendingText = "";
            this.attributes = ImapMessageInfo.Message | ImapMessageInfo.Flags | ImapMessageInfo.Date | ImapMessageInfo.Size | ImapMessageInfo.Uid;
            this.section = "";
            this.partialOffset = -1;
            this.partialLength = -1;
            this.messages = new ImapMessage[] { first, last };
            this.isRange = true;
            this.attributes = info;
            this.hasAttributeList = true;
        }

        public FetchCommand(ImapMessage[] messages, Mailbox source, ImapMessageInfo info) : base("FETCH", source, true)
        {
            this.pendingText = "";
            this.attributes = ImapMessageInfo.Message | ImapMessageInfo.Flags | ImapMessageInfo.Date | ImapMessageInfo.Size | ImapMessageInfo.Uid;
            this.section = "";
            this.partialOffset = -1;
            this.partialLength = -1;
            this.messages = messages;
            this.attributes = info;
            this.hasAttributeList = true;
        }

        /// <summary>
        /// messages stays null here; Prepare fills it from the mailbox.
        /// </summary>
        public FetchCommand(Mailbox box) : base("FETCH", box, true)
        {
            this.pendingText = "";
            this.attributes = ImapMessageInfo.Message | ImapMessageInfo.Flags | ImapMessageInfo.Date | ImapMessageInfo.Size | ImapMessageInfo.Uid;
            this.section = "";
            this.partialOffset = -1;
            this.partialLength = -1;
        }

        internal override void Prepare()
        {
            base.Prepare();
            // The client gets the target stream during preparation, and InternalComplete sets it
            // back to null.
            base.Client.MessageStream = this.TargetStream;
            Mailbox box = base.TargetMailbox;
            // An explicit message set is kept exactly as given.
            if (this.messages != null)
            {
                return;
            }
            // Example: a mailbox of 5 messages becomes the range box[0]:box[4]. A mailbox of 2 is
            // listed as both messages, and an empty mailbox gives an empty array.
            if (box.Count <= 2)
            {
                this.messages = box.ToArray();
            }
            else
            {
                this.messages = new ImapMessage[] { box[0], box[box.Count - 1] };
                this.isRange = true;
            }
        }

        protected override string InternalToString()
        {
            string command = "";
            if (AllHaveUids(this.messages))
            {
                command = "UID ";
            }
            command = command + "FETCH ";
            if (this.isRange)
            {
                if (AllHaveUids(this.messages))
                {
                    command = command + this.messages[0].Uid;
                    command = command + ":";
                    command = command + this.messages[this.messages.Length - 1].Uid;
                }
                else
                {
                    command = command + this.messages[0].Id;
                    command = command + ":";
                    command = command + this.messages[this.messages.Length - 1].Id;
                }
            }
            else
            {
                command = command + GetMessageSet(this.messages);
            }
            // Items appear in a fixed order: body item, BODYSTRUCTURE, INTERNALDATE, ENVELOPE,
            // FLAGS, RFC822.HEADER, RFC822.SIZE, RFC822.TEXT, UID, separated by single spaces.
            if (this.hasAttributeList)
            {
                string items = "";
                command = command + " (";
                if ((this.attributes & ImapMessageInfo.Message) == ImapMessageInfo.Message)
                {
                    // Example: section "2.1" with peek, offset 0 and length 100 gives
                    // "BODY.PEEK[2.1]<0.100>". A length of 0 or less gives "<0>". With no section,
                    // Message is requested as RFC822.
                    if (this.section.Length > 0)
                    {
                        items = items + "BODY";
                        if (this.peek)
                        {
                            items = items + ".PEEK";
                        }
                        items = items + "[";
                        items = items + this.section;
                        items = items + "]";
                        if (this.partialOffset >= 0)
                        {
                            items = items + "<";
                            items = items + this.partialOffset.ToString();
                            if (this.partialLength > 0)
                            {
                                items = items + ".";
                                items = items + this.partialLength.ToString();
                            }
                            items = items + ">";
                        }
                    }
                    else
                    {
                        items = items + "RFC822";
                    }
                }
                if ((this.attributes & ImapMessageInfo.Structure) == ImapMessageInfo.Structure)
                {
                    if (items.Length > 0)
                    {
                        items = items + " ";
                    }
                    items = items + "BODYSTRUCTURE";
                }
                if ((this.attributes & ImapMessageInfo.Date) == ImapMessageInfo.Date)
                {
                    if (items.Length > 0)
                    {
                        items = items + " ";
                    }
                    items = items + "INTERNALDATE";
                }
                if ((this.attributes & ImapMessageInfo.Envelope) == ImapMessageInfo.Envelope)
                {
                    if (items.Length > 0)
                    {
                        items = items + " ";
                    }
                    // An enum member's name is its string form, so upper-casing turns Envelope
                    // into "ENVELOPE"; the same approach gives FLAGS and UID below.
                    items = items + ImapMessageInfo.Envelope.ToString().ToUpper();
                }
                if ((this.attributes & ImapMessageInfo.Flags) == ImapMessageInfo.Flags)
                {
                    if (items.Length > 0)
                    {
                        items = items + " ";
                    }
                    items = items + ImapMessageInfo.Flags.ToString().ToUpper();
                }
                if ((this.attributes & ImapMessageInfo.Header) == ImapMessageInfo.Header)
                {
                    if (items.Length > 0)
                    {
                        items = items + " ";
                    }
                    items = items + "RFC822.HEADER";
                }
                if ((this.attributes & ImapMessageInfo.Size) == ImapMessageInfo.Size)
                {
                    if (items.Length > 0)
                    {
                        items = items + " ";
                    }
                    items = items + "RFC822.SIZE";
                }
                if ((this.attributes & ImapMessageInfo.Text) == ImapMessageInfo.Text)
                {
                    if (items.Length > 0)
                    {
                        items = items + " ";
                    }
                    items = items + "RFC822.TEXT";
                }
                if ((this.attributes & ImapMessageInfo.Uid) == ImapMessageInfo.Uid)
                {
                    if (items.Length > 0)
                    {
                        items = items + " ";
                    }
                    items = items + ImapMessageInfo.Uid.ToString().ToUpperInvariant();
                }
                command = command + items;
                command = command + ")";
            }
            else
            {
                command = command + " (FLAGS UID INTERNALDATE RFC822)";
            }
            return command;
        }

        public override bool ProcessData(ImapResponse data)
        {
            // Untagged FETCH data is claimed as handled but not parsed here.
            if ((data.ResponseType == ImapResponseType.Data) && (data.Operation == "FETCH"))
            {
                return true;
            }
            return false;
        }

        private string GetPartSection(MailMessage message, Briderix.Mail.Part part)
        {
            string section = this.GetPartSection(message.Parts, part);
            if (section == null)
            {
                throw new ArgumentException(LocalizedStrings.LocalizeString("BadPart"));
            }
            return section;
        }

        /// <summary>
        /// Searches depth-first and returns the 1-based IMAP section path of the first child equal
        /// to part, or null. Example: if part is the second child of a Multipart that is the first
        /// top-level part, the result is "1.2". Message parts are entered through their content's
        /// Parts in the same way.
        /// </summary>
        private string GetPartSection(MultipartContent parts, Briderix.Mail.Part part)
        {
            string section;
            for (int i = 0; i < parts.Count; i++)
            {
                if (parts[i] == part)
                {
                    return (i + 1).ToString();
                }
                if (parts[i] is Multipart)
                {
                    section = this.GetPartSection((parts[i] as Multipart).Parts, part);
                    if (section != null)
                    {
                        return ((i + 1).ToString() + "." + section);
                    }
                    continue;
                }
                if (parts[i] is Messagepart)
                {
                    section = this.GetPartSection((parts[i] as Messagepart).Content.Parts, part);
                    if (section != null)
                    {
                        return ((i + 1).ToString() + "." + section);
                    }
                }
            }
            return null;
        }

        protected override object InternalComplete()
        {
            if (base.Response.Status == ImapStatus.Ok)
            {
                base.Client.CurrentMessage = null;
                base.Client.MessageStream = null;
                return base.Response;
            }
            throw new ProtocolException(base.Response.Explanation);
        }

        /// <summary>
        /// An empty message set yields null instead of a command string.
        /// </summary>
        public override string ToString()
        {
            if (this.messages.Length <= 0)
            {
                return null;
            }
            return base.ToString();
        }

        public Stream TargetStream { get; set; }

        /// <summary>
        /// Setting an empty section turns off the attribute list, so the fixed item list is used.
        /// Setting a non-empty one turns the list on and narrows attributes to Message, discarding
        /// any earlier choice.
        /// </summary>
        public string Section
        {
            get
            {
                return this.section;
            }
            set
            {
                if (value == "")
                {
                    this.hasAttributeList = false;
                }
                else
                {
                    this.hasAttributeList = true;
                    this.attributes = ImapMessageInfo.Message;
                }
                this.section = value;
            }
        }
    }
}
