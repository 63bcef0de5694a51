/*
 * Base of every MIME part: it holds the part's header dictionary, the errors met while decoding
 * and the raw data, and turns the part into bytes or text. ToArray drains one of two streams
 * through the shared CopyTo loop. It uses the PartStream from GetEncodingStream when headers are
 * wanted and the subclass's GetContentEncodingStream when only content is wanted. ToString either
 * returns that encoded form read as ASCII or builds a readable form from unencoded headers plus
 * the content of text and multipart parts. Charset names are resolved through GetEncoding, which
 * falls back to the shared EncodingMap.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using ImapCommands;

namespace Briderix.Mail
{
    public abstract class Part : ICloneable, IDisposable
    {
        /// <summary>
        /// This lookup is shared and mutable: GetEncoding falls back to the "default" entry, so
        /// replacing that entry changes the fallback for every part.
        /// </summary>
        public static Dictionary<string, Encoding> EncodingMap = new Dictionary<string, Encoding>
        {
            { "default", Encoding.Default },
            { "headers", Encoding.Default }
        };

        internal MemoryStream RawData;

        protected Part() : this(new HeaderDictionary()) { }

        internal Part(HeaderDictionary headers)
        {
            this.Headers = headers;
            this.DecodeErrors = new List<Exception>();
        }

        public HeaderDictionary Headers { get; set; }

        public ContentType ContentType
        {
            get { return Headers.ContentType; }
            set { Headers.ContentType = value; }
        }

        public List<Exception> DecodeErrors { get; private set; }

        public abstract long Length { get; }

        public static Encoding GetEncoding(string charset)
        {
            try
            {
                // An unknown or null charset name makes Encoding.GetEncoding throw, and the catch
                // turns that into the default encoding instead of failing the decode.
                return Encoding.GetEncoding(charset);
            }
            catch
            {
                return EncodingMap["default"];
            }
        }

        public static void CopyTo(Stream source, Stream destination)
        {
            byte[] buffer = new byte[8192];
            int read;
            // Read returns 0 only at the end of the stream, so partial reads are simply written on
            // until then.
            while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                destination.Write(buffer, 0, read);
            destination.Flush();
        }

        public static void CopyStreamForExperts(Stream source, Stream destination)
        {
            CopyTo(source, destination);
        }

        /// <summary>
        /// Takes over the source's decode errors and the very same RawData stream object, since
        /// only the reference is assigned.
        /// </summary>
        internal void CopyTo(Part source)
        {
            this.DecodeErrors.AddRange(source.DecodeErrors);
            this.RawData = source.RawData;
        }

        public Stream GetEncodingStream()
        {
            return new PartStream(this);
        }

        public abstract Stream GetContentEncodingStream();

        public abstract object Clone();

        public virtual void Clear()
        {
            Headers.Clear();
        }

        public byte[] ToArray(bool includeHeaders)
        {
            // Both streams are disposed after the copy; with includeHeaders false, only the
            // encoded content is returned.
            using (MemoryStream ms = new MemoryStream())
            using (Stream source = includeHeaders ? GetEncodingStream() : GetContentEncodingStream())
            {
                CopyTo(source, ms);
                return ms.ToArray();
            }
        }

        public string ToString(bool encode, bool includeHeaders, MailMessage baseMessage)
        {
            if (encode)
                return Encoding.ASCII.GetString(ToArray(includeHeaders));
            // The unencoded headers get an extra CrLf so the content starts after a blank line.
            // Multiparts recurse through their Parts, text parts give their decoded Content, and
            // any other part falls back to its encoded content read as ASCII.
            string text = includeHeaders ? Headers.ToString(false) + MimeConstants.CrLf : string.Empty;
            if (this is Multipart)
                return text + (this as Multipart).Parts.ToString(includeHeaders, baseMessage);
            if (this is Textpart)
                return text + (this as Textpart).Content;
            return text + Encoding.ASCII.GetString(ToArray(false));
        }

        public void Dispose()
        {
            // Standard dispose pattern: subclasses override Dispose(bool) to free their own data.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }
}
