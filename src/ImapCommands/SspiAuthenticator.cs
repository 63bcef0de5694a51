/*
 * Builds the client side of mail-server login exchanges and returns each token as base64 text. Two
 * helpers need only strings: a keyed HMAC-MD5 challenge response and a NUL-separated user/password
 * pair. The rest drives Windows SSPI through native calls in a fixed order: BuildInitialToken
 * acquires a credentials handle and starts a context, ProcessChallenge feeds each server challenge
 * into that context, and DecryptServerMessage runs the last server message through it and answers
 * via BuildWrapResponse. The caller owns both handles and must pass the same pointers to every
 * step.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Text;
using System.IO;
using Briderix.Mail;

namespace ImapCommands
{
	internal class SspiAuthenticator
	{
		internal const string NegotiatePackageName = "Negotiate";

		internal const string NtlmPackageName = "NTLM";

		internal const string GssapiPackageName = "GSSAPI";

		private const int OutboundCredentials = 2;

		/// <summary>
		/// Equals 256 | 16384 | 65536 = 82176. Because SSPI is asked to allocate output memory,
		/// each output buffer starts empty and is released with FreeContextBuffer after copying.
		/// </summary>
		private const uint ContextRequirements = (uint)(SspiContextFlags.ISC_REQ_ALLOCATE_MEMORY | SspiContextFlags.ISC_REQ_EXTENDED_ERROR | SspiContextFlags.ISC_REQ_INTEGRITY);

		/// <summary>
		/// Signs the decoded challenge with HMAC-MD5 keyed by the ASCII password and returns base64
		/// of "&lt;user&gt; &lt;hex digest&gt;", where the 16-byte digest becomes 32 lowercase hex
		/// characters. Invalid base64 makes FromBase64String throw FormatException.
		/// </summary>
		protected static string ComputeChallengeResponse(string challenge, string userName, string password)
		{
			byte[] challengeBytes = Convert.FromBase64String(challenge);
			using (HMACMD5 hmac = new HMACMD5(Encoding.ASCII.GetBytes(password)))
			{
				var digest = hmac.ComputeHash(challengeBytes);
				var response = string.Format(CultureInfo.InvariantCulture, "{0} {1}", userName, ToHexString(digest));
				var encoded = Convert.ToBase64String(Encoding.ASCII.GetBytes(response));

				return encoded;
			}
		}

		/// <summary>
		/// Writes NUL, user, NUL, password in UTF-8 and base64-encodes the result; for example,
		/// user "a" and password "b" give bytes 00 61 00 62 and "AGEAYg==".
		/// </summary>
		protected static string EncodeCredentialPair(string userName, string password)
		{
			using (var stream = new MemoryStream())
			{
				byte[] userBytes = Encoding.UTF8.GetBytes(userName);
				byte[] passwordBytes = Encoding.UTF8.GetBytes(password);
				stream.WriteByte(0);
				stream.Write(userBytes, 0, userBytes.Length);
				stream.WriteByte(0);
				stream.Write(passwordBytes, 0, passwordBytes.Length);
				return Convert.ToBase64String(stream.ToArray());
			}
		}

		/// <summary>
		/// BitConverter gives "0A-1B"; removing the dashes and lowering the case yields "0a1b".
		/// </summary>
		private static string ToHexString(byte[] bytes)
		{
			string text = BitConverter.ToString(bytes);
			text = text.Replace("-", "");
			return text.ToLowerInvariant();
		}

		/// <summary>
		/// Requests an outbound credentials handle for the named package; a zero authIdentity
		/// supplies no explicit identity. The handle is written through the credentials pointer,
		/// and the raw status is returned.
		/// </summary>
		private unsafe static uint AcquireCredentials(string package, IntPtr authIdentity, SECURITY_HANDLE* credentials)
		{
			return SspiNative.AcquireCredentialsHandle(null, package, OutboundCredentials, IntPtr.Zero, authIdentity, IntPtr.Zero, IntPtr.Zero, credentials, IntPtr.Zero);
		}

		/// <summary>
		/// Starts a new context with no existing context and no input token, using targetName as
		/// the service principal name; the first token lands in output, and the returned attributes
		/// are discarded.
		/// </summary>
		private unsafe static uint InitializeContext(SECURITY_HANDLE* credentials, string targetName, SECURITY_HANDLE* context, SecBufferDesc* output)
		{
			uint contextAttributes = 0u;
			return SspiNative.InitializeSecurityContext(credentials, null, targetName, ContextRequirements, 0u, 0u, null, 0u, context, output, &contextAttributes, null);
		}

		/// <summary>
		/// The same context pointer serves as both input and output, so the handle is updated in
		/// place while the server token goes in through input.
		/// </summary>
		private unsafe static uint ContinueContext(SECURITY_HANDLE* credentials, SECURITY_HANDLE* context, SecBufferDesc* input, SecBufferDesc* output)
		{
			uint contextAttributes = 0u;
			return SspiNative.InitializeSecurityContext(credentials, context, null, ContextRequirements, 0u, 0u, input, 0u, context, output, &contextAttributes, null);
		}

		/// <summary>
		/// Acquires credentials for the package and returns the first context token; on success
		/// both handles are filled in for ProcessChallenge and the later steps.
		/// </summary>
		protected unsafe static string BuildInitialToken(string package, string domain, string userName, string password, string targetName, SECURITY_HANDLE* credentials, SECURITY_HANDLE* context)
		{
			IntPtr authIdentity = IntPtr.Zero;
			SEC_WINNT_AUTH_IDENTITY identity;
			// An identity is built only for a non-empty user name, with lengths in characters and
			// a null domain or password counted as 0; otherwise authIdentity stays zero.
			if (!string.IsNullOrEmpty(userName))
			{
				identity.Domain = domain;
				identity.DomainLength = ((domain != null) ? domain.Length : 0);
				identity.User = userName;
				identity.UserLength = ((userName != null) ? userName.Length : 0);
				identity.Password = password;
				identity.PasswordLength = ((password != null) ? password.Length : 0);
				identity.Flags = 2;
				authIdentity = Marshal.AllocHGlobal(Marshal.SizeOf(identity));
				Marshal.StructureToPtr(identity, authIdentity, false);
			}
			uint status = AcquireCredentials(package, authIdentity, credentials);
			// Freed right after the acquire call, whether or not that call succeeded.
			if (authIdentity != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(authIdentity);
			}
			if (status != 0u)
			{
				// Enum ToString gives the member name, or the bare number when SecErr has no such
				// member.
				throw new ProtocolException(((SecErr)status).ToString());
			}
			SecBufferDesc secBufferDesc;
			secBufferDesc.cBuffers = 1u;
#pragma warning disable 618
			SecBuffer secBuffer;
			secBufferDesc.pBuffers = &secBuffer;
#pragma warning restore 618
			secBufferDesc.ulVersion = 0u;
			secBuffer.Type = SecBufferType.Token;
			secBuffer.cbBuffer = 0u;
			secBuffer.pvBuffer = null;
			status = InitializeContext(credentials, targetName, context, &secBufferDesc);
			// Statuses with the top bit set are errors, e.g. SEC_E_LOGON_DENIED = 2148074252,
			// while SEC_I_CONTINUE_NEEDED = 590610 passes as a normal step; on error the
			// credentials handle is released before throwing.
			if (status >= 0x80000000u)
			{
				SspiNative.FreeCredentialsHandle(credentials);
				throw new ProtocolException(((SecErr)status).ToString());
			}
			// Copies the SSPI-allocated token into managed memory and frees it; with no output
			// pointer, the token is empty and the result is "".
			var token = new byte[secBuffer.cbBuffer];
			if (secBuffer.pvBuffer != null)
			{
				for (uint index = 0u; index < secBuffer.cbBuffer; index += 1u)
				{
					token[index] = secBuffer.pvBuffer[index];
				}
				SspiNative.FreeContextBuffer(secBuffer.pvBuffer);
			}
			return Convert.ToBase64String(token);
		}

		/// <summary>
		/// Feeds one base64 server challenge into the context started by BuildInitialToken and
		/// returns the client's next token in base64.
		/// </summary>
		internal unsafe static string ProcessChallenge(string challenge, SECURITY_HANDLE* credentials, SECURITY_HANDLE* context)
		{
			SecBufferDesc inputDesc = default(SecBufferDesc);
			inputDesc.cBuffers = 1u;
#pragma warning disable 618
			SecBuffer inputBuffer;
			inputDesc.pBuffers = &inputBuffer;
#pragma warning restore 618
			byte[] challengeBytes = Convert.FromBase64String(challenge);
			inputBuffer.cbBuffer = (uint)challengeBytes.Length;
			inputBuffer.Type = SecBufferType.Token;
			// Pinning keeps the challenge bytes at a fixed address while the native call reads
			// them through inputBuffer.
			fixed (byte* challengePointer = challengeBytes)
			{
				inputBuffer.pvBuffer = challengePointer;
				SecBufferDesc outputDesc;
				outputDesc.cBuffers = 1u;
#pragma warning disable 618
				SecBuffer outputBuffer;
				outputDesc.pBuffers = &outputBuffer;
#pragma warning restore 618
				outputDesc.ulVersion = 0u;
				outputBuffer.Type = SecBufferType.Token;
				outputBuffer.cbBuffer = 0u;
				outputBuffer.pvBuffer = null;
				ContinueContext(credentials, context, &inputDesc, &outputDesc);
				// Uses the same copy-and-free of SSPI-allocated output as BuildInitialToken, so an
				// empty output gives "".
				var response = new byte[outputBuffer.cbBuffer];
				if (outputBuffer.pvBuffer != null)
				{
					for (uint index = 0u; index < outputBuffer.cbBuffer; index += 1u)
					{
						response[index] = outputBuffer.pvBuffer[index];
					}
					SspiNative.FreeContextBuffer(outputBuffer.pvBuffer);
				}
				return Convert.ToBase64String(response);
			}
		}

		/// <summary>
		/// Runs a base64 server message through DecryptMessage on the established context, then
		/// returns the result of BuildWrapResponse on that same context.
		/// </summary>
		internal unsafe static string DecryptServerMessage(string message, SECURITY_HANDLE* context)
		{
			SecBufferDesc secBufferDesc;
			secBufferDesc.cBuffers = 2u;
			secBufferDesc.ulVersion = 0u;
#pragma warning disable 618
			var buffers = new SecBuffer[2];
#pragma warning restore 618
			// The stream buffer holds the whole message; the data buffer starts empty for SSPI to
			// describe the data portion.
			buffers[0].Type = SecBufferType.Stream;
			buffers[1].Type = SecBufferType.Data;
			buffers[1].cbBuffer = 0u;
			buffers[1].pvBuffer = null;
			// Both the buffer array and the message bytes are pinned, because the descriptor and
			// buffers hold raw pointers into them during the native call.
			fixed (SecBuffer* buffersPointer = buffers)
			{
				secBufferDesc.pBuffers = buffersPointer;
				byte[] messageBytes = Convert.FromBase64String(message);
				buffers[0].cbBuffer = (uint)messageBytes.Length;
				fixed (byte* messagePointer = messageBytes)
				{
					buffers[0].pvBuffer = messagePointer;
					SspiNative.DecryptMessage(context, &secBufferDesc, 0u, null);
					byte[] decrypted = new byte[buffers[1].cbBuffer];
					if (buffers[1].pvBuffer != null)
					{
						for (uint index = 0u; index < buffers[1].cbBuffer; index += 1u)
						{
							decrypted[index] = buffers[1].pvBuffer[index];
						}
						SspiNative.FreeContextBuffer(buffers[1].pvBuffer);
					}
					return BuildWrapResponse(context);
				}
			}
		}

		/// <summary>
		/// Passes a 100-byte token buffer, the fixed 4-byte data block and a 100-byte padding
		/// buffer to EncryptMessage, then returns base64 of the token bytes followed by the data
		/// bytes. It uses the sizes read back after the call, so a token size of 60 gives 64 bytes;
		/// the padding is not included.
		/// </summary>
		private unsafe static string BuildWrapResponse(SECURITY_HANDLE* context)
		{
			SecBufferDesc secBufferDesc;
			secBufferDesc.cBuffers = 3u;
			secBufferDesc.ulVersion = 0u;
#pragma warning disable 618
			var buffers = new SecBuffer[3];
#pragma warning restore 618
			buffers[0].cbBuffer = 100u;
			buffers[0].Type = SecBufferType.Token;
			byte[] tokenBytes = new byte[100];
			byte[] dataBytes = new byte[]
			{
				1,
				0,
				0,
				0
			};
			buffers[1].cbBuffer = (uint)dataBytes.Length;
			buffers[1].Type = SecBufferType.Data;
			buffers[2].Type = SecBufferType.Padding;
			buffers[2].cbBuffer = 100u;
			byte[] paddingBytes = new byte[100];
			// Nested fixed blocks keep all four arrays pinned while the descriptor holds raw
			// pointers to them.
			fixed (SecBuffer* buffersPointer = &buffers[0])
			{
				fixed (byte* tokenPointer = tokenBytes)
				{
					fixed (byte* dataPointer = dataBytes)
					{
						fixed (byte* paddingPointer = paddingBytes)
						{
							secBufferDesc.pBuffers = buffersPointer;
							buffers[0].pvBuffer = tokenPointer;
							buffers[1].pvBuffer = dataPointer;
							buffers[2].pvBuffer = paddingPointer;
							SspiNative.EncryptMessage(context, 2147483649u, &secBufferDesc, 0u);
						}
					}
				}
			}
			byte[] wrapped = new byte[buffers[0].cbBuffer + buffers[1].cbBuffer];
			Array.Copy(tokenBytes, 0L, wrapped, 0L, buffers[0].cbBuffer);
			Array.Copy(dataBytes, 0L, wrapped, buffers[0].cbBuffer, buffers[1].cbBuffer);
			return Convert.ToBase64String(wrapped);
		}

		/// <summary>
		/// Managed mirror of the native identity structure: field order sets the native layout,
		/// strings travel as UTF-16 pointers, and each length counts characters.
		/// </summary>
		private struct SEC_WINNT_AUTH_IDENTITY
		{
			[MarshalAs(UnmanagedType.LPWStr)]
			public string User;

			public int UserLength;

			[MarshalAs(UnmanagedType.LPWStr)]
			public string Domain;

			public int DomainLength;

			[MarshalAs(UnmanagedType.LPWStr)]
			public string Password;

			public int PasswordLength;

			public int Flags;
		}

		/// <summary>
		/// Used only to name failures in exception messages; a member without a value takes the
		/// previous value plus one, e.g. SEC_E_INVALID_HANDLE = 2148074241.
		/// </summary>
		private enum SecErr : uint
		{
			SEC_OK,
			SEC_E_INSUFFICIENT_MEMORY = 2148074240u,
			SEC_E_INVALID_HANDLE,
			SEC_E_UNSUPPORTED_FUNCTION,
			SEC_E_TARGET_UNKNOWN,
			SEC_E_INTERNAL_ERROR,
			SEC_E_SECPKG_NOT_FOUND,
			SEC_E_NOT_OWNER,
			SEC_E_CANNOT_INSTALL,
			SEC_E_INVALID_TOKEN,
			SEC_E_CANNOT_PACK,
			SEC_E_QOP_NOT_SUPPORTED,
			SEC_E_NO_IMPERSONATION,
			SEC_E_LOGON_DENIED,
			SEC_E_UNKNOWN_CREDENTIALS,
			SEC_E_NO_CREDENTIALS,
			SEC_E_MESSAGE_ALTERED,
			SEC_E_OUT_OF_SEQUENCE,
			SEC_E_NO_AUTHENTICATING_AUTHORITY,
			SEC_I_CONTINUE_NEEDED = 590610u,
			SEC_I_COMPLETE_NEEDED,
			SEC_I_COMPLETE_AND_CONTINUE,
			SEC_I_LOCAL_LOGON,
			SEC_E_BAD_PKGID = 2148074262u,
			SEC_E_CONTEXT_EXPIRED,
			SEC_I_CONTEXT_EXPIRED = 590615u,
			SEC_E_INCOMPLETE_MESSAGE = 2148074264u,
			SEC_E_INCOMPLETE_CREDENTIALS = 2148074272u,
			SEC_I_INCOMPLETE_CREDENTIALS = 590624u,
			SEC_E_BUFFER_TOO_SMALL = 2148074273u,
			SEC_I_RENEGOTIATE = 590625u,
			SEC_E_WRONG_PRINCIPAL = 2148074274u,
			SEC_I_NO_LSA_CONTEXT = 590627u,
			SEC_E_TIME_SKEW = 2148074276u,
			SEC_E_UNTRUSTED_ROOT,
			SEC_E_ILLEGAL_MESSAGE,
			SEC_E_CERT_UNKNOWN,
			SEC_E_CERT_EXPIRED,
			SEC_E_ENCRYPT_FAILURE,
			SEC_E_DECRYPT_FAILURE = 2148074288u,
			SEC_E_ALGORITHM_MISMATCH,
			SEC_E_SECURITY_QOS_FAILED,
			SEC_E_UNFINISHED_CONTEXT_DELETED,
			SEC_E_NO_TGT_REPLY,
			SEC_E_NO_IP_ADDRESSES,
			SEC_E_WRONG_CREDENTIAL_HANDLE,
			SEC_E_CRYPTO_SYSTEM_INVALID,
			SEC_E_MAX_REFERRALS_EXCEEDED,
			SEC_E_MUST_BE_KDC,
			SEC_E_STRONG_CRYPTO_NOT_SUPPORTED,
			SEC_E_TOO_MANY_PRINCIPALS,
			SEC_E_NO_PA_DATA,
			SEC_E_PKINIT_NAME_MISMATCH,
			SEC_E_SMARTCARD_LOGON_REQUIRED,
			SEC_E_SHUTDOWN_IN_PROGRESS,
			SEC_E_KDC_INVALID_REQUEST,
			SEC_E_KDC_UNABLE_TO_REFER,
			SEC_E_KDC_UNKNOWN_ETYPE,
			SEC_E_UNSUPPORTED_PREAUTH,
			SEC_E_DELEGATION_REQUIRED = 2148074309u,
			SEC_E_BAD_BINDINGS,
			SEC_E_MULTIPLE_ACCOUNTS,
			SEC_E_NO_KERB_KEY,
			SEC_E_CERT_WRONG_USAGE,
			SEC_E_DOWNGRADE_DETECTED = 2148074320u,
			SEC_E_SMARTCARD_CERT_REVOKED,
			SEC_E_ISSUING_CA_UNTRUSTED,
			SEC_E_REVOCATION_OFFLINE_C,
			SEC_E_PKINIT_CLIENT_FAILURE,
			SEC_E_SMARTCARD_CERT_EXPIRED,
			SEC_E_NO_S4U_PROT_SUPPORT,
			SEC_E_CROSSREALM_DELEGATION_FAILURE
		}

		/// <summary>
		/// ISC_ and ASC_ names share numbers, so many members are aliases, and a member without a
		/// value follows the previous one, e.g. ISC_REQ_MUTUAL_AUTH = 2. Only three request flags
		/// are used, all in ContextRequirements.
		/// </summary>
		private enum SspiContextFlags : uint
		{
			ISC_REQ_DELEGATE = 1u,
			ISC_REQ_MUTUAL_AUTH,
			ISC_REQ_REPLAY_DETECT = 4u,
			ISC_REQ_SEQUENCE_DETECT = 8u,
			ISC_REQ_CONFIDENTIALITY = 16u,
			ISC_REQ_USE_SESSION_KEY = 32u,
			ISC_REQ_PROMPT_FOR_CREDS = 64u,
			ISC_REQ_USE_SUPPLIED_CREDS = 128u,
			ISC_REQ_ALLOCATE_MEMORY = 256u,
			ISC_REQ_USE_DCE_STYLE = 512u,
			ISC_REQ_DATAGRAM = 1024u,
			ISC_REQ_CONNECTION = 2048u,
			ISC_REQ_CALL_LEVEL = 4096u,
			ISC_REQ_EXTENDED_ERROR = 16384u,
			ISC_REQ_STREAM = 32768u,
			ISC_REQ_INTEGRITY = 65536u,
			ISC_REQ_IDENTIFY = 131072u,
			ISC_REQ_NULL_SESSION = 262144u,
			ISC_RET_DELEGATE = 1u,
			ISC_RET_MUTUAL_AUTH,
			ISC_RET_REPLAY_DETECT = 4u,
			ISC_RET_SEQUENCE_DETECT = 8u,
			ISC_RET_CONFIDENTIALITY = 16u,
			ISC_RET_USE_SESSION_KEY = 32u,
			ISC_RET_USED_COLLECTED_CREDS = 64u,
			ISC_RET_USED_SUPPLIED_CREDS = 128u,
			ISC_RET_ALLOCATED_MEMORY = 256u,
			ISC_RET_USED_DCE_STYLE = 512u,
			ISC_RET_DATAGRAM = 1024u,
			ISC_RET_CONNECTION = 2048u,
			ISC_RET_INTERMEDIATE_RETURN = 4096u,
			ISC_RET_CALL_LEVEL = 8192u,
			ISC_RET_EXTENDED_ERROR = 16384u,
			ISC_RET_STREAM = 32768u,
			ISC_RET_INTEGRITY = 65536u,
			ISC_RET_IDENTIFY = 131072u,
			ISC_RET_NULL_SESSION = 262144u,
			ASC_REQ_DELEGATE = 1u,
			ASC_REQ_MUTUAL_AUTH,
			ASC_REQ_REPLAY_DETECT = 4u,
			ASC_REQ_SEQUENCE_DETECT = 8u,
			ASC_REQ_CONFIDENTIALITY = 16u,
			ASC_REQ_USE_SESSION_KEY = 32u,
			ASC_REQ_ALLOCATE_MEMORY = 256u,
			ASC_REQ_USE_DCE_STYLE = 512u,
			ASC_REQ_DATAGRAM = 1024u,
			ASC_REQ_CONNECTION = 2048u,
			ASC_REQ_CALL_LEVEL = 4096u,
			ASC_REQ_EXTENDED_ERROR = 32768u,
			ASC_REQ_STREAM = 65536u,
			ASC_REQ_INTEGRITY = 131072u,
			ASC_REQ_LICENSING = 262144u,
			ASC_REQ_IDENTIFY = 524288u,
			ASC_REQ_ALLOW_NULL_SESSION = 1048576u,
			ASC_RET_DELEGATE = 1u,
			ASC_RET_MUTUAL_AUTH,
			ASC_RET_REPLAY_DETECT = 4u,
			ASC_RET_SEQUENCE_DETECT = 8u,
			ASC_RET_CONFIDENTIALITY = 16u,
			ASC_RET_USE_SESSION_KEY = 32u,
			ASC_RET_ALLOCATED_MEMORY = 256u,
			ASC_RET_USED_DCE_STYLE = 512u,
			ASC_RET_DATAGRAM = 1024u,
			ASC_RET_CONNECTION = 2048u,
			ASC_RET_CALL_LEVEL = 8192u,
			ASC_RET_THIRD_LEG_FAILED = 16384u,
			ASC_RET_EXTENDED_ERROR = 32768u,
			ASC_RET_STREAM = 65536u,
			ASC_RET_INTEGRITY = 131072u,
			ASC_RET_LICENSING = 262144u,
			ASC_RET_IDENTIFY = 524288u,
			ASC_RET_NULL_SESSION = 1048576u
		}
	}
}
