/*
 * Parses, stores and rewrites MIME header lines. HeaderField keeps one line as raw "Name: body"
 * text and derives its name, value, parameters and RFC 2047-decoded body from that text on every
 * read. HeaderDictionary indexes fields by name without regard to case, sends repeated names to a
 * separate list and records parse failures instead of throwing. The dictionary also holds
 * ContentType and ContentDisposition as objects. Update writes them back into header fields, and
 * CreatePart uses them to choose which Part type a parsed body becomes.
 */
using System;
using System.Text;
using System.IO;
using System.Globalization;
using System.Collections.Generic;
using System.Net.Mail;
using ImapCommands;

namespace Briderix.Mail
{
    /// <summary>
    /// Header names as they appear in mail. Lookups in HeaderDictionary ignore case, so the
    /// lower-case Bcc and Cc match headers written in any case.
    /// </summary>
    public class HeaderKey
    {
        public const string AcceptLanguage = "Accept-Language";
        public const string AutoSubmitted = "Auto-Submitted";
        public const string Bcc = "bcc";
        public const string Cc = "cc";
        public const string Comments = "Comments";
        public const string ContentDescription = "Content-Description";
        public const string ContentDisposition = "Content-Disposition";
        public const string ContentId = "Content-ID";
        public const string ContentLanguage = "Content-Language";
        public const string ContentMD5 = "Content-MD5";
        public const string ContentTransferEncoding = "Content-Transfer-Encoding";
        public const string ContentType = "Content-Type";
        public const string Date = "Date";
        public const string DeferredDelivery = "Deferred-Delivery";
        public const string DeliveryReport = "Delivery-Report";
        public const string DispositionNotificationOptions = "Disposition-Notification-Options";
        public const string DispositionNotificationTo = "Disposition-Notification-To";
        public const string Encrypted = "Encrypted";
        public const string From = "From";
        public const string InReplyTo = "In-Reply-To";
        public const string Keywords = "Keywords";
        public const string LatestDeliveryTime = "Latest-Delivery-Time";
        public const string ListArchive = "List-Archive";
        public const string ListHelp = "List-Help";
        public const string ListID = "List-ID";
        public const string ListOwner = "List-Owner";
        public const string ListPost = "List-Post";
        public const string ListSubscribe = "List-Subscribe";
        public const string ListUnsubscribe = "List-Unsubscribe";
        public const string MessageContext = "Message-Context";
        public const string MessageID = "Message-ID";
        public const string MimeVersion = "MIME-Version";
        public const string OriginalMessageID = "Original-Message-ID";
        public const string OriginatorReturnAddress = "Originator-Return-Address";
        public const string Path = "Path";
        public const string Priority = "Priority";
        public const string Received = "Received";
        public const string References = "References";
        public const string ReplyTo = "Reply-To";
        public const string ReturnPath = "Return-Path";
        public const string ReturnReceiptTo = "Return-Receipt-To";
        public const string Sender = "Sender";
        public const string Status = "Status";
        public const string Subject = "Subject";
        public const string To = "To";
        public const string XPriority = "X-Priority";
    }

    public class HeaderField
    {
        /// <summary>
        /// The whole header line: name, colon and body together. Every property reads and rewrites
        /// this one string, so no other state has to be kept in step with it.
        /// </summary>
        internal string RawText;
        /// <summary>
        /// Builds a field from one received line. The line must contain a colon, or a
        /// FormatException is thrown, which HeaderDictionary.Add catches and records. Surrounding
        /// whitespace is trimmed.
        /// </summary>
        internal HeaderField(string workingHeaderLine)
        {
            if (workingHeaderLine.IndexOf(':') == -1)
                throw new FormatException(LocalizedStrings.LocalizeString("BadHeader1") + workingHeaderLine + LocalizedStrings.LocalizeString("BadHeader2"));

            this.RawText = workingHeaderLine.Trim();
        }

        /// <summary>
        /// Always puts one space after the colon. The body is stored exactly as given, with no
        /// encoding applied here.
        /// </summary>
        public HeaderField(string name, string body)
        {
            this.RawText = name + ": " + body;
        }

