using System;
using System.Net.Mail;

namespace Briderix.Mail
{
	/// <summary>
	/// Type of Security/MIME encoding to use
	/// </summary>
	public enum SecureEncoding
	{
		/// <summary>
		/// No MIME encryption
		/// </summary>
		None,

		/// <summary>
		/// Encryption of message body
		/// </summary>
		Encrypted,

		/// <summary>
		/// Signing of message body
		/// </summary>
		Signed,

		/// <summary>
		/// Detached Signed
		/// </summary>
		SignedDetached
	}
}
