/*
 * Runs SMTP authentication, taking the mechanism from the session or, for Auto, from the server's
 * AUTH capability. Each mechanism sends commands through smtp.SendCommand with the reply code it
 * expects: 334 to continue and 235 for success. CRAM-MD5, PLAIN and the NTLM/GSSAPI token exchange
 * use helpers inherited from SspiAuthenticator.
 */
using System;
using System.Text;

namespace ImapCommands {
	internal class SmtpAuthenticator : SspiAuthenticator {
		private SmtpAuthenticator () {}
		
		/// <summary>
		/// A DataException raised during authentication is rethrown as its inner exception when it
		/// has one.
		/// </summary>
		internal static void Authenticate (Briderix.Mail.Smtp smtp) {
			try {
				Briderix.Mail.Authentication auth = smtp.Session.Authentication;
				if (auth == Briderix.Mail.Authentication.Auto) {
					auth = Briderix.Mail.Authentication.None;
					// Only the first capability starting with AUTH is examined, with a fixed
					// preference: CRAM-MD5, LOGIN, PLAIN, GSSAPI, then NTLM. "AUTH PLAIN LOGIN"
					// selects Login because LOGIN is checked first. Without an AUTH line the
					// mechanism stays None and nothing is sent.
					foreach (string item in smtp.Capabilities) {
						if (item.StartsWith("AUTH", StringComparison.OrdinalIgnoreCase)) {
							if (item.IndexOf("CRAM-MD5", StringComparison.OrdinalIgnoreCase) != -1) {
								auth = Briderix.Mail.Authentication.CramMD5;
								break;
							}
							if (item.IndexOf("LOGIN", StringComparison.OrdinalIgnoreCase) != -1) {
								auth = Briderix.Mail.Authentication.Login;
								break;
							}
							if (item.IndexOf("PLAIN", StringComparison.OrdinalIgnoreCase) != -1) {
								auth = Briderix.Mail.Authentication.Plain;
								break;
							}
							if (item.IndexOf("GSSAPI", StringComparison.OrdinalIgnoreCase) != -1) {
								auth = Briderix.Mail.Authentication.GssApi;
								break;
							}
							if (item.IndexOf("NTLM", StringComparison.OrdinalIgnoreCase) != -1) {
								auth = Briderix.Mail.Authentication.Ntlm;
							}
							break;
						}
					}
				}
				switch (auth) {
					case Briderix.Mail.Authentication.CramMD5:
						AuthenticateCramMd5 (smtp);
						break;
					case Briderix.Mail.Authentication.GssApi:
						AuthenticateGssApi (smtp);
						break;
					case Briderix.Mail.Authentication.Login:
						AuthenticateLogin (smtp);
						break;
					case Briderix.Mail.Authentication.Ntlm:
						AuthenticateNtlm (smtp);
						break;
					case Briderix.Mail.Authentication.Plain:
						AuthenticatePlain (smtp);
						break;
					case Briderix.Mail.Authentication.None:
						break;
					default:
						// Any value that has no handler here is rejected before a command is sent.
						throw new InvalidOperationException (auth.ToString () + " " + LocalizedStrings.LocalizeString ("SmtpInvalidAuthentication"));
				}
			} catch (Briderix.Mail.DataException ex) { throw ex.InnerException != null ? ex.InnerException : ex; }
		}
		
		#region CRAM-MD5
		
		private static void AuthenticateCramMd5 (Briderix.Mail.Smtp smtp) {
			CommandExchange reply = smtp.SendCommand ("AUTH CRAM-MD5", 334);
			// The 334 reply text is the server challenge handed to the response helper, and the
			// answer must be accepted with 235.
			smtp.SendCommand (SspiAuthenticator.ComputeChallengeResponse (reply.Response.Text, smtp.Session.Username, smtp.Session.Password), 235);
		}
		
		#endregion CRAM-MD5

		#region LOGIN
		
