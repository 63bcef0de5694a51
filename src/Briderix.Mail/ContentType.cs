/*
 * Extends the framework's content-type header so the name is encoded on write and decoded on read,
 * and the charset can only be set inside the assembly.
 */
using System;
using ImapCommands;

namespace Briderix.Mail {

	public class ContentType : System.Net.Mime.ContentType, ICloneable {
		public ContentType () {
		}

		public ContentType (string body) : base (body) {
		}

		public new string Name {
			get { return HeaderField.DecodeHeaderValue (base.Name); }
			set { base.Name = HeaderStream.EncodeText (value, Part.EncodingMap["default"]); }
		}

		public new string CharSet {
			get { return base.CharSet; }
			internal set { base.CharSet = value; }
		}

		public override string ToString () {
			return HeaderField.DecodeHeaderValue (base.ToString ());
		}

		public object Clone () {
			// Clone parses the undecoded base text, so encoded parameters carry over to the copy
			// unchanged.
			return new ContentType (base.ToString ());
		}
	}
}
