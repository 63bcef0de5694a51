using Briderix.Mail;
using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace ImapCommands
{
    internal class FetchCommand : SelectMailboxCommand
    {
        // Fields
        private bool isRange;
        internal ImapMessage[] messages;
        internal ImapMessage anchorMessage;
        internal string pendingText;
        internal ImapMessageInfo attributes;
        internal bool hasAttributeList;
        internal string section;
        internal int partialOffset;
        internal int partialLength;
        private bool peek;

        // Methods
        public FetchCommand(ImapMessage msg) : base("FETCH", msg.Mailbox, true)
        {
            this.pendingText = "";
            this.attributes = ImapMessageInfo.Message | ImapMessageInfo.Flags | ImapMessageInfo.Date | ImapMessageInfo.Size | ImapMessageInfo.Uid;
            this.section = "";
            this.partialOffset = -1;
            this.partialLength = -1;
            this.messages = new ImapMessage[] { msg };
        }

        public FetchCommand(ImapMessage msg, Briderix.Mail.Part part, bool peek) : base("FETCH", msg.Mailbox, true)
        {
            this.pendingText = "";
            this.attributes = ImapMessageInfo.Message | ImapMessageInfo.Flags | ImapMessageInfo.Date | ImapMessageInfo.Size | ImapMessageInfo.Uid;
            this.section = "";
            this.partialOffset = -1;
            this.partialLength = -1;
            this.Section = this.GetPartSection(msg.Message, part);
            this.messages = new ImapMessage[] { msg };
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

        public FetchCommand(ImapMessage msg, ImapMessageInfo info) : base("FETCH", msg.Mailbox, true)
        {
            this.pendingText = "";
            this.attributes = ImapMessageInfo.Message | ImapMessageInfo.Flags | ImapMessageInfo.Date | ImapMessageInfo.Size | ImapMessageInfo.Uid;
            this.section = "";
            this.partialOffset = -1;
            this.partialLength = -1;
            this.messages = new ImapMessage[] { msg };
            this.attributes = info;
            this.hasAttributeList = true;
        }

        public FetchCommand(ImapMessage msgStart, ImapMessage msgEnd, ImapMessageInfo info) : base("FETCH", msgStart.Mailbox, true)
        {
            this.pendingText = "";
            this.attributes = ImapMessageInfo.Message | ImapMessageInfo.Flags | ImapMessageInfo.Date | ImapMessageInfo.Size | ImapMessageInfo.Uid;
            this.section = "";
            this.partialOffset = -1;
            this.partialLength = -1;
            this.messages = new ImapMessage[] { msgStart, msgEnd };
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
            base.Client.MessageStream = this.TargetStream;
            int messageCount = base.TargetMailbox.Count;
            Mailbox box = base.TargetMailbox;
            if (this.messages != null)
            {
                return;
            }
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
            string str = "";
            if (AllHaveUids(this.messages))
            {
                str = "UID ";
            }
            str = str + "FETCH ";
            if (this.isRange)
            {
                if (AllHaveUids(this.messages))
                {
                    str = str + this.messages[0].Uid;
                    str = str + ":";
                    str = str + this.messages[this.messages.Length - 1].Uid;
                }
                else
                {
                    str = str + this.messages[0].Id;
                    str = str + ":";
                    str = str + this.messages[this.messages.Length - 1].Id;
                }
            }
            else
            {
                str = str + GetMessageSet(this.messages);
            }
            if (this.hasAttributeList)
            {
                string str2 = "";
                str = str + " (";
                if ((this.attributes & ImapMessageInfo.Message) == ImapMessageInfo.Message)
                {
                    if (this.section.Length > 0)
                    {
                        str2 = str2 + "BODY";
                        if (this.peek)
                        {
                            str2 = str2 + ".PEEK";
                        }
                        str2 = str2 + "[";
                        str2 = str2 + this.section;
                        str2 = str2 + "]";
                        if (this.partialOffset >= 0)
                        {
                            str2 = str2 + "<";
                            str2 = str2 + this.partialOffset.ToString();
                            if (this.partialLength > 0)
                            {
                                str2 = str2 + ".";
                                str2 = str2 + this.partialLength.ToString();
                            }
                            str2 = str2 + ">";
                        }
                    }
                    else
                    {
                        str2 = str2 + "RFC822";
                    }
                }
                if ((this.attributes & ImapMessageInfo.Structure) == ImapMessageInfo.Structure)
                {
                    if (str2.Length > 0)
                    {
                        str2 = str2 + " ";
                    }
                    str2 = str2 + "BODYSTRUCTURE";
                }
                if ((this.attributes & ImapMessageInfo.Date) == ImapMessageInfo.Date)
                {
                    if (str2.Length > 0)
                    {
                        str2 = str2 + " ";
                    }
                    str2 = str2 + "INTERNALDATE";
                }
                if ((this.attributes & ImapMessageInfo.Envelope) == ImapMessageInfo.Envelope)
                {
                    if (str2.Length > 0)
                    {
                        str2 = str2 + " ";
                    }
                    str2 = str2 + ImapMessageInfo.Envelope.ToString().ToUpper();
                }
                if ((this.attributes & ImapMessageInfo.Flags) == ImapMessageInfo.Flags)
                {
                    if (str2.Length > 0)
                    {
                        str2 = str2 + " ";
                    }
                    str2 = str2 + ImapMessageInfo.Flags.ToString().ToUpper();
                }
                if ((this.attributes & ImapMessageInfo.Header) == ImapMessageInfo.Header)
                {
                    if (str2.Length > 0)
                    {
                        str2 = str2 + " ";
                    }
                    str2 = str2 + "RFC822.HEADER";
                }
                if ((this.attributes & ImapMessageInfo.Size) == ImapMessageInfo.Size)
                {
                    if (str2.Length > 0)
                    {
                        str2 = str2 + " ";
                    }
                    str2 = str2 + "RFC822.SIZE";
                }
                if ((this.attributes & ImapMessageInfo.Text) == ImapMessageInfo.Text)
                {
                    if (str2.Length > 0)
                    {
                        str2 = str2 + " ";
                    }
                    str2 = str2 + "RFC822.TEXT";
                }
                if ((this.attributes & ImapMessageInfo.Uid) == ImapMessageInfo.Uid)
                {
                    if (str2.Length > 0)
                    {
                        str2 = str2 + " ";
                    }
                    str2 = str2 + ImapMessageInfo.Uid.ToString().ToUpperInvariant();
                }
                str = str + str2;
                str = str + ")";
            }
            else
            {
                str = str + " (FLAGS UID INTERNALDATE RFC822)";
            }
            return str;
        }

        public override bool ProcessData(ImapResponse data)
        {
            if ((data.ResponseType == ImapResponseType.Data) && (data.Operation == "FETCH"))
            {
                return true;
            }
            return false;
        }

        private string GetPartSection(MailMessage y, Briderix.Mail.Part z)
        {
            string str = this.GetPartSection(y.Parts, z);
            if (str == null)
            {
                throw new ArgumentException(LocalizedStrings.LocalizeString("BadPart"));
            }
            return str;
        }

        private string GetPartSection(MultipartContent y, Briderix.Mail.Part z)
        {
            string str;
            for (int i = 0; i < y.Count; i++)
            {
                if (y[i] == z)
                {
                    int num = i + 1;
                    return num.ToString();
                }
                if (y[i] is Multipart)
                {
                    str = this.GetPartSection((y[i] as Multipart).Parts, z);
                    if (str != null)
                    {
                        int num2 = i + 1;
                        return (num2.ToString() + "." + str);
                    }
                    continue;
                }
                if (y[i] is Messagepart)
                {
                    str = this.GetPartSection((y[i] as Messagepart).Content.Parts, z);
                    if (str != null)
                    {
                        return ((i + 1).ToString() + "." + str);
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

        public override string ToString()
        {
            if (this.messages.Length <= 0)
            {
                return null;
            }
            return base.ToString();
        }

        public Stream TargetStream { get; set; }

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
