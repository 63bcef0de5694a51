/*
 * License exception that passes the given message through unchanged.
 */
using System;

namespace Briderix.Mail
{
	[Serializable]
	internal class LicensePluginException : BriderixLicenseException
	{
		internal LicensePluginException(string message) : base(message)
		{
		}
	}
}
