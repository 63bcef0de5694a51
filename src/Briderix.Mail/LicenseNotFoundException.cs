/*
 * License exception whose message puts a fixed not-found prefix before the given detail.
 */
using System;

namespace Briderix.Mail
{
	[Serializable]
	internal class LicenseNotFoundException : BriderixLicenseException
	{
		internal LicenseNotFoundException(string message) : base("The license file could not be found: " + message)
		{
		}
	}
}
