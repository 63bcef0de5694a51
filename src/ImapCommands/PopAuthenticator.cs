/*
 * Logs a POP3 session in, sending each step through Pop.SendCommand. It uses the session's chosen
 * mechanism, or under Auto one picked from the server's capabilities and greeting. Authenticate
 * selects the mechanism and calls one helper for it, and the helpers send their commands in
 * sequence. A DataException is rethrown as its inner exception when it has one. Hashing,
 * credential encoding and SSPI token steps come from the SspiAuthenticator base.
 */
using System;
using System.Text;
using Briderix.Mail;
using System.Security.Cryptography;
using System.Globalization;

namespace ImapCommands {
    internal class PopAuthenticator : SspiAuthenticator {
		#region Constructors

		private PopAuthenticator() {}

		#endregion

		#region Methods 

		internal static void Authenticate(Pop pop, string response) {	
			try {
				Authentication authentication=pop.Session.Authentication;

                if (authentication == Authentication.Auto) {
					authentication=Authentication.ClearText;

					// Only the first capability starting with SASL is examined; CRAM-MD5, LOGIN,
					// PLAIN, GSSAPI and NTLM are searched for in that order, and the loop stops
					// after that line whether or not one matched.
					foreach (string capability in pop.Capabilities) {
						if (capability.StartsWith("SASL", StringComparison.OrdinalIgnoreCase)) {
							if (capability.IndexOf("CRAM-MD5",StringComparison.OrdinalIgnoreCase) != -1) {
								authentication=Authentication.CramMD5;
								break;
								}
							else if (capability.IndexOf("LOGIN",StringComparison.OrdinalIgnoreCase) != -1) {
								authentication=Authentication.Login;
								break;
								}
							else if (capability.IndexOf("PLAIN",StringComparison.OrdinalIgnoreCase) != -1) {
								authentication=Authentication.Plain;
								break;
								}
                            else if (capability.IndexOf("GSSAPI", StringComparison.OrdinalIgnoreCase) != -1) {
								authentication=Authentication.GssApi;
								break;
				                }
				            else if (capability.IndexOf("NTLM", StringComparison.OrdinalIgnoreCase) != -1) {
								authentication=Authentication.Ntlm;
								break;
								}
							else
								break;
							}
						}

					// When no SASL mechanism was chosen, a greeting containing both < and > is
					// taken as an APOP timestamp, so APOP is used instead of USER and PASS.
					if (authentication == Authentication.ClearText && response.Contains("<") && response.Contains(">")) {
						authentication=Authentication.Apop;
					    }
				    }

				switch (authentication) {
					case Authentication.Apop:
						AuthenticateApop(pop, response);
						break;
					case Authentication.ClearText:
						AuthenticateClearText(pop);
						break;
					case Authentication.CramMD5:
						AuthenticateCramMD5(pop);
						break;
					case Authentication.GssApi:
						AuthenticateGssApi(pop);
						break;
					case Authentication.Login:
						AuthenticateLogin(pop);
						break;
				    case Authentication.Ntlm:
					    AuthenticateNtlm(pop);
					    break;
				    case Authentication.Plain:
					    AuthenticatePlain(pop);
					    break;
				    default:
					    throw new InvalidOperationException(authentication.ToString() + " " + LocalizedStrings.LocalizeString("PopInvalidAuthentication"));
					}
				}
			catch (DataException e) {
				throw e.InnerException != null ? e.InnerException : e;
				}
            }

        #region ApopHelper

        private static void AuthenticateApop(Pop pop, string response) {
			int pos=response.IndexOf("<",StringComparison.Ordinal);

			if (pos == -1)
				throw new ProtocolException(LocalizedStrings.LocalizeString("NoApop"));

			int pos2=response.IndexOf(">", pos, StringComparison.Ordinal);
			if (pos2 == -1)
				throw new ProtocolException(LocalizedStrings.LocalizeString("NoApop"));

			// The timestamp runs from the first < through the next >, brackets included; the
			// password is appended, and the MD5 of its ASCII bytes is sent as 32 lowercase hex
			// digits.
			string timeStamp=response.Substring(pos, (pos2 - pos) + 1);

			timeStamp+=pop.Session.Password;

			using (MD5 md5=new MD5CryptoServiceProvider()) {
				byte[] asciiBytes=ASCIIEncoding.ASCII.GetBytes(timeStamp);
				byte[] hashedBytes=md5.ComputeHash(asciiBytes);
                string hashedTimeStamp=string.Empty;
			
				for (int i=0; i < hashedBytes.Length; i++)
                    hashedTimeStamp+=hashedBytes[i].ToString("x2", CultureInfo.InvariantCulture);

                pop.SendCommand("APOP " + pop.Session.Username + " " + hashedTimeStamp);
				}
			}

