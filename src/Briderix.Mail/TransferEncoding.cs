namespace Briderix.Mail
{
    /// <summary>
	/// Describes how content is to be encoded on an email.
	/// Default is seven bit encoding
	/// </summary>
	public enum TransferEncoding
	{
		/// <summary>
		/// No encoding needed
		/// lines no longer than 1000 characters
		/// </summary>
		SevenBit,

		/// <summary>
		/// Content-transfer-encoding: 8bit\r\n
		/// eight-bit encoding, but must still be CRLF line
		/// seperated
		/// </summary>
		EightBit,

		/// <summary>
		/// Content-transfer-encoding: binary\r\n
		/// can be transfered without regard to national
		/// language contexts.  i.e. have lines of indeterminate
		/// length
		/// </summary>
		Binary,

		/// <summary>
		/// Represents quoted printable
		/// </summary>
		QuotedPrintable,

		/// <summary>
		/// Encodes information as base 64
		/// </summary>
		Base64,

		/// <summary>
		/// Uunencodes information RFC 1521
		/// </summary>
		Uuencode,

		/// <summary>
		/// No encoding required
		/// </summary>
		None
	}
}
