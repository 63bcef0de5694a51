/*
 * Holds the login credentials (Username, Password, Domain and ServicePrincipleName) on top of the
 * TCP session settings, with each value starting as an empty string rather than null so that it
 * matches its designer default of "".
 */
using System;
using System.ComponentModel;

namespace Briderix.Mail
{
	[Serializable]
	public class AuthenticatedSession : TcpSession
	{
		public AuthenticatedSession()
		{
			Username = string.Empty;
			Password = string.Empty;
			Domain = string.Empty;
			ServicePrincipleName = string.Empty;
		}

		[Category("Authentication")]
		[DefaultValue("")]
		[Description("Domain for login.")]
		public string Domain { get; set; }

		[Category("Authentication")]
		[DefaultValue("")]
		[Description("Gets or sets the password used for login.")]
		public string Password { get; set; }

		[Category("Authentication")]
		[DefaultValue("")]
		[Description("Service Principle Name (SPN) used for GSSAPI and NTLM authentication.")]
		public string ServicePrincipleName { get; set; }

		[Category("Authentication")]
		[DefaultValue("")]
		[Description("Username used for login.")]
		public string Username { get; set; }
	}
}
