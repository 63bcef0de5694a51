/*
 * Converts a multipart body between its byte form and a tree of Part objects. MultipartStream
 * reads out the preamble, each part's encoding stream and the boundary lines in order. When
 * written to, it parses the bytes back into parts with a small state machine over DelimiterStream
 * instances. Multipart keeps its children in a MultipartContent and generates a fresh boundary
 * whenever its media type is set. It can also build mixed, alternative and related layouts for
 * text and HTML mail.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.IO;
using Briderix.Mail;

namespace ImapCommands
{
    /// <summary>
    /// Both directions work on the Multipart given to the constructor: reading serializes its
    /// Parts, and writing appends parsed parts to them.
    /// </summary>
    internal class MultipartStream : ForwardingStream
    {
        private enum WriteState
        {
            FirstPartBoundary,
            PartBoundary,
            Crlf
        }

        private Multipart multipart;
        private List<Stream> streamList;
        private DelimiterStream stream;
        /// <summary>
        /// Writing moves from FirstPartBoundary to Crlf, then alternates between PartBoundary and
        /// Crlf. In the Crlf state, the bytes after a boundary up to the next CRLF decide whether
        /// another part follows.
        /// </summary>
        private WriteState writeState;

        /// <summary>
        /// Writing starts by collecting the preamble until the first "--boundary" is met.
        /// </summary>
        public MultipartStream(Multipart part)
        {
            this.multipart = part;
            MemoryStream ms = new MemoryStream();
            this.stream = new DelimiterStream(ms, FirstPartBoundary);
            this.writeState = WriteState.FirstPartBoundary;
        }

        /// <summary>
        /// The first call builds the stream list: the preamble, then a boundary stream and the
        /// part's encoding stream for each part, then the closing boundary if there is at least one
        /// part. Streams are drained in turn, and each is closed and dropped once it returns 0. The
        /// call returns less than count only when the whole body is exhausted.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            if (this.streamList == null)
            {
                this.streamList = new List<Stream>();
                if (!string.IsNullOrEmpty(multipart.Parts.Text))
                    this.streamList.Add(new MemoryStream(Encoding.ASCII.GetBytes(multipart.Parts.Text)));
                foreach (Part p in multipart.Parts)
                {
                    this.streamList.Add(CreateBoundaryStream(false));
                    this.streamList.Add(p.GetEncodingStream());
                }
                if (multipart.Parts.Count > 0)
                    this.streamList.Add(CreateBoundaryStream(true));
            }

            int received = 0;
            while (count > received && streamList.Count > 0)
            {
                int rec = this.streamList[0].Read(buffer, offset + received, count - received);
                received += rec;
                this.streamPosition += rec;
                if (rec == 0)
                {
                    this.streamList[0].Close();
                    this.streamList.RemoveAt(0);
                }
            }

            return received;
        }

        /// <summary>
        /// For boundary abc this yields "\r\n--abc\r\n", or "\r\n--abc--\r\n" for the last one. The
        /// leading CRLF belongs to the boundary, not to the part before it.
        /// </summary>
        internal MemoryStream CreateBoundaryStream(bool isLast)
        {
            MemoryStream ms = new MemoryStream();
            byte[] partBoundary = PartBoundary;
            ms.Write(partBoundary, 0, partBoundary.Length);
            if (isLast)
                ms.Write(new byte[] { 45, 45 }, 0, 2);
            ms.Write(MimeConstants.CrLfBytes, 0, 2);
            ms.Position = 0;
            return ms;
        }

        private byte[] FirstPartBoundary
        {
            get
            {
                string b = "--" + multipart.ContentType.Boundary;
                return Encoding.ASCII.GetBytes(b);
            }
        }

        private byte[] PartBoundary
        {
            get
            {
                string b = "\r\n--" + multipart.ContentType.Boundary;
                return Encoding.ASCII.GetBytes(b);
            }
        }

        private byte[] EndPartBoundary
        {
            get
            {
                string b = "\r\n--" + multipart.ContentType.Boundary + "--";
                return Encoding.ASCII.GetBytes(b);
            }
        }

        /// <summary>
        /// Feeds bytes into the current DelimiterStream. WriteToLimit stops at its delimiter, and
        /// when the stream no longer accepts writes, the state decides what the collected bytes
        /// were and opens the next stream. The loop then continues with the rest of the buffer.
        /// After the closing boundary the stream is null, and later writes are ignored.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            if (this.stream == null) return;
            this.streamPosition += count;
            while (count > 0)
            {
                int written = this.stream.WriteToLimit(buffer, offset, count);
                offset += written;
                count -= written;
                if (!this.stream.CanWrite)
                {
                    switch (writeState)
                    {
                        case WriteState.FirstPartBoundary:
                            // Everything before the first boundary becomes the preamble text, with
                            // trailing whitespace trimmed.
                            multipart.Parts.Text = Encoding.ASCII.GetString((this.stream.innerStream as MemoryStream).ToArray()).TrimEnd();
                            this.stream = new DelimiterStream(new MemoryStream(), MimeConstants.CrLfBytes);
                            this.writeState = WriteState.Crlf;
                            break;
                        case WriteState.Crlf:
                            // An empty remainder means the boundary line ended there, so a part
                            // follows. That part is read until the next CRLF-prefixed boundary.
                            if ((this.stream.innerStream as MemoryStream).Length == 0)
                            {
                                // Only the first part of a multipart/signed body is read with
                                // PartStream(true).
                                if (multipart.ContentType.MediaType.Equals(MimeConstants.MultipartSignedType, StringComparison.OrdinalIgnoreCase) && multipart.Parts.Count == 0)
                                    this.stream = new DelimiterStream(new PartStream(true), PartBoundary);
                                else
                                    this.stream = new DelimiterStream(new PartStream(false), PartBoundary);
                                this.writeState = WriteState.PartBoundary;
                            }
                            else
                                if ((this.stream.innerStream as MemoryStream).ToArray()[0] == 45)
                                {
                                    this.stream = null;
                                    return;
                                }
                                else
                                {
                                    // Any other text after a boundary is added as a Textpart, and
                                    // this call returns.
                                    multipart.Parts.Add(new Textpart(Encoding.ASCII.GetString((this.stream.innerStream as MemoryStream).ToArray())));
                                    return;
                                }
                            break;
                        case WriteState.PartBoundary:
                            // The part's bytes ended at a boundary. Its PartStream is closed and
                            // the resulting Part is appended, then the line ending after the
                            // boundary is examined.
                            PartStream partStream = this.stream.innerStream as PartStream;
                            partStream.Flush();
                            partStream.Close();
                            Part p = partStream.GetPart();
                            multipart.Parts.Add(p);
                            this.stream = new DelimiterStream(new MemoryStream(), MimeConstants.CrLfBytes);
                            this.writeState = WriteState.Crlf;
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Completes a part still open because no closing boundary arrived, and adds it if
        /// PartStream produced one.
        /// </summary>
        public override void Flush()
        {
            if (this.writeState == WriteState.PartBoundary)
            {
                PartStream partStream = this.stream.innerStream as PartStream;
                partStream.Flush();
                partStream.Close();
                Part p = partStream.GetPart();
                if (p != null)
                    multipart.Parts.Add(p);
            }
        }
    }
}

namespace Briderix.Mail
{
    using ImapCommands;

    /// <summary>
    /// A Part whose body is a list of child parts plus preamble text.
    /// </summary>
    public class Multipart : Part
    {
        public const string Mixed = "multipart/mixed";
        public const string Alternative = "multipart/alternative";
        public const string Related = "multipart/related";

        public Multipart() : this(Mixed) { }

        public Multipart(string mediaType)
        {
            this.Parts = new MultipartContent();
            SetContentType(mediaType);
        }

        public Multipart(string text, string html, FileInfo[] htmlResources) : this(Mixed)
        {
            if (html == null)
            {
                this.Parts.Add(new Textpart(text));
                return;
            }
            Multipart alternative = new Multipart(Alternative);
            alternative.Parts.Add(new Textpart(text));
            this.Parts.Add(alternative);
            if (htmlResources == null || htmlResources.Length == 0)
            {
                alternative.Parts.Add(new Htmlpart(html));
                return;
            }
            Multipart related = new Multipart(Related);
            related.Parts.Add(new Htmlpart(html));
            foreach (FileInfo file in htmlResources)
                related.Parts.Add(new Resource(File.ReadAllBytes(file.FullName), file.Name) { ContentId = "<" + file.Name + ">" });
            alternative.Parts.Add(related);
        }

        internal Multipart(HeaderDictionary headers) : base(headers)
        {
            this.Parts = new MultipartContent();
        }

        public MultipartContent Parts { get; set; }

        /// <summary>
        /// Searches the whole tree for the first part whose type is exactly Textpart. The getter
        /// returns an empty string if none is found, and the setter then adds a new top-level
        /// Textpart.
        /// </summary>
        public string Text
        {
            get
            {
                foreach (Part part in this.Parts.Filter(typeof(Textpart), true, false))
                    return (part as Textpart).Content;
                return string.Empty;
            }
            set
            {
                foreach (Part part in this.Parts.Filter(typeof(Textpart), true, false))
                {
                    (part as Textpart).Content = value;
                    return;
                }
                this.Parts.Add(new Textpart(value));
            }
        }

        /// <summary>
        /// A new collection is built on each read. Adding and removing through it also changes
        /// Parts.
        /// </summary>
        public PartCollection<Attachment> Attachments
        {
            get { return new PartCollection<Attachment>(this.Parts); }
        }

        /// <summary>
        /// Replaces the whole content type, so earlier parameters are lost. Sets a boundary of
        /// "=_Part_" plus the 32 hexadecimal digits of a new GUID.
        /// </summary>
        public void SetContentType(string mediaType)
        {
            this.ContentType = new ContentType(mediaType);
            this.ContentType.Boundary = "=_Part_" + Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// Parts are cloned one by one, so the copy's children are separate objects.
        /// </summary>
        internal void CopyMultipartFrom(Multipart source)
        {
            this.Parts = source.Parts.Clone() as MultipartContent;
            CopyTo(source);
        }

        /// <summary>
        /// Each read serializes the whole multipart to count its bytes.
        /// </summary>
        public override long Length
        {
            get { return ToArray(true).LongLength; }
        }

        public override Stream GetContentEncodingStream()
        {
            return new MultipartStream(this);
        }

        /// <summary>
        /// Copies the headers first, then the cloned parts.
        /// </summary>
        public override object Clone()
        {
            Multipart clone = new Multipart(Headers.Copy());
            clone.CopyMultipartFrom(this);
            return clone;
        }

        public override void Clear()
        {
            this.Parts.Clear();
            this.Parts.Text = string.Empty;
            base.Clear();
        }

        /// <summary>
        /// Disposing a multipart also disposes each child part.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                foreach (Part part in this.Parts)
                    part.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
