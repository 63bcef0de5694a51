/*
 * Resource keeps a part's content as a byte array and exposes it as a stream, wrapping that stream
 * in an encoder chosen by the transfer encoding header. The public constructors that take content
 * all go through Create, which sets Base64 and, when a name is given, a media type guessed from
 * the name's extension. ContentId, ContentDisposition and TransferEncoding are views onto Headers,
 * so setting them changes header values rather than fields. Subclasses override GetContentStream,
 * and both GetContentEncodingStream and ContentToArray call it virtually, so they pick up whatever
 * content a subclass supplies.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ImapCommands;

namespace Briderix.Mail
{
    /// <summary>
    /// Represents a resource embedded attachment or link, which can be shown as an inline resource suitable for HTML formatted emails.
    /// </summary>
    public class Resource : Briderix.Mail.Part
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public Resource()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Resource"/> class.
        /// </summary>
        /// <param name="content">The content.</param>
        public Resource(byte[] content)
        {
            // With a null name, Create skips the content type and only sets Base64 and the bytes.
            Create(content, null);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Resource"/> class.
        /// </summary>
        /// <param name="content">The content.</param>
        /// <param name="name">The name.</param>
        public Resource(byte[] content, string name)
        {
            Create(content, name);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Resource"/> class.
        /// </summary>
        /// <param name="content">The content.</param>
        /// <param name="name">The name.</param>
        public Resource(Stream content, string name)
        {
            // The whole source stream is buffered into memory; only the MemoryStream is disposed
            // here, not the caller's stream.
            using (MemoryStream ms = new MemoryStream()) {
                Part.CopyStreamForExperts(content, ms);
                Create(ms.ToArray(), name);
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Resource"/> class.
        /// </summary>
        /// <param name="content">The content.</param>
        /// <param name="name">The name.</param>
        private void Create(byte[] content, string name)
        {
            // An empty or null name leaves the content type as the base part has it.
            if (!String.IsNullOrEmpty(name)) {
                this.ContentType = new ContentType(GetMediaTypeFromExtension(name));
                this.ContentType.Name = name;
            }
            // Base64 is chosen whatever the media type, so even text resources built this way
            // encode as Base64 unless changed later.
            this.TransferEncoding = Mail.TransferEncoding.Base64;
            this.Content = content;
        }


        /// <summary>
        /// Clone uses this constructor with copied headers, then copies the content separately.
        /// </summary>
        internal Resource(HeaderDictionary header) : base(header) { }

        /// <summary>
        /// Clears this instance.
        /// </summary>
        public override void Clear()
        {
            // Dropping the bytes first means the base clear runs with no content attached.
            Content = null;
            base.Clear();
        }

        /// <summary>
        /// Gets the id for this resource.
        /// </summary>
        /// <value>The id for the resource.</value>
        public string ContentId
        {
            get { return Headers.ContentId; }
            set { Headers.ContentId = value; }
        }

        /// <summary>
        /// Gets the length of this resource.
        /// </summary>
        /// <value>An Int64 value that is the length.</value>
        public override long Length
        {
            get
            {
                try {
                    // A null content counts as zero bytes, so the length is then the header length
                    // alone.
                    int contentLength = (Content == null) ? 0 : Content.Length;
                    switch (this.TransferEncoding) {
                        case TransferEncoding.Base64:
                            // Integer arithmetic truncates: for 300 content bytes this gives
                            // 300*4/3 = 400 plus 300/38 = 7, so 407 bytes on top of the headers.
                            return Headers.Length + contentLength * 4 / 3 + contentLength / 38;
                        default:
                            return Headers.Length + contentLength;
                    }
                } catch (Exception) {
                    // If any part of the estimate throws, the header length is returned on its
                    // own.
                    return Headers.Length;
                }
            }
        }

        /// <summary>
        /// Clones this instance.
        /// </summary>
        /// <returns></returns>
        public override object Clone()
        {
            Resource r = new Resource(this.Headers.Copy());
            // The copy shares the same byte array reference as the source, so changing bytes in
            // one changes them in the other.
            r.CopyResourceFrom(this);
            return r;
        }

        internal void CopyResourceFrom(Resource source)
        {
            // Array assignment, not a copy of the bytes.
            this.Content = source.Content;
            base.CopyTo(source);
        }

        /// <summary>
        /// Gets or sets the content disposition.
        /// </summary>
        /// <value>The content disposition.</value>
        public ContentDisposition ContentDisposition
        {
            // Read and written straight through the header dictionary.
            get { return Headers.ContentDisposition; }
            set { Headers.ContentDisposition = value; }
        }

        /// <summary>
        /// Gets or sets the content transfer encoding.
        /// </summary>
        /// <value>The content transfer encoding.</value>
        public TransferEncoding TransferEncoding
        {
            // Stored in the headers, so the encoding choice travels with Headers.Copy in Clone.
            get { return Headers.TransferEncoding; }
            set { Headers.TransferEncoding = value; }
        }

        /// <summary>
        /// Gets the content encoding stream.
        /// </summary>
        /// <returns></returns>
        public override Stream GetContentEncodingStream()
        {
            // Each wrapper gets the resource and its raw content stream; GetContentStream is
            // virtual, so subclasses such as text or file parts feed their own content into the
            // same encoders.
            switch (this.TransferEncoding) {
                case TransferEncoding.Base64:
                    return new Base64EncodeStream(this, GetContentStream());
                case TransferEncoding.QuotedPrintable:
                    return new QuotedPrintableStream(this, GetContentStream());
                case TransferEncoding.Uuencode:
                    return new UuencodeStream(this, GetContentStream());
                case TransferEncoding.None:
                case TransferEncoding.SevenBit:
                default:
                    // None, SevenBit and any value not listed above all go through ResourceStream.
                    return new ResourceStream(this, GetContentStream());
            }
        }

        /// <summary>
        /// Gets or sets the content.
        /// </summary>
        /// <value>The content.</value>
        public byte[] Content { get; set; }

        /// <summary>
        /// Gets the content stream.
        /// </summary>
        /// <returns></returns>
        public virtual Stream GetContentStream()
        {
            // No content yields an empty stream rather than null, so callers can always read from
            // the result.
            if (Content == null) {
                return new MemoryStream();
            } else {
                // This MemoryStream wraps the existing array, so it cannot grow past the content's
                // size.
                return new MemoryStream(Content);
            }
        }

        /// <summary>
        /// Gets the content stream as an array.
        /// </summary>
        /// <returns></returns>
        public byte[] ContentToArray()
        {
            // The stream is disposed once read; MemoryStream.ToArray returns all bytes regardless
            // of position, while other stream types from overrides are copied out in full.
            using (Stream stm = GetContentStream()) {
                if (stm is MemoryStream) {
                    return ((MemoryStream)stm).ToArray();
                }
                using (MemoryStream ms = new MemoryStream()) {
                    Part.CopyStreamForExperts(stm, ms);
                    return ms.ToArray();    
                }
            }
        }
        
        /// <summary>
        /// Returns the 1.5.1 Attachments class content type based on the passed in string which is supposed to be the full path or file name.
        /// </summary>
        public string GetMediaTypeFromExtension(string path)
        {
            // Null is treated as a name with no extension, which falls to the default media type.
            if (path == null) {
                path = string.Empty;
            }
            // Upper-casing with the invariant culture makes matching case-insensitive:
            // "Report.Pdf" gives ".PDF", then "PDF" once the dot is stripped, which maps to
            // application/pdf.
            string ext = System.IO.Path.GetExtension(path.ToUpper(System.Globalization.CultureInfo.InvariantCulture));
            if (ext.StartsWith(".")) {
                ext = ext.Substring(1);
            }
            // Only the final extension counts, so "archive.tar.gz" matches on "GZ".
            switch (ext) {
                    case "HTML":
                    case "HTM":
                        return "text/html";
                    case "XML":
                    case "WSDL":
                    case "WSML":
                        return "text/xml";
                    case "CSS":
                        return "text/css";
                    case "RTF":
                    case "MCW":
                        return "application/msword";
                    case "WAV":
                        return "audio/microsoft-wav";
                    case "WRI":
                        return "application/microsoft-group";
                    case "ZIP":
                        return "application/zip";
                    case "PDF":
                        return "application/pdf";
                    case "PS":
                    case "EPS":
                        return "application/postscript";
                    case "GIF":
                        return "image/gif";
                    case "JPG":
                    case "JFIF":
                        return "image/jpeg";
                    case "TIF":
                    case "TIFF":
                        return "image/tiff";
                    case "MPG":
                    case "MPEG":
                        return "video/mpeg";
                    case "MOV":
                    case "QT":
                        return "video/quicktime";
                    case "HPX":
                        return "application/mac-binhex40";
                    case "WP":
                    case "WP5":
                        return "application/wordperfect5.1";
                    case "WCP":
                        return "audio/vnd.qcelp";
                    case "ARC":
                    case "GZ":
                    case "ART":
                        return "application/x-gzip";
                    case "EXE":
                    case "DLL":
                        return "application/X-msdownload";
                    case "822":
                    case "EML":
                        return "Message/rfc822";
                    case "P7S":
                        return "application/pkcs7-signature";
                    case "P7M":
                        return "application/pkcs7-mime";
                    case "DOC":
                    case "DOT":
                        return "application/msword";
                    case "DOCX":
                        return "application/vnd.openxmlformats-officedocument.wordprocessingml.document";
                    case "DOTX":
                        return "application/vnd.openxmlformats-officedocument.wordprocessingml.template";
                    case "DOCM":
                        return "application/vnd.ms-word.document.macroEnabled.12";
                    case "DOTM":
                        return "application/vnd.ms-word.template.macroEnabled.12";
                    case "XLS":
                    case "XLT":
                    case "XLA":
                        return "application/vnd.ms-excel";
                    case "XLSX":
                        return "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
                    case "XLTX":
                        return "application/vnd.openxmlformats-officedocument.spreadsheetml.template";
                    case "XLSM":
                        return "application/vnd.ms-excel.sheet.macroEnabled.12";
                    case "XLTM":
                        return "application/vnd.ms-excel.template.macroEnabled.12";
                    case "XLAM":
                        return "application/vnd.ms-excel.addin.macroEnabled.12";
                    case "XLSB":
                        return "application/vnd.ms-excel.sheet.binary.macroEnabled.12";
                    case "PPT":
                    case "POT":
                    case "PPS":
                    case "PPA":
                        return "application/vnd.ms-powerpoint";
                    case "PPTX":
                        return "application/vnd.openxmlformats-officedocument.presentationml.presentation";
                    case "POTX":
                        return "application/vnd.openxmlformats-officedocument.presentationml.template";
                    case "PPSX":
                        return "application/vnd.openxmlformats-officedocument.presentationml.slideshow";
                    case "PPAM":
                        return "application/vnd.ms-powerpoint.addin.macroEnabled.12";
                    case "PPTM":
                    case "POTM":
                        return "application/vnd.ms-powerpoint.presentation.macroEnabled.12";
                    case "PPSM":
                        return "application/vnd.ms-powerpoint.slideshow.macroEnabled.12";
                    case "TXT":
                    case "LST":
                    case "LOG":
                    case "ASM":
                    case "BAS":
                    case "BAT":
                    case "C":
                    case "CMD":
                    case "CP":
                    case "CPP":
                    case "HPP":
                    case "ASP":
                    case "FAQ":
                    case "FOR":
                    case "H":
                    case "FRM":
                    case "M3":
                    case "INI":
                    case "ME":
                    case "MAK":
                    case "MET":
                    case "OUT":
                    case "P":
                    case "PAS":
                    case "PRN":
                    case "TX8":
                        return "text/plain";
                    // Unrecognised extensions and names with no extension, such as "README", map
                    // to application/octet-stream.
                    default:
                        return "application/octet-stream";
            }
        }
    }

}
