/*
 * Base exception for licensing failures, which only this assembly can create because its
 * constructors are internal.
 */
using System;

namespace Briderix.Mail
{
	[Serializable]
	public class BriderixLicenseException : Exception
	{
		internal BriderixLicenseException(string message) : base(message)
		{
		}

		internal BriderixLicenseException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}
}
