/*
 * Invalid-license exception for verification failures; the base class adds the path prefix.
 */
using System;

namespace Briderix.Mail
{
	[Serializable]
	internal class LicenseVerificationException : LicenseInvalidException
	{
		internal LicenseVerificationException(string message) : base("The license could could not be verified: " + message)
		{
		}
	}
}