		#endregion

		#region ClearTextAuthHelper 

		private static void AuthenticateClearText(Pop pop) {
            // USER and PASS are separate commands, each carrying its credential as plain text.
            pop.SendCommand(string.Format(CultureInfo.InvariantCulture, "USER {0}", pop.Session.Username));

            pop.SendCommand(string.Format(CultureInfo.InvariantCulture, "PASS {0}", pop.Session.Password));
            }

		#endregion

		#region CramMD5Helper 

        private static void AuthenticateCramMD5(Pop pop) {
            string response = pop.SendCommand("AUTH CRAM-MD5", false);
            // Substring(2) drops the two leading characters of the reply, the '+ ' continuation
            // marker, before the rest is used as the challenge.
            pop.SendCommand(SspiAuthenticator.ComputeChallengeResponse(response.Substring(2), pop.Session.Username, pop.Session.Password));
            }


		#endregion

		#region LoginHelper 

		private static void AuthenticateLogin(Pop pop) {
			string response=pop.SendCommand("AUTH LOGIN", false);

			// Prompts are base64 after the two-character prefix. A prompt starting with USERNAME
			// gets the encoded user name, and the next decoded prompt is checked for PASSWORD;
			// this path uses StartsWith where the IMAP path searches anywhere.
			response=Encoding.ASCII.GetString(Convert.FromBase64String(response.Substring(2)));

			if (response.StartsWith("USERNAME", StringComparison.OrdinalIgnoreCase)) {
				response=pop.SendCommand(Convert.ToBase64String(Part.EncodingMap["default"].GetBytes(pop.Session.Username)), false);

				response=Encoding.ASCII.GetString(Convert.FromBase64String(response.Substring(2)));
				}


			if (response.StartsWith("PASSWORD", StringComparison.OrdinalIgnoreCase)) {
                response = pop.SendCommand(Convert.ToBase64String(Part.EncodingMap["default"].GetBytes(pop.Session.Password)));
				}
			}

		#endregion

		#region NtlmHelper 

		private static void AuthenticateNtlm(Pop pop) {
            AuthenticateSspi(pop, NtlmPackageName, NtlmPackageName);
			}

		private static void AuthenticateGssApi(Pop pop) {
			AuthenticateSspi(pop, NegotiatePackageName, GssapiPackageName);
			}  

		private static unsafe void AuthenticateSspi(Pop pop, string packageName, string mechanism) {
            string lastResponse = pop.SendCommand("AUTH " + mechanism, false);
            SECURITY_HANDLE credentialsHandle;
            SECURITY_HANDLE securityContextHandle;
            // The session's Domain is passed both as the domain and as the service principal name.
            lastResponse = pop.SendCommand(BuildInitialToken(packageName, pop.Session.Domain, pop.Session.Username, pop.Session.Password, pop.Session.Domain, &credentialsHandle, &securityContextHandle), false);
            // Each '+ ' reply carries a challenge answered by ProcessChallenge. If that answer is
            // empty and the server replies '+ ' again, the reply is unwrapped through
            // DecryptServerMessage and answered. The loop ends on the first reply without the
            // prefix, and both handles are then released.
            while (lastResponse.StartsWith("+ ", StringComparison.Ordinal)) {
                string toServer = ProcessChallenge(lastResponse.Substring(2), &credentialsHandle, &securityContextHandle);
                lastResponse = pop.SendCommand(toServer, false);
                if (toServer.Length == 0 && lastResponse.StartsWith("+ ", StringComparison.Ordinal)) {
                    toServer = DecryptServerMessage(lastResponse.Substring(2), &securityContextHandle);
                    lastResponse = pop.SendCommand(toServer, false);
                    }
                }
            SspiNative.DeleteSecurityContext(&securityContextHandle);
            SspiNative.FreeCredentialsHandle(&credentialsHandle);
			}        

		#endregion

		#region PlainHelper

        /// <summary>
        /// AUTH PLAIN is followed by the credential pair from EncodeCredentialPair as the next
        /// line.
        /// </summary>
        private static void AuthenticatePlain(Pop pop) {
            pop.SendCommand("AUTH PLAIN", false);
            pop.SendCommand(EncodeCredentialPair(pop.Session.Username, pop.Session.Password));
			}

		#endregion

		#endregion
        }

	}