		private static void AuthenticateLogin (Briderix.Mail.Smtp smtp) {
			CommandExchange reply = smtp.SendCommand ("AUTH LOGIN", 334);
			// LOGIN prompts arrive as Base64. The username is sent only if the decoded prompt
			// mentions USERNAME, and the password only if the next prompt mentions PASSWORD, each
			// as Base64 of UTF-8.
			string challenge = Encoding.ASCII.GetString (Convert.FromBase64String (reply.Response.Text));
			if (challenge.IndexOf ("USERNAME", StringComparison.OrdinalIgnoreCase) > -1) {
				reply = smtp.SendCommand(Convert.ToBase64String (Encoding.UTF8.GetBytes (smtp.Session.Username)), 334);
				challenge = Encoding.ASCII.GetString (Convert.FromBase64String (reply.Response.Text));
			}
			if (challenge.IndexOf ("PASSWORD", StringComparison.OrdinalIgnoreCase) > -1) {
				reply = smtp.SendCommand (Convert.ToBase64String (Encoding.UTF8.GetBytes (smtp.Session.Password)), 235);
			}
		}
		
		#endregion LOGIN
		
		#region NTLM
		
		private static void AuthenticateNtlm (Briderix.Mail.Smtp smtp) {
			// NTLM uses the same name for the SSPI package and the SMTP mechanism, while GSSAPI
			// uses the Negotiate package.
			AuthenticateSspi (smtp, NtlmPackageName, NtlmPackageName);
		}
		
		#endregion NTLM
		
		#region GSSAPI
		
		private static void AuthenticateGssApi (Briderix.Mail.Smtp smtp) {
			AuthenticateSspi (smtp, NegotiatePackageName, GssapiPackageName);
		}
		
		#endregion GSSAPI
		
		/// <summary>
		/// Sends AUTH with the mechanism name, then the initial token built for packageName from
		/// the session credentials. The addresses of the credential and context handles are passed,
		/// and later calls share them.
		/// </summary>
		private static unsafe void AuthenticateSspi (Briderix.Mail.Smtp smtp, string packageName, string mechanism) {
			CommandExchange reply = smtp.SendCommand ("AUTH " + mechanism, 334);
			Briderix.Mail.SECURITY_HANDLE cred, ctx;
			reply = smtp.SendCommand (SspiAuthenticator.BuildInitialToken (packageName,
				smtp.Session.Domain,
				smtp.Session.Username,
				smtp.Session.Password,
				smtp.Session.Domain,
				&cred,
				&ctx),
			334);
			// Each 334 reply carries a challenge answered with a new token. If the token is empty
			// and the server still replies 334, the reply text goes to DecryptServerMessage and
			// its result is sent, expecting 235.
			while (reply.Response.Code == 334) {
				string token = SspiAuthenticator.ProcessChallenge (reply.Response.Text, &cred, &ctx);
				reply = smtp.SendCommand (token);
				if (token.Length == 0 && reply.Response.Code == 334) {
					token = SspiAuthenticator.DecryptServerMessage (reply.Response.Text, &ctx);
					reply = smtp.SendCommand (token, 235);
				}
			}
			// The handles are released before a reply code of 400 or more is reported as a
			// protocol error.
			SspiNative.DeleteSecurityContext (&ctx);
			SspiNative.FreeCredentialsHandle (&cred);
			if (reply.Response.Code >= 400) {
				smtp.ThrowProtocolError (reply);
			}
		}
		
		#region PLAIN
		
		private static void AuthenticatePlain (Briderix.Mail.Smtp smtp) {
			// PLAIN sends the encoded credentials inside the AUTH command itself and expects 235
			// at once.
			string credentials = SspiAuthenticator.EncodeCredentialPair (smtp.Session.Username, smtp.Session.Password);
			smtp.SendCommand ("AUTH PLAIN " + credentials, 235);
		}
		
		#endregion PLAIN
	}
}