        /// <summary>
        /// Text before the first colon, not trimmed, so "Subject : x" yields "Subject " with its
        /// trailing space.
        /// </summary>
        public string Name { get { return this.RawText.Substring(0, this.RawText.IndexOf(':')); } }

        /// <summary>
        /// Parses name=value pairs after the first semicolon of the decoded body, into a new
        /// dictionary on each read. Semicolons inside double quotes don't split, and the quotes
        /// stay in the value. For text/plain; charset="utf-8"; format=flowed the result maps
        /// charset to "utf-8" with its quotes, and format to flowed. Keys are trimmed and values
        /// are not. A later repeat of a key overwrites the earlier one.
        /// </summary>
        public Dictionary<string, string> Parameters
        {
            get
            {
                Dictionary<string, string> d = new Dictionary<string, string>();
                string body = this.Body;
                // Both an equals sign and a semicolon are needed. Without them the dictionary
                // stays empty.
                if (body.IndexOf('=') > -1 && body.IndexOf(';') > -1)
                {
                    string work = string.Empty;
                    bool q = false;
                    for (int i = body.IndexOf(';') + 1; i < body.Length; i++)
                    {
                        // A quote flips the in-quotes state and is itself kept in the pending
                        // text.
                        if (body[i] == '"') q = !q;
                        if (q)
                            work = work + body[i];
                        else
                        {
                            // An unquoted semicolon or the last character ends the current pair.
                            // The last character is kept, but a semicolon is not.
                            if (body[i] == ';' || i == body.Length - 1)
                            {
                                if (body[i] != ';')
                                    work = work + body[i];
                                // A segment with no equals sign is dropped.
                                int idx = work.IndexOf('=');
                                if (idx > -1)
                                    d[work.Substring(0, idx).Trim()] = work.Substring(idx + 1);
                                work = string.Empty;
                            }
                            else
                                work = work + body[i];
                        }
                    }
                }
                return d;
            }
        }

        /// <summary>
        /// The decoded body up to the first semicolon, untrimmed, so "text/plain; x=1" gives
        /// "text/plain".
        /// </summary>
        public string Value
        {
            get
            {
                string body = this.Body;
                if (body.IndexOf(';') > -1)
                    return body.Substring(0, body.IndexOf(';'));
                else
                    return body;
            }
            // Replaces only the part before the first semicolon. The rest comes from the encoded
            // body, so parameters stay as they were stored rather than in decoded form.
            set
            {
                string encodedBody = this.EncodedBody;
                if (encodedBody.IndexOf(';') > -1)
                    this.Body = value + encodedBody.Substring(encodedBody.IndexOf(';'));
                else
                    this.Body = value;
            }
        }

        /// <summary>
        /// Decodes the full raw line, name included.
        /// </summary>
        public override string ToString() { return DecodeHeaderValue(this.RawText); }

        private string QuoteIfNeeded(string s)
        {
            if (s.IndexOfAny(specialChars) == -1)
                return s;
            else
                return '"' + s + '"';
        }

        /// <summary>
        /// The getter decodes encoded words. The setter stores the new text as is, after the
        /// current name.
        /// </summary>
        public string Body { get { return DecodeHeaderValue(this.EncodedBody); } set { this.RawText = this.Name + ": " + value; } }

        /// <summary>
        /// Raw text after the first colon, trimmed. It is empty when the colon is the last
        /// character.
        /// </summary>
        internal string EncodedBody
        {
            get
            {
                int i = this.RawText.IndexOf(':');

                if (i + 1 < this.RawText.Length)
                    return this.RawText.Substring(i + 1).Trim();
                else
                    return string.Empty;
            }
        }

        // specials: ()<>@,;:\".[]=
        private static char[] specialChars = new char[] { '(', ')', '<', '>', '@', ',', ';', ':', '\\', '\"', '.', '[', ']', '=' };

