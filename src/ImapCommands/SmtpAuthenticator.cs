using System;
using System.Text;

namespace ImapCommands {
	internal class SmtpAuthenticator : SspiAuthenticator {
		private SmtpAuthenticator () {}
		
		internal static void Authenticate (Briderix.Mail.Smtp session) {
			try {
				Briderix.Mail.Authentication auth = session.Session.Authentication;
				if (auth == Briderix.Mail.Authentication.Auto) {
					auth = Briderix.Mail.Authentication.None;
					foreach (string item in session.Capabilities) {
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
						AuthenticateCramMd5 (session);
						break;
					case Briderix.Mail.Authentication.GssApi:
						AuthenticateGssApi (session);
						break;
					case Briderix.Mail.Authentication.Login:
						AuthenticateLogin (session);
						break;
					case Briderix.Mail.Authentication.Ntlm:
						AuthenticateNtlm (session);
						break;
					case Briderix.Mail.Authentication.Plain:
						AuthenticatePlain (session);
						break;
					case Briderix.Mail.Authentication.None:
						break;
					default:
						throw new InvalidOperationException (((Briderix.Mail.Authentication)auth).ToString () + " " + LocalizedStrings.LocalizeString ("SmtpInvalidAuthentication"));
				}
			} catch (Briderix.Mail.DataException ex) { throw ex.InnerException != null ? ex.InnerException : ex; }
		}
		
		#region CRAM-MD5
		
		private static void AuthenticateCramMd5 (Briderix.Mail.Smtp session) {
			CommandExchange reply = session.SendCommand ("AUTH CRAM-MD5", 334);
			session.SendCommand (SspiAuthenticator.ComputeChallengeResponse (reply.Response.Text, session.Session.Username, session.Session.Password), 235);
		}
		
		#endregion CRAM-MD5

		#region LOGIN
		
		private static void AuthenticateLogin (Briderix.Mail.Smtp session) {
			CommandExchange reply = session.SendCommand ("AUTH LOGIN", 334);
			string challenge = Encoding.ASCII.GetString (Convert.FromBase64String (reply.Response.Text));
			if (challenge.IndexOf ("USERNAME", StringComparison.OrdinalIgnoreCase) > -1) {
				reply = session.SendCommand(Convert.ToBase64String (Encoding.UTF8.GetBytes (session.Session.Username)), 334);
				challenge = Encoding.ASCII.GetString (Convert.FromBase64String (reply.Response.Text));
			}
			if (challenge.IndexOf ("PASSWORD", StringComparison.OrdinalIgnoreCase) > -1) {
				reply = session.SendCommand (Convert.ToBase64String (Encoding.UTF8.GetBytes (session.Session.Password)), 235);
			}
		}
		
		#endregion LOGIN
		
		#region NTLM
		
		private static void AuthenticateNtlm (Briderix.Mail.Smtp session) {
			AuthenticateSspi (session, "NTLM", "NTLM");
		}
		
		#endregion NTLM
		
		#region GSSAPI
		
		private static void AuthenticateGssApi (Briderix.Mail.Smtp session) {
			AuthenticateSspi (session, "Negotiate", "GSSAPI");
		}
		
		#endregion GSSAPI
		
		private static unsafe void AuthenticateSspi (Briderix.Mail.Smtp session, string pkg, string command) {
			CommandExchange reply = session.SendCommand ("AUTH " + command, 334);
			Briderix.Mail.SECURITY_HANDLE cred, ctx;
			reply = session.SendCommand (SspiAuthenticator.BuildInitialToken (pkg,
				session.Session.Domain,
				session.Session.Username,
				session.Session.Password,
				session.Session.Domain,
				&cred,
				&ctx),
			334);
			while (reply.Response.Code == 334) {
				string str = SspiAuthenticator.ProcessChallenge (reply.Response.Text, &cred, &ctx);
				reply = session.SendCommand (str);
				if (str.Length == 0 && reply.Response.Code == 334) {
					str = SspiAuthenticator.DecryptServerMessage (reply.Response.Text, &ctx);
					reply = session.SendCommand (str, 235);
				}
			}
			SspiNative.DeleteSecurityContext (&ctx);
			SspiNative.FreeCredentialsHandle (&cred);
			if (reply.Response.Code >= 400) {
				session.ThrowProtocolError (reply);
			}
		}
		
		#region PLAIN
		
		private static void AuthenticatePlain (Briderix.Mail.Smtp session) {
			string str = SspiAuthenticator.EncodeCredentialPair (session.Session.Username, session.Session.Password);
			session.SendCommand ("AUTH PLAIN " + str, 235);
		}
		
		#endregion PLAIN
	}
}
