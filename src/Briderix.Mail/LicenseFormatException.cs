/*
 * Invalid-license exception that adds a format prefix before the base class adds the path.
 */
using System;

namespace Briderix.Mail
{
	[Serializable]
	internal class LicenseFormatException : LicenseInvalidException
	{
		internal LicenseFormatException(string message) : base("The license is not in a proper format: " + message)
		{
		}
	}
}
