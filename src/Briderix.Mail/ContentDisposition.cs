/*
 * Extends the framework's content-disposition header so the file name is stored encoded and read
 * back decoded. BuildHeaderValue rebuilds the header text from the base properties. ToString
 * decodes that text, and Clone parses it into a new instance.
 */
using System;
using System.Globalization;
using System.Text;
using ImapCommands;

namespace Briderix.Mail {

	public class ContentDisposition : System.Net.Mime.ContentDisposition, ICloneable {
		public ContentDisposition () {
		}

		public ContentDisposition (string body) : base (body) {
		}

		public new string FileName {
			get { return HeaderField.DecodeHeaderValue (base.FileName); }
			set { base.FileName = HeaderStream.EncodeText (value, Part.EncodingMap["default"]); }
		}

		public override string ToString () {
			return HeaderField.DecodeHeaderValue (BuildHeaderValue ());
		}

		public object Clone () {
			return new ContentDisposition (BuildHeaderValue ());
		}

		private string BuildHeaderValue () {
			StringBuilder builder = new StringBuilder ();
			builder.Append (DispositionType);
			if (!string.IsNullOrEmpty (base.FileName)) {
				builder.Append ("; filename=\"" + base.FileName + "\"");
			}
			// Each date parameter is written only when it is set (non-zero ticks), and size only
			// when it is not -1. A literal "00" follows each formatted date.
			if (CreationDate.Ticks != 0L) {
				builder.Append ("; creation-date=\"" + CreationDate.ToString (HeaderDictionary.DateFormatFull, CultureInfo.InvariantCulture) + "00\"");
			}
			if (Size != -1L) {
				builder.Append ("; size=" + Size.ToString ());
			}
			if (ModificationDate.Ticks != 0L) {
				builder.Append ("; modification-date=\"" + ModificationDate.ToString (HeaderDictionary.DateFormatFull, CultureInfo.InvariantCulture) + "00\"");
			}
			return builder.ToString ();
		}
	}
}
