/*
 * Logs an IMAP client in, writing commands and reading reply lines directly on the client's
 * connection. It uses the session's chosen mechanism, or under Auto the first one the server
 * advertises. Authenticate dispatches to one helper per mechanism; each sends the tagged command,
 * carries out the exchange and returns the final response. Authenticate then turns a BAD or NO
 * status into a ProtocolException and unwraps DataExceptions. Challenge hashing, credential
 * encoding and the SSPI token steps come from the SspiAuthenticator base.
 */
using System;
using System.Text;
using Briderix.Mail;
using System.Globalization;

namespace ImapCommands {
    internal class ImapAuthenticator : SspiAuthenticator {
		#region Constructors

		/// <summary>
		/// Every method here is static, and the private constructor keeps the class from being
		/// instantiated.
		/// </summary>
		private ImapAuthenticator() {}

		#endregion

		#region Methods 

		internal static ImapResponse Authenticate(LoginCommand command) {
            try {
				ImapResponse response=null;

				switch (command.Client.Session.Authentication) {
					case Authentication.Auto:
						response=AuthenticateAuto(command);
						break;
					case Authentication.ClearText:
						response=AuthenticateClearText(command);
						break;
					case Authentication.CramMD5:
						response=AuthenticateCramMD5(command);
						break;
                    case Authentication.GssApi:
                        response=AuthenticateGssApi(command);
                        break;
					case Authentication.Login:
						response=AuthenticateLogin(command);
						break;
                    case Authentication.Ntlm:
                        response = AuthenticateNtlm(command);
                        break;
                    case Authentication.Plain:
						response=AuthenticatePlain(command);
						break;
					default:
						throw new InvalidOperationException(command.Client.Session.Authentication.ToString() + " " + LocalizedStrings.LocalizeString("ImapInvalidAuthentication"));
					}

                // A BAD or NO final reply from any mechanism becomes a ProtocolException carrying
                // the reply text.
                if (response.Status == ImapStatus.Bad || response.Status == ImapStatus.No)
					throw new ProtocolException(response.ToString());

				return response;
				}
			catch (DataException e) {
				// A DataException is replaced by its inner exception when it has one, otherwise
				// rethrown itself.
				throw e.InnerException != null ? e.InnerException : e;
				}
			}

		/// <summary>
		/// Joins the capability lines and searches them case-insensitively in a fixed order:
		/// CRAM-MD5, LOGIN, PLAIN, GSSAPI, NTLM. When none is listed it falls back to a clear-text
		/// LOGIN command, and a substring match anywhere is enough to choose a mechanism.
		/// </summary>
		private static ImapResponse AuthenticateAuto(LoginCommand command) {
			string capabilities=string.Join("\r\n", command.Client.Capabilities);

			if (capabilities.IndexOf("AUTH=CRAM-MD5",StringComparison.OrdinalIgnoreCase) != -1)
				return AuthenticateCramMD5(command);

			if (capabilities.IndexOf("AUTH=LOGIN",StringComparison.OrdinalIgnoreCase) != -1)
				return AuthenticateLogin(command);

			if (capabilities.IndexOf("AUTH=PLAIN",StringComparison.OrdinalIgnoreCase) != -1)
				return AuthenticatePlain(command);

            if (capabilities.IndexOf("AUTH=GSSAPI", StringComparison.OrdinalIgnoreCase) != -1)
                return AuthenticateGssApi(command);
            
            if (capabilities.IndexOf("AUTH=NTLM", StringComparison.OrdinalIgnoreCase) != -1)
				return AuthenticateNtlm(command);

			return AuthenticateClearText(command);	
			}

