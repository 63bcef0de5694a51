/*
 * Holds the MIME type names, S/MIME parameter values, and the byte and char sequences that the
 * stream classes search for or write.
 */
using System.Text;

namespace ImapCommands {

	internal class MimeConstants {
		
		internal const string AsciiCharset = "us-ascii";
		
		internal const string MultipartSignedType = "multipart/signed";
		internal const string Pkcs7MimeType = "application/pkcs7-mime";
		internal const string XPkcs7MimeType = "application/x-pkcs7-mime";
		
		internal const string Pkcs7SignatureType = "application/pkcs7-signature";
		internal const string XPkcs7SignatureType = "application/x-pkcs7-signature";
		
		internal const string SignedDataSmimeType = "signed-data";
		internal const string EnvelopedDataSmimeType = "enveloped-data";
		internal const string SmimeTypeParameter = "smime-type";
		
		internal const string PlainTextType = "text/plain";

		internal const string CrLf = "\r\n";
		
		/// <summary>
		/// Byte forms of CR LF followed by one dot, by two dots, and by a dot and another CR LF.
		/// </summary>
		internal static byte[] CrLfDot = new byte[] {0x0d, 0x0a, 0x2e};
		internal static byte[] CrLfDotDot = new byte[] {0x0d, 0x0a, 0x2e, 0x2e};
		internal static byte[] CrLfDotCrLf = new byte[] {0x0d, 0x0a, 0x2e, 0x0d, 0x0a};
		internal static byte[] CrLfBytes = new byte[] {0x0d, 0x0a};

		/// <summary>
		/// MultipartAttachmentStream watches for this prefix to find a uuencoded file's begin line.
		/// The leading CR LF means the word must start a line.
		/// </summary>
		internal static byte[] BeginPrefixBytes = Encoding.ASCII.GetBytes ("\r\nbegin ");
		internal static byte[] CrLfCrLfBytes = new byte[] {0x0d, 0x0a, 0x0d, 0x0a};
		internal static byte[] LfLfBytes = new byte[] {0x0a, 0x0a};
		internal static byte[] LfBytes = new byte[] {0x0a};
		
		/// <summary>
		/// Marks where a uuencoded body ends: the backtick line, then the line starting with end.
		/// </summary>
		internal static byte[] UuEndBytes = Encoding.ASCII.GetBytes ("`\r\nend");
		internal static char[] SpaceChars = new char[] {' '};
		internal static char[] CrLfChars = new char[] {'\r', '\n'};
	}
}
