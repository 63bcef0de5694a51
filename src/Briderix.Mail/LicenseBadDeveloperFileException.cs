/*
 * License exception for a developer license file that failed to load; the message names the path,
 * and the cause stays as the inner exception.
 */
using System;

namespace Briderix.Mail
{
	[Serializable]
	internal class LicenseBadDeveloperFileException : BriderixLicenseException
	{
		internal LicenseBadDeveloperFileException(string path, Exception innerException) : base("The developer license file ('" + path +
																			  "') could not be loaded. See the inner exception for more information.",
																			  innerException)
		{
		}
	}
}