		private static ImapResponse AuthenticateClearText(LoginCommand command) {
			string s;

			int i=0;
			// A user name of ASCII characters without CR or LF is sent quoted, with backslashes
			// and quotes escaped, so a"b becomes "a\"b". Otherwise it goes as a literal: the byte
			// count from the connection's encoding in braces, CRLF, then the raw text.
			for (; i < command.Client.Session.Username.Length; i++) {
				char ch=command.Client.Session.Username[i];
				if (ch > 127 || ch == '\r' || ch == '\n')
					break;
				}
			if (i == command.Client.Session.Username.Length)
				s="LOGIN \"" + command.Client.Session.Username.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\" ";
			else
                s="LOGIN {" + command.Client.Connection.Encoding.GetByteCount(command.Client.Session.Username).ToString(CultureInfo.InvariantCulture) + "}\r\n" + command.Client.Session.Username + " ";

			//Test password if it needs to be sent as a literal:
			i=0;
			// The password is tested the same way, independently of the user name, so one can be
			// quoted while the other is a literal.
			for (; i < command.Client.Session.Password.Length; i++) {
				char ch=command.Client.Session.Password[i];
				if (ch > 127 || ch == '\r' || ch == '\n')
					break;
				}
			if (i == command.Client.Session.Password.Length)
				s+="\"" + command.Client.Session.Password.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
			else
                s+="{" + command.Client.Connection.Encoding.GetByteCount(command.Client.Session.Password).ToString(CultureInfo.InvariantCulture) + "}\r\n" + command.Client.Session.Password;

			// ClientText keeps the command as sent, without the tag.
			command.ClientText=s;

            command.Client.Connection.Write(string.Format(CultureInfo.InvariantCulture, "{0} {1}\r\n", command.Tag, s));

            // The result is whatever command.Response holds after ProcessResponses has handled the
            // replies.
            command.Client.ProcessResponses(command);

			return command.Response;
			}

		private static ImapResponse AuthenticateCramMD5(LoginCommand command) {
			command.ClientText="AUTHENTICATE CRAM-MD5";

			command.Client.Connection.Write(string.Format(CultureInfo.InvariantCulture, "{0} {1}\r\n", command.Tag, "AUTHENTICATE CRAM-MD5"));

			// The first reply line carries the server's challenge in its Explanation; a BAD or NO
			// here stops the exchange before any credentials are sent.
			ImapResponse response=new ImapResponse(command.Client.Connection.ReadToDelimiter(MimeConstants.CrLfBytes).ToString(), command.Client);

			if (response.Status == ImapStatus.Bad || response.Status == ImapStatus.No)
				throw new ProtocolException(LocalizedStrings.LocalizeString("AuthenticationFailed") + " " + response);

			// The computed answer is sent untagged as a continuation line.
			command.Client.Connection.Write(ComputeChallengeResponse(response.Explanation, command.Client.Session.Username, command.Client.Session.Password) + "\r\n");

			command.Client.ProcessResponses(command);

			return command.Response;
			}

		private static ImapResponse AuthenticateLogin(LoginCommand command) {
			command.ClientText="AUTHENTICATE LOGIN";

			command.Client.Connection.Write(string.Format(CultureInfo.InvariantCulture, "{0} {1}\r\n", command.Tag, "AUTHENTICATE LOGIN"));

			ImapResponse response=new ImapResponse(command.Client.Connection.ReadToDelimiter(MimeConstants.CrLfBytes).ToString(), command.Client);

			if (response.Status == ImapStatus.Bad || response.Status == ImapStatus.No)
				throw new ProtocolException(LocalizedStrings.LocalizeString("AuthenticationFailed") + " " + response);

			// Prompts arrive base64-encoded. After decoding, a prompt containing USERNAME gets the
			// base64 user name, then the next prompt is read and checked for PASSWORD. Both values
			// are encoded with the "default" entry of Part.EncodingMap.
			string s=Encoding.ASCII.GetString(Convert.FromBase64String(response.Explanation));

			if (s.IndexOf("USERNAME", StringComparison.OrdinalIgnoreCase) > -1) {
				command.Client.Connection.Write(Convert.ToBase64String(Part.EncodingMap["default"].GetBytes(command.Client.Session.Username)) + "\r\n");

				response=new ImapResponse(command.Client.Connection.ReadToDelimiter(MimeConstants.CrLfBytes).ToString(), command.Client);

				s=Encoding.ASCII.GetString(Convert.FromBase64String(response.Explanation));
				}


			if (s.IndexOf("PASSWORD", StringComparison.OrdinalIgnoreCase) > -1) {
				command.Client.Connection.Write(Convert.ToBase64String(Part.EncodingMap["default"].GetBytes(command.Client.Session.Password)) + "\r\n");

				response=new ImapResponse(command.Client.Connection.ReadToDelimiter(MimeConstants.CrLfBytes).ToString(), command.Client);
				}

			// The final reply is returned unchecked here; Authenticate tests its status.
			return response;
			}

        private static ImapResponse AuthenticateNtlm(LoginCommand command) {
            return AuthenticateSspi(command, NtlmPackageName, NtlmPackageName);
		    }

