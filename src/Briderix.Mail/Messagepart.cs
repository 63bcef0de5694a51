using System;
using System.IO;

namespace Briderix.Mail
{
    /// <summary>
    /// Encapsulates an embedded message within a MailMessage instance.
    /// </summary>
    public class Messagepart : Resource
    {
        private bool disposed;

        /// <summary>
        /// Initializes a new instance of the <see cref="Messagepart"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="fileName">Name of the file.</param>
        public Messagepart(MailMessage message, string fileName)
        {
            Content = message;
            this.ContentType = new ContentType("message/rfc822");
            this.ContentType.Name = fileName;
            this.ContentDisposition = new ContentDisposition("inline");
            this.ContentDisposition.FileName = fileName;
            // MIME allows message/rfc822 bodies only the identity encodings (7bit, 8bit, binary),
            // so base64 or quoted-printable are not used here.
            this.TransferEncoding = Mail.TransferEncoding.SevenBit;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Messagepart"/> class.
        /// </summary>
        public Messagepart()
        {
            this.ContentType = new ContentType("message/rfc822");
            this.TransferEncoding = Mail.TransferEncoding.SevenBit;
        }

        internal Messagepart(HeaderDictionary header) : base(header) { }

        /// <summary>
        /// Returns a copy of the current <see cref="Messagepart"/> instance.
        /// </summary>
        public override object Clone()
        {
            Messagepart mp = new Messagepart(this.Headers.Copy());
            mp.CopyMessagepartFrom(this);
            return mp;
        }

        internal void CopyMessagepartFrom(Messagepart source)
        {
            // The embedded message is cloned rather than shared, so disposing the clone leaves the
            // source intact. A null Content stays null.
            this.Content = (source.Content == null) ? null : source.Content.Clone() as MailMessage;
            CopyResourceFrom(source);
        }

        /// <summary>
        /// Gets the message content.
        /// </summary>
        /// <value>The content.</value>
        public new MailMessage Content { get; set; }

        /// <summary>
        /// Gets the name of the file, or filename.
        /// </summary>
        public string FileName
        {
            get {
                // Content-Disposition filename wins over the Content-Type name. Empty string,
                // never null, is returned when neither is set.
                if (this.ContentDisposition != null && !String.IsNullOrEmpty(this.ContentDisposition.FileName)) {
                    return this.ContentDisposition.FileName;
                }
                else if (this.ContentType != null && !String.IsNullOrEmpty(this.ContentType.Name)) {
                    return this.ContentType.Name;
                }
                return string.Empty;
            }
            set {
                // Both headers get the value when present. If both are null, the assignment is
                // silently lost.
                if (this.ContentDisposition != null) {
                    this.ContentDisposition.FileName = value;
                }
                if (this.ContentType != null) {
                    this.ContentType.Name = value;
                }
            }
        }

        /// <summary>
        /// Gets the content stream.
        /// </summary>
        /// <returns></returns>
        public override Stream GetContentStream()
        {
            // Reading the stream of an empty part creates and keeps a new empty MailMessage as a
            // side effect.
            if (Content == null) {
                Content = new MailMessage();
                return Content.GetEncodingStream();
            } else {
                return Content.GetEncodingStream();	
            }
        }

        /// <summary>
        /// Gets the length.
        /// </summary>
        /// <value>An Int64 value that is the length.</value>
        public override long Length
        {
            get {
                if (Content != null) {
                    // For example, 120 header bytes plus a 2000-byte message give 2120.
                    return Headers.Length + Content.Length;
                } else {
                    return Headers.Length;
                }
            }
        }

        /// <summary>
        /// Releases the unmanaged resources used by the object and optionally releases the managed resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Repeated Dispose calls return here, so Content is disposed at most once.
            if (disposed) {
                return;
            }
            
            if (disposing) {
            	if (Content != null) {
            		Content.Dispose();
            	}
                base.Dispose(disposing);
            }
            disposed = true;
        }
    }
}
