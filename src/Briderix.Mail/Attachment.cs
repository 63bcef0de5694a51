using System;
using System.IO;

namespace Briderix.Mail
{
    /// <summary>
    /// Attachment class, encapsulates a file attachment.
    /// </summary>
    public class Attachment : Resource
    {
        /// <summary>
        /// Empty unless this instance wrote the file itself in GetContentStream or
        /// CopyAttachmentFrom. DoCleanup deletes the file only when its path equals this value, so
        /// files supplied by a caller are never deleted.
        /// </summary>
        internal string SavedFilePath = string.Empty;
        private bool disposed;
        private FileInfo file;
        /// <summary>
        /// Resolved once from the current directory when the type is first initialized. Changing
        /// the current directory later does not move this folder.
        /// </summary>
        private static string decodedFiles = System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), "Attachments");
        
        /// <summary>
        /// Gets or sets the directory to use when decoding attachments.
        /// </summary>
        public static string Directory { get { return decodedFiles; } set { decodedFiles = value; } }
        
        /// <summary>
        /// Initializes a new instance of the <see cref="Attachment"/> class.
        /// </summary>
        /// <param name="filePath">The file path.</param>
        public Attachment(string filePath) : this(filePath, System.IO.Path.GetFileName(filePath)) { }
        
        /// <summary>
        /// Initializes a new instance of the <see cref="Attachment"/> class.
        /// </summary>
        /// <param name="filePath">The file path.</param>
        /// <param name="fileName">Name of the file.</param>
        public Attachment(string filePath, string fileName) : this()
        {
            this.Content = new FileInfo(filePath);
            // The media type comes from the extension of fileName, not filePath, so a display name
            // can override the type of the file on disk.
            this.ContentType = new ContentType(GetMediaTypeFromExtension(fileName));
            this.ContentDisposition.FileName = fileName;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Attachment"/> class.
        /// </summary>
        /// <param name="content">The content.</param>
        /// <param name="fileName">Name of the file.</param>
        public Attachment(byte[] content, string fileName) : this()
        {
            base.Content = content;
            this.ContentType = new ContentType(GetMediaTypeFromExtension(fileName));
            this.ContentDisposition.FileName = fileName;
        }

        /// <summary>
        /// Used by the public constructors. Built attachments default to base64 and a non-inline
        /// disposition. Instances built from parsed headers use the other constructor and keep
        /// whatever the headers say.
        /// </summary>
        internal Attachment()
        {
            this.ContentDisposition = new ContentDisposition();
            this.TransferEncoding = TransferEncoding.Base64;
            this.ContentDisposition.Inline = false;
        }

        internal Attachment(HeaderDictionary header) : base(header) { }

        /// <summary>
        /// Returns a copy of the current <see cref="Attachment"/> instance.
        /// </summary>
        public override object Clone()
        {
            Attachment att = new Attachment(this.Headers.Copy());
            att.CopyAttachmentFrom(this);
            return att;
        }

        internal void CopyAttachmentFrom(Attachment source)
        {
            if (source.Content != null) {
                // The copy gets its own FileInfo for the same path. SavedFilePath is still empty
                // at this point, so setting Content deletes nothing.
                this.Content = new FileInfo(source.Content.FullName);
            }
            // When the source owns a decoded file, the copy gets a separate file with a random
            // name in the same folder and owns that file. Disposing either instance then leaves
            // the other's file in place.
            if (source.SavedFilePath != string.Empty && source.Content != null) {
                this.Content = source.Content.CopyTo(System.IO.Path.Combine(source.Content.DirectoryName, System.IO.Path.GetRandomFileName()));
                this.SavedFilePath = this.Content.FullName;
            }
            CopyResourceFrom(source);
        }

        /// <summary>
        /// Gets or sets the content (file) for this attachment.
        /// </summary>
        public new FileInfo Content
        {
            // This hides base.Content. Files live here, while byte content (see the byte[]
            // constructor) lives in base.Content.
            get { return file; }
            set {
                // Replacing Content first deletes the previously owned decoded file, so it is not
                // left behind on disk.
                DoCleanup();
                file = value;
            }
        }

        private void DoCleanup()
        {
            if (file != null && File.Exists(SavedFilePath)) {
                if (file.FullName == SavedFilePath) {
                    file.Delete();
                }
            }
        }

        /// <summary>
        /// Gets the name of the file attachment.
        /// </summary>
        /// <value>The name of the file.</value>
        public string FileName
        {
            get
            {
                if (this.ContentDisposition != null && !String.IsNullOrEmpty(this.ContentDisposition.FileName)) {
                    return this.ContentDisposition.FileName;
                }
                else if (this.ContentType != null && !String.IsNullOrEmpty(this.ContentType.Name)) {
                    return this.ContentType.Name;
                }
                return string.Empty;
            }
            set
            {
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
            // With no file and no in-memory content, the stream returned is a write target for
            // decoded data, not a read stream.
            if (Content == null && base.Content == null) {
                if (DecodeToMemory) {
                    return base.GetContentStream();
                }
                string fileName = System.IO.Path.GetRandomFileName();
                try {
                    if (ContentDisposition != null && !String.IsNullOrEmpty(ContentDisposition.FileName)) {
                        // Only the extension of the header's file name is kept, after invalid path
                        // characters are stripped. The base name stays random, so "report.pdf"
                        // yields something like "k3j2x9qa.pdf". Any failure keeps the random name.
                        fileName = System.IO.Path.ChangeExtension(fileName, System.IO.Path.GetExtension(string.Join("", ContentDisposition.FileName.Split(System.IO.Path.GetInvalidPathChars()))));
                    } else if (!String.IsNullOrEmpty(ContentType.Name)) {
                        fileName = System.IO.Path.ChangeExtension(fileName, System.IO.Path.GetExtension(string.Join("", ContentType.Name.Split(System.IO.Path.GetInvalidPathChars()))));
                    }
                } catch {}
                if (!System.IO.Directory.Exists(Attachment.Directory)) {
                    System.IO.Directory.CreateDirectory(Attachment.Directory);
                }
                string savename = System.IO.Path.Combine(Directory, fileName);
                // On a name collision the name is regenerated, and these fallback names do not
                // keep the header's extension.
                while (File.Exists(savename)) {
                    savename = System.IO.Path.Combine(Directory, System.IO.Path.GetRandomFileName());
                }
                // Content must be set before SavedFilePath. Setting Content cleans up against the
                // old SavedFilePath, so swapping the order would delete the new file's record
                // instead.
                Content = new FileInfo(savename);
                SavedFilePath = savename;
                return Content.OpenWrite();
            } else {
                Stream stm;
                if (Content != null) {
                    try {
                        stm = Content.OpenRead();
                    } catch (UnauthorizedAccessException e) {
                        throw new UnauthorizedAccessException("Could not open file. Antivirus software may have quarantined this attachment.", e);
                    } catch (FileNotFoundException ex) {
                        throw new FileNotFoundException("File not found. Antivirus software may have quarantined this attachment.", ex);
                    }
                } else {
                    return base.GetContentStream();
                }
                return stm;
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
                    switch (TransferEncoding) {
                        case TransferEncoding.Base64:
                            // This is an estimate, using integer arithmetic. For 3000 bytes it
                            // gives 4000 + 78 plus the header length.
                            return Headers.Length + Content.Length * 4L / 3L + Content.Length / 38L;
                        default:
                            return Headers.Length + Content.Length;
                    }
                } else {
                    return base.Length;
                }
            }
        }

        /// <summary>
        /// Gets or sets a value to control decoding of attachments, true to always decode to memory, false to decode to files (disk).
        /// </summary>
        public static bool DecodeToMemory { get; set; }
        
        /// <summary>
        /// Releases the unmanaged resources used by the <see cref="Attachment"/> and optionally releases the managed resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // A repeated Dispose is a no-op, so the cleanup and base disposal run once.
            if (disposed) {
                return;
            }
            
            if (disposing) {
                DoCleanup();
            }
            base.Dispose(disposing);
            disposed = true;
        }
    }
}
