/*
 * Abstract base for invalid-license errors; each message starts with the developer license path
 * found at construction, e.g. "<path>: The license is not in a proper format: <detail>".
 */
using System;
using App.Licensing;

namespace Briderix.Mail
{
	[Serializable]
	internal abstract class LicenseInvalidException : BriderixLicenseException
	{
		internal LicenseInvalidException(string message) : base(DeveloperLicense.FindDeveloperLicensePath() + ": " + message)
		{
		}
	}
}