        /// <summary>
        /// The SASL name sent to the server is GSSAPI while the local security package is
        /// Negotiate.
        /// </summary>
        private static ImapResponse AuthenticateGssApi(LoginCommand command) {
            return AuthenticateSspi(command, NegotiatePackageName, GssapiPackageName);
		    }

        /// <summary>
        /// Sends AUTHENTICATE with the mechanism and, on a continuation, runs the token exchange.
        /// An initial token is built from the credentials and service principal name, then each
        /// further continuation is answered through ProcessChallenge. A final status other than OK
        /// throws ProtocolException.
        /// </summary>
        private static unsafe ImapResponse AuthenticateSspi(LoginCommand command, string packageName, string mechanism) {
            // The leading space is needed because ClientText is appended directly to the tag.
            command.ClientText = " AUTHENTICATE " + mechanism;
            command.Client.Connection.Write(command.Tag + command.ClientText + "\r\n");
            command.Response = new ImapResponse(command.Client.Connection.ReadToDelimiter(MimeConstants.CrLfBytes).ToString(), command.Client);

            if (command.Response.ResponseType == ImapResponseType.Continuation) {
                // A principal name without a slash gets the IMAP/ prefix, so "mail.example.com"
                // becomes "IMAP/mail.example.com"; the session's value itself is updated.
                if (!string.IsNullOrEmpty(command.Client.Session.ServicePrincipleName) && command.Client.Session.ServicePrincipleName.IndexOf('/') == -1)
                    command.Client.Session.ServicePrincipleName = "IMAP/" + command.Client.Session.ServicePrincipleName;
                SECURITY_HANDLE credentialsHandle;
                SECURITY_HANDLE securityContextHandle;
                string toServer = BuildInitialToken(packageName, command.Client.Session.Domain, command.Client.Session.Username, command.Client.Session.Password, command.Client.Session.ServicePrincipleName, &credentialsHandle, &securityContextHandle);
                command.Client.SendText(toServer + "\r\n");
                command.Response = new ImapResponse(command.Client.Connection.ReadToDelimiter(MimeConstants.CrLfBytes).ToString(), command.Client);
                while (command.Response.ResponseType == ImapResponseType.Continuation) {
                    toServer = ProcessChallenge(command.Response.Explanation, &credentialsHandle, &securityContextHandle);
                    command.Client.SendText(toServer + "\r\n");
                    command.Response = new ImapResponse(command.Client.Connection.ReadToDelimiter(MimeConstants.CrLfBytes).ToString(), command.Client);
                    // An empty answer means the local context is complete, so the next server
                    // message is unwrapped through DecryptServerMessage and answered before the
                    // loop tests the reply again.
                    if (toServer.Length == 0) {
                        toServer = DecryptServerMessage(command.Response.Explanation, &securityContextHandle);
                        command.Client.SendText(toServer + "\r\n");
                        command.Response = new ImapResponse(command.Client.Connection.ReadToDelimiter(MimeConstants.CrLfBytes).ToString(), command.Client);
			            }
			        }
                // Both handles are released once the exchange loop ends.
                SspiNative.DeleteSecurityContext(&securityContextHandle);
                SspiNative.FreeCredentialsHandle(&credentialsHandle);
			    }

            if (command.Response.Status == ImapStatus.Ok)
                return command.Response;

            throw new ProtocolException(LocalizedStrings.LocalizeString("AuthenticationFailed") + " " + command.Response);
		    }

        /// <summary>
        /// Sends AUTHENTICATE PLAIN and stops on a BAD or NO reply; otherwise it sends user name
        /// and password in one line from EncodeCredentialPair and returns the final reply for
        /// Authenticate to check.
        /// </summary>
        private static ImapResponse AuthenticatePlain(LoginCommand command) {
			command.ClientText=" AUTHENTICATE PLAIN";

			string s=command.Tag + " AUTHENTICATE PLAIN\r\n";

			command.Client.SendText(s);

			ImapResponse response=new ImapResponse(command.Client.Connection.ReadToDelimiter(MimeConstants.CrLfBytes).ToString(), command.Client);

			if (response.Status == ImapStatus.Bad || response.Status == ImapStatus.No)
				throw new ProtocolException(LocalizedStrings.LocalizeString("AuthenticationFailed") + " " + response);

			command.Client.Connection.Write(EncodeCredentialPair(command.Client.Session.Username, command.Client.Session.Password) + "\r\n");

			response=new ImapResponse(command.Client.Connection.ReadToDelimiter(MimeConstants.CrLfBytes).ToString(), command.Client);

			return response;
			}

		#endregion
		}
}
