/*
 * Textpart holds body text as a string and turns it into bytes with an Encoding taken from the
 * content type's charset, falling back to ASCII. When only raw bytes are present in the base
 * content, the Content getter decodes them, guessing a charset from the bytes if none is declared.
 * Assigning text that needs more than ASCII switches the part to the headers' encoding and
 * quoted-printable. GetContentStream either emits the encoded bytes as they are for Base64 and
 * quoted-printable, or splits lines so no output line exceeds MailMessage.MaxEncodedLineLength
 * bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Briderix.Mail
{
    /// <summary>
    /// Represents text that forms part of a message, usually the message body.
    /// </summary>
    public class Textpart : Resource
    {
        /// <summary>
        /// Separate from the base byte array; once set, the getter returns this string and ignores
        /// the base bytes.
        /// </summary>
        private string content;

        /// <summary>
        /// Gets or sets the encoding used for the text part.
        /// </summary>
        public Encoding Encoding {
            get {
                if (this.ContentType != null && !string.IsNullOrEmpty(this.ContentType.CharSet)) {
                    // Any declared charset wins; with no content type or an empty charset the
                    // encoding is ASCII.
                    return GetEncoding(this.ContentType.CharSet);
                } else {
                    return Encoding.ASCII;
                }
            }
            set {
                // Setting an encoding on a part with no content type creates a text/plain one so
                // the charset has somewhere to live, e.g. UTF-8 stores "utf-8".
                if (this.ContentType == null) {
                    this.ContentType = new ContentType("text/plain");
                }
                this.ContentType.CharSet = value.WebName;
            }
        }

        internal Textpart() {}

        /// <summary>
        /// Initializes a new instance of the <see cref="Textpart"/> class.
        /// </summary>
        /// <param name="content">The content.</param>
        public Textpart(string content)
        {
            this.ContentType = new ContentType("text/plain");
            this.Content = content;
        }

        internal Textpart(HeaderDictionary header) : base(header) { }

        /// <summary>
        /// Gets or sets the main text content - uses the ContentType and CharSet properties to determine its encoding.
        /// </summary>
        public string Content
        {
            get {
                // Raw bytes are decoded again on every read, because the result is not stored in
                // the string field.
                if (this.content == null && base.Content != null) {
                    try {
                        // Charset sniffing runs only when a content type exists but declares no
                        // charset.
                        if (this.ContentType != null && String.IsNullOrEmpty(this.ContentType.CharSet)) {
                            foreach (byte bt in base.Content) {
                                // The first byte above 127 sets the system default encoding as a
                                // fallback, then looks for a "charset=" marker in the bytes
                                // themselves, as in an HTML meta tag.
                                if (bt > 127) {
                                    Encoding = Encoding.Default;
                                    string str = Encoding.ASCII.GetString(base.Content);
                                    int charset = str.IndexOf("charset=");
                                    if (charset == -1) {
                                        break;
                                    }
                                    // After the eight characters of "charset=", text such as
                                    // "utf-8"> splits on quotes and delimiters to leave utf-8.
                                    string[] cset = str.Substring(charset + 8).Split(new char[] { '"', '\'', ';', '>', ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                                    if (cset.Length <= 0) {
                                        break;
                                    }
                                    // Because the Encoding setter writes the charset into
                                    // ContentType, the guess persists and later reads skip
                                    // sniffing.
                                    Encoding = Encoding.GetEncoding(cset[0]);
                                    break;
                                }
                            }
                        }
                    } catch {}
                    // Failures such as an unknown charset name are swallowed, and decoding uses
                    // whatever encoding was set by then.
                    return Encoding.GetString(base.Content);
                }

                return this.content;
            }
            set {
                // Only a part still on ASCII is switched; a part that already declares a charset
                // keeps it even for non-ASCII text.
                if (value != null && Encoding == Encoding.ASCII) {
                    foreach (char c in value) {
                        if (c > 127) {
                            Encoding = this.Headers.Encoding;
                            TransferEncoding = TransferEncoding.QuotedPrintable;
                            break;
                        }
                    }
                }
                this.content = value;
            }
        }
        
        /// <summary>
        /// Gets the content stream.
        /// </summary>
        /// <returns></returns>
        public override Stream GetContentStream()
        {
            // With no text and no bytes, the base returns an empty stream.
            if (this.Content == null) {
                return base.GetContentStream();
            } else {
                // The Base64 and quoted-printable wrappers produce their own line structure, so
                // the bytes pass through unsplit.
                if (TransferEncoding == TransferEncoding.Base64 || TransferEncoding == TransferEncoding.QuotedPrintable) {
                    return new MemoryStream(this.Encoding.GetBytes(this.Content));
                } else {
                    int max = MailMessage.MaxEncodedLineLength;
                    MemoryStream ms = new MemoryStream();
                    StreamWriter writer = new StreamWriter(ms, this.Encoding);
                    writer.NewLine = "\r\n";
                    StringReader reader = new StringReader(this.Content);
                    List<string> lines = new List<string>();
                    string eachLine = reader.ReadLine();
                    while (eachLine != null) {
                        lines.Add(eachLine);
                        eachLine = reader.ReadLine();
                    }
                    eachLine = reader.ReadToEnd();
                    if (eachLine.Length > 0) {
                        lines.Add(eachLine);
                    }
                    for (int j = 0; j < lines.Count; j++) {
                        // Empty lines become a bare CRLF, keeping blank lines in the body.
                        if (lines[j].Length == 0) {
                            writer.WriteLine();
                        } else {
                            char[] chArray = lines[j].ToCharArray();
                            int k = 0;
                            while (k < chArray.Length) {
                                // The character count starts at the byte limit and shrinks one
                                // character at a time until the run's encoded size fits, so
                                // multibyte text gives fewer characters per output line.
                                int count = Math.Min(max, chArray.Length - k);
                                int bytes = Encoding.GetByteCount(chArray, k, count);
                                while ((bytes > max)) {
                                    count--;
                                    bytes = Encoding.GetByteCount(chArray, k, count);
                                }
                                // ReadLine drops line endings, so the last piece gets a CRLF only
                                // if the text ended with "\r\n": "a\r\n" writes "a\r\n", while "a"
                                // and "a\n" both write "a".
                                if (j == lines.Count - 1 && k + count == chArray.Length && !this.Content.EndsWith("\r\n")) {
                                    writer.Write(chArray, k, count);
                                } else {
                                    writer.WriteLine(chArray, k, count);
                                }
                                k += count;
                            }
                        }
                    }
                    writer.Flush();
                    // The writer is flushed but left open, since disposing it would close the
                    // returned stream; the rewind lets readers start at the first byte.
                    ms.Position = 0;
                    return ms;
                }
            }
        }

        /// <summary>
        /// Returns a copy of the current <see cref="Textpart"/> instance.
        /// </summary>
        public override object Clone()
        {
            Textpart tp = new Textpart(this.Headers.Copy());
            tp.CopyTextpartFrom(this);
            return tp;
        }

        internal void CopyTextpartFrom(Textpart source)
        {
            // The string field is copied directly, bypassing the setter, so no encoding switch
            // runs on the clone.
            this.content = source.content;
            CopyResourceFrom(source);
        }

        /// <summary>
        /// Gets the length of this text part.
        /// </summary>
        /// <value>An Int64 value that is the length.</value>
        public override long Length
        {
            get {
                long length = this.Headers.Length;
                if (this.Content != null) {
                    // Adds the text's byte count in the current encoding plus two for a trailing
                    // CRLF: "Hello" in ASCII adds 7; line splitting and transfer-encoding growth
                    // are not counted.
                    length += this.Encoding.GetByteCount(this.Content) + 2;
                }
                return length;
            }
        }
    }
}