        /// <summary>
        /// Decodes RFC 2047 encoded words (=?charset?B-or-Q?text?=) in a header value. Text before
        /// the first word is kept, the word is decoded, and the rest is handled by recursion. Input
        /// with no complete, decodable word is returned unchanged, and null yields null.
        /// </summary>
        internal static string DecodeHeaderValue(string input)
        {
            if (input == null)
                return null;

            // A punycode label together with an at sign is treated as an internationalized mail
            // domain, and the whole input is converted with IdnMapping. If the conversion throws
            // ArgumentException, the input stays as it was.
            if (input.Contains("xn--") && input.Contains("@"))
            {
                IdnMapping idn = new IdnMapping();
                try
                {
                    input = idn.GetUnicode(input);
                }
                catch (ArgumentException)
                {
                }
            }

            string pre = string.Empty;
            string post = string.Empty;
            Encoding encoding = null;
            byte[] encoded = null;
            if (Decode(input, ref pre, ref encoding, ref encoded, ref post))
            {
                int index = post.IndexOf("=?");
                if (index != -1)
                {
                    // Whitespace between two encoded words is not part of the text. It is dropped
                    // when only whitespace separates this word from the next.
                    if (RemoveNewlines(post.Substring(0, index)).Length == 0)
                        post = post.Substring(index, post.Length - index);
                    string decodedContent = Decode(encoding, encoded);
                    // Re-encoding the decoded text gives a different byte count when the bytes did
                    // not form whole characters, for example a UTF-8 character split across two
                    // words. In that case the following adjacent words with the same encoding are
                    // joined at byte level before decoding.
                    byte[] testBytes = encoding.GetBytes(decodedContent);
                    if (testBytes.Length != encoded.Length)
                    {
                        string dummyPre = string.Empty;
                        Encoding nextEncoding = null;
                        byte[] nextEncoded = null;
                        string rest = post;
                        // Continues while another word follows with only whitespace before it. A
                        // word in a different encoding ends the joining.
                        while (Decode(post, ref dummyPre, ref nextEncoding, ref nextEncoded, ref rest) && RemoveNewlines(dummyPre).Length == 0)
                        {
                            if (encoding == nextEncoding)
                            {
                                byte[] newEncoded = new byte[encoded.Length + nextEncoded.Length];
                                encoded.CopyTo(newEncoded, 0);
                                nextEncoded.CopyTo(newEncoded, encoded.Length);
                                encoded = newEncoded;
                                post = rest;
                            }
                            else
                                break;
                        }
                    }
                    // Whether or not words were joined, whatever follows the last consumed word is
                    // decoded recursively.
                    return pre + Decode(encoding, encoded) + DecodeHeaderValue(post);
                }
                else
                    return pre + Decode(encoding, encoded) + post;
            }
            return input;
        }

        /// <summary>
        /// Removes tabs and spaces as well as carriage returns and line feeds. Callers test the
        /// result for emptiness to detect whitespace-only text.
        /// </summary>
        private static string RemoveNewlines(string p)
        {
            return p.Replace("\t", "").Replace(" ", "").Replace("\r", "").Replace("\n", "");
        }

        /// <summary>
        /// Finds the first complete encoded word: "=?", two more question marks, then "?=" after
        /// them. For "a =?utf-8?Q?x?= b", pre is "a ", post is " b" and "utf-8?Q?x" goes on to
        /// DecodeParameters. Returns false, leaving pre and post untouched, when any piece is
        /// missing.
        /// </summary>
        private static bool Decode(string input, ref string pre, ref Encoding encoding, ref byte[] encoded, ref string post)
        {
            int index = input.IndexOf("=?");

            if (index != -1)
            {
                int endOfEncodedString = input.IndexOf("?", index + 2);
                if (endOfEncodedString != -1)
                {
                    endOfEncodedString = input.IndexOf("?", endOfEncodedString + 1);
                    if (endOfEncodedString != -1)
                    {
                        endOfEncodedString = input.IndexOf("?=", endOfEncodedString + 1);
                        if (endOfEncodedString != -1)
                        {
                            pre = input.Substring(0, index);
                            post = input.Substring(endOfEncodedString + 2);
                            return DecodeParameters(input.Substring(index + 2, (endOfEncodedString - index) - 2), ref encoding, ref encoded);
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Splits out the charset, the encoding letter and the text. Anything other than exactly
        /// three pieces fails, as does a letter other than B or Q in either case. The encoding is
        /// set from the charset before the letter is checked.
        /// </summary>
        private static bool DecodeParameters(string input, ref Encoding encoding, ref byte[] encoded)
        {
            string[] p = input.Split('?');
            if (p.Length == 3)
            {
                encoding = Part.GetEncoding(p[0]);
                if (p[1] == "b" || p[1] == "B")
                {
                    try
                    {
                        // Invalid Base64 counts as an undecodable word, so at the top level the
                        // input is returned unchanged.
                        encoded = Convert.FromBase64String(p[2]);
                        return true;
                    }
                    catch
                    {
                        return false;
                    }
                }
                else if (p[1] == "q" || p[1] == "Q")
                {
                    // Underscores become spaces before the quoted-printable pass, so an encoded
                    // =5F still yields a literal underscore.
                    p[2] = p[2].Replace("_", " ");
                    // The Q text is written as ASCII bytes through QuotedPrintableStream. Its
                    // output goes to the memory stream, which is read back as the word's bytes.
                    byte[] bytes = Encoding.ASCII.GetBytes(p[2]);
                    Resource pb = new Resource();
                    MemoryStream ms = new MemoryStream();
                    QuotedPrintableStream qps = new QuotedPrintableStream(pb, ms);
                    qps.Write(bytes, 0, bytes.Length);
                    qps.Flush();
                    encoded = ms.ToArray();
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Trailing NUL characters are cut from the decoded text.
        /// </summary>
        private static string Decode(Encoding encoding, byte[] encoded) { return encoding.GetString(encoded).TrimEnd(new char[] { '\0' }); }
    }

    /// <summary>
    /// Header fields keyed by name with case-insensitive comparison. Only the first field of each
    /// name is in the dictionary; later ones go to Duplicates.
    /// </summary>
    public class HeaderDictionary : Dictionary<string, Briderix.Mail.HeaderField>
    {
        /// <summary>
        /// The full format ends in zz. The Date setter appends one more z and then removes the
        /// colon from the offset.
        /// </summary>
        internal const string DateFormatFull = "ddd, dd MMM yyyy HH:mm:ss zz";
        private const string dateFormat1 = "ddd, d MMM yyyy H:mm:ss zz";
        private const string dateFormat2 = "ddd, d MMM yyyy H:mm:ss zzz";
        private const string dateFormat3 = "ddd, d MMM yyyy H:mm:ss";
        private const string dateFormat4 = "d MMM yyyy H:mm:ss zzz";
        private const string dateFormat5 = "ddd, d MMM yyyy gg H:mm:ss zzz";
        private const string dateFormat6 = "d MMM yy H:mm zzz";

        /// <summary>
        /// Exceptions from Add and from reading Date are gathered here instead of thrown. Clear
        /// leaves this list as it is, and Copy starts a new, empty one.
        /// </summary>
        internal List<Exception> ParseErrors = new List<Exception>();
        public List<HeaderField> Duplicates = new List<HeaderField>();

        /// <summary>
        /// Chooses the header encoding. It is the entry named default in Part.EncodingMap when the
        /// system default code page is 932, and UTF-8 otherwise.
        /// </summary>
        internal HeaderDictionary() : base(StringComparer.InvariantCultureIgnoreCase) { if (Encoding.Default.CodePage == 932) Encoding = Part.EncodingMap["default"]; else Encoding = Encoding.UTF8; }

        public new void Add(string key, HeaderField value) { base.Add(key, value); }

        /// <summary>
        /// Parses one line and stores it under its name, or in Duplicates if that name, in any
        /// case, is already present. On a malformed line the exception goes to ParseErrors and null
        /// is returned.
        /// </summary>
        public HeaderField Add(string headerLine)
        {
            try
            {
                HeaderField hf = new HeaderField(headerLine);
                if (!this.ContainsKey(hf.Name))
                    Add(hf.Name, hf);
                else
                    Duplicates.Add(hf);
                return hf;
            }
            catch (Exception e)
            {
                ParseErrors.Add(e);
                return null;
            }
        }

        /// <summary>
        /// Also drops the ContentType and ContentDisposition objects and the duplicate list. A
        /// later Update then removes those headers instead of rewriting them.
        /// </summary>
        public new void Clear()
        {
            this.ContentType = null;
            this.ContentDisposition = null;
            this.Duplicates.Clear();
            base.Clear();
        }

        /// <summary>
        /// Byte count of the serialized headers. Each read builds the full serialization through
        /// ToArray.
        /// </summary>
        public Int64 Length
        {
            get
            {
                return ToArray().Length;
            }
        }

        /// <summary>
        /// Unique fields are re-parsed from their raw text into new objects, while the copy's
        /// Duplicates holds the same field objects as this dictionary. The encoding is fetched
        /// again by code page, and the two content objects are replaced by their Clone results.
        /// </summary>
        internal HeaderDictionary Copy()
        {
            HeaderDictionary newHD = new HeaderDictionary();
            foreach (HeaderField hf in Values)
                newHD.Add(hf.RawText);
            foreach (HeaderField hf in Duplicates)
                newHD.Duplicates.Add(hf);

            newHD.Encoding = Encoding.GetEncoding(this.Encoding.CodePage);
            if (this.ContentDisposition != null)
                newHD.ContentDisposition = this.ContentDisposition.Clone() as ContentDisposition;
            if (this.ContentType != null)
                newHD.ContentType = this.ContentType.Clone() as ContentType;
            return newHD;
        }

        public Encoding Encoding { get; set; }

        /// <summary>
        /// Returns DateTime.MinValue both when there is no Date header and when it can't be parsed.
        /// In the second case the exception is added to ParseErrors.
        /// </summary>
        internal DateTime Date
        {
            get
            {
                if (this.ContainsKey(HeaderKey.Date))
                {
                    try
                    {
                        string dateString = this[HeaderKey.Date].Body;

                        DateTime date = ParseDate(dateString);

                        return date;
                    }
                    catch (Exception e)
                    {
                        ParseErrors.Add(e);
                        return DateTime.MinValue;
                    }
                }
                else
                    return DateTime.MinValue;
            }
            set
            {
                // With zzz the offset reads like +01:00. Removing the third-last character takes
                // out its colon, so the header is written with +0100.
                string date = value.ToString(DateFormatFull + "z", CultureInfo.InvariantCulture);
                this[HeaderKey.Date] = new HeaderField(HeaderKey.Date, date.Remove(date.Length - 3, 1));
            }
        }

        /// <summary>
        /// Normalizes a received date string and parses it exactly against five formats in the
        /// invariant culture. A trailing parenthesized comment is cut off, and so is anything after
        /// the last digit, such as a zone name. Double spaces are collapsed in one pass.
        /// </summary>
        internal static DateTime ParseDate(string dateString)
        {
            int i = dateString.LastIndexOf('(');
            if (i > -1) dateString = dateString.Substring(0, i);

            i = dateString.LastIndexOfAny(new char[] { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9' });
            if (i > -1)
                dateString = dateString.Substring(0, i + 1);

            dateString = dateString.Replace("  ", " ");

            // When the last token has exactly four characters, such as 0100, a plus sign is put
            // before it. A signed offset like -0500 has five characters and is left alone.
            i = dateString.LastIndexOf(' ');

            if (i == dateString.Length - 5)
                dateString = dateString.Insert(i + 1, "+");

            // GMT followed by a space is removed wherever it appears, since none of the formats
            // contains it.
            if (dateString.Contains("GMT "))
                dateString = dateString.Replace("GMT ", "");
            return DateTime.ParseExact(dateString, new string[] {
                dateFormat2, dateFormat3, dateFormat4, dateFormat5, dateFormat6
            }, CultureInfo.InvariantCulture, DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite);
        }

        /// <summary>
        /// Value part of the named field, before any parameters. It is an empty string, never null,
        /// when the field is absent.
        /// </summary>
        public string GetValue(string name)
        {
            HeaderField hf;
            if (TryGetValue(name, out hf))
            {
                return hf.Value;
            }
            else
                return string.Empty;
        }

        /// <summary>
        /// Null or empty removes the field. Anything else replaces it with a new field holding the
        /// value as given.
        /// </summary>
        public void SetValue(string name, string value)
        {
            if (string.IsNullOrEmpty(value))
                this.Remove(name);
            else
                this[name] = new HeaderField(name, value);
        }

        /// <summary>
        /// Writes ContentType and ContentDisposition back as header fields, or removes those
        /// headers when the objects are null. Changes to those objects reach the header text only
        /// through this call, which ToString(false) makes before building its text.
        /// </summary>
        public void Update()
        {
            if (this.ContentType == null)
                this.Remove("Content-Type");
            else
                this["Content-Type"] = new HeaderField("Content-Type", this.ContentType.ToString());
            if (this.ContentDisposition == null)
                this.Remove("Content-Disposition");
            else
                this["Content-Disposition"] = new HeaderField("Content-Disposition", this.ContentDisposition.ToString());
        }

        internal string Cc { get { return GetMailValue(HeaderKey.Cc); } set { SetMailValue(HeaderKey.Cc, value); } }

        internal string ContentId { get { return this.GetValue("Content-ID"); } set { this.SetValue("Content-ID", value); } }

        internal string From { get { return GetMailValue(HeaderKey.From); } set { SetMailValue(HeaderKey.From, value); } }

        /// <summary>
        /// Maps the X-Priority digits 1 to 5. The string must match exactly, so a value like "1
        /// (Highest)" or an absent header gives Priority.None.
        /// </summary>
        internal Priority Priority
        {
            get
            {
                switch (this.GetValue("X-Priority"))
                {
                    case "1":
                        return Priority.Highest;
                    case "2":
                        return Priority.High;
                    case "3":
                        return Priority.Normal;
                    case "4":
                        return Priority.Low;
                    case "5":
                        return Priority.Lowest;
                    default:
                        return Priority.None;
                }
            }
            // None removes the header. Other values are stored as their underlying integer.
            set
            {
                this.Remove(HeaderKey.XPriority);
                if (value == Priority.None)
                    this.Remove(HeaderKey.XPriority);
                else
                    this.SetValue(HeaderKey.XPriority, ((int)value).ToString());
            }
        }

        internal string Sender { get { return GetMailValue(HeaderKey.Sender); } set { SetMailValue(HeaderKey.Sender, value); } }

        internal string ReplyTo { get { return GetMailValue(HeaderKey.ReplyTo); } set { SetMailValue(HeaderKey.ReplyTo, value); } }

        internal string To { get { return GetMailValue(HeaderKey.To); } set { SetMailValue(HeaderKey.To, value); } }

        /// <summary>
        /// Serializes the headers through HeaderStream and returns the bytes.
        /// </summary>
        public byte[] ToArray()
        {
            using (MemoryStream ms = new MemoryStream())
            using (Stream st = OpenReadStream())
            {
                Part.CopyTo(st, ms);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// With encode true, the serialized bytes are read as ASCII. Otherwise Update runs first,
        /// then each field is decoded, one per line, unique fields first and duplicates after.
        /// </summary>
        public string ToString(bool encode)
        {
            if (encode)
                return Encoding.ASCII.GetString(this.ToArray());
            else
            {
                Update();
                StringBuilder sb = new StringBuilder();
                foreach (HeaderField hf in this.Values)
                    sb.AppendLine(hf.ToString());
                foreach (HeaderField hf in Duplicates)
                    sb.AppendLine(hf.ToString());
                return sb.ToString();
            }
        }

        private string GetMailValue(string key)
        {
            return GetValue(key);
        }

        /// <summary>
        /// Empty input removes the field. Otherwise the value is parsed as a list of mail addresses
        /// and stored in MailAddressCollection's formatted form. If parsing throws, the text is
        /// stored unchanged.
        /// </summary>
        private void SetMailValue(string key, string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                this.Remove(key);
                return;
            }
            else
            {                                
                MailAddressCollection col = new MailAddressCollection();
                try
                {
                    col.Add(value);
                    this[key] = new HeaderField(key, col.ToString());
                }
                catch
                {
                    this[key] = new HeaderField(key, value);
                }
            }
        }

        internal ContentType ContentType { get; set; }
        internal ContentDisposition ContentDisposition { get; set; }

        /// <summary>
        /// Picks the Part type from the content headers; the first match wins. A missing content
        /// type means text. A non-inline disposition wins over the media type, so even text/html
        /// becomes an Attachment. Application types with no disposition are attachments too, while
        /// an inline application/pdf falls through every test and becomes a Resource.
        /// </summary>
        internal Part CreatePart()
        {
            if (ContentType == null) return new Textpart(this);
            if (ContentDisposition != null && !ContentDisposition.Inline) return new Attachment(this);
            if (ContentDisposition == null && ContentType.MediaType.StartsWith("application", StringComparison.OrdinalIgnoreCase)) return new Attachment(this);
            if (ContentType.MediaType.StartsWith("multipart", StringComparison.OrdinalIgnoreCase)) return new Multipart(this);
            if (ContentType.MediaType.Equals("message/rfc822", StringComparison.OrdinalIgnoreCase)) return new Messagepart(this);
            if (ContentType.MediaType.Equals("text/html", StringComparison.OrdinalIgnoreCase)) return new Htmlpart(this);
            if (ContentType.MediaType.StartsWith("text", StringComparison.OrdinalIgnoreCase)) return new Textpart(this);            
            return new Resource(this);
        }

        internal Stream OpenReadStream()
        {
            return new HeaderStream(this);
        }

        /// <summary>
        /// Reads the Content-Transfer-Encoding value before any parameters and matches it without
        /// regard to case. A missing header or an unknown token gives None.
        /// </summary>
        internal TransferEncoding TransferEncoding
        {
            get
            {
                if (this.ContainsKey(HeaderKey.ContentTransferEncoding))
                {
                    string cte = this[HeaderKey.ContentTransferEncoding].Value;
                    if (cte.Equals("7bit", StringComparison.OrdinalIgnoreCase))
                        return TransferEncoding.SevenBit;
                    if (cte.Equals("8bit", StringComparison.OrdinalIgnoreCase))
                        return TransferEncoding.EightBit;
                    if (cte.Equals("binary", StringComparison.OrdinalIgnoreCase))
                        return TransferEncoding.Binary;
                    if (cte.Equals("quoted-printable", StringComparison.OrdinalIgnoreCase))
                        return TransferEncoding.QuotedPrintable;
                    if (cte.Equals("base64", StringComparison.OrdinalIgnoreCase))
                        return TransferEncoding.Base64;
                    if (cte.Equals("uuencode", StringComparison.OrdinalIgnoreCase))
                        return TransferEncoding.Uuencode;
                }
                return TransferEncoding.None;
            }
            set
            {
                // None removes the header.
                if (value == TransferEncoding.None)
                {
                    this.Remove(HeaderKey.ContentTransferEncoding);
                    return;
                }

                string cte = string.Empty;

                switch (value)
                {
                    case TransferEncoding.SevenBit:
                        cte = "7bit";
                        break;
                    case TransferEncoding.EightBit:
                        cte = "8bit";
                        break;
                    case TransferEncoding.Binary:
                        cte = "binary";
                        break;
                    case TransferEncoding.QuotedPrintable:
                        cte = "quoted-printable";
                        break;
                    case TransferEncoding.Base64:
                        cte = "base64";
                        break;
                    case TransferEncoding.Uuencode:
                        cte = "uuencode";
                        break;
                }

                // An existing field keeps its parameters, because only its Value is replaced.
                if (!this.ContainsKey(HeaderKey.ContentTransferEncoding))
                    Add(HeaderKey.ContentTransferEncoding, new HeaderField(HeaderKey.ContentTransferEncoding, cte));
                else
                    this[HeaderKey.ContentTransferEncoding].Value = cte;
            }
        }
    }
}
