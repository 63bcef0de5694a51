/*
 * Declares P/Invoke entry points into the Windows secur32 library for acquiring credentials,
 * building and deleting security contexts, freeing context buffers, and encrypting or decrypting
 * messages. Handles are passed as SECURITY_HANDLE pointers, so callers must run unsafe code and
 * release the credentials and contexts they obtain. Each function returns its status as a uint.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using Briderix.Mail;

namespace ImapCommands {

#region Unsafe libraries

/// <summary>
/// Under code access security, this attribute skips the runtime's stack walk for unmanaged-code
/// permission on these calls.
/// </summary>
[SuppressUnmanagedCodeSecurity ()]
internal class SspiNative {

	/// <summary>
	/// This is the only import with SetLastError, so Marshal.GetLastWin32Error is meaningful only
	/// after this call.
	/// </summary>
	[DllImport ("secur32.dll", EntryPoint="AcquireCredentialsHandle", CharSet=CharSet.Unicode, SetLastError=true)]
	internal static extern unsafe uint AcquireCredentialsHandle(string principal, string package, int credentialUse, IntPtr logonId, IntPtr authData,
		IntPtr getKeyFunction, IntPtr getKeyArgument, SECURITY_HANDLE* credential, IntPtr expiration);
	
	[DllImport ("secur32", EntryPoint="DeleteSecurityContext")]
	protected internal static extern unsafe uint DeleteSecurityContext (SECURITY_HANDLE* context);

	[DllImport ("secur32", EntryPoint="FreeCredentialsHandle")]
	protected internal static extern unsafe uint FreeCredentialsHandle (SECURITY_HANDLE* credential);
	
	[DllImport ("secur32", EntryPoint="FreeContextBuffer")]
	protected internal static extern unsafe uint FreeContextBuffer (void* p);
	
	[DllImport ("secur32", EntryPoint="InitializeSecurityContext", CharSet=CharSet.Unicode)]
	internal static extern unsafe uint InitializeSecurityContext (SECURITY_HANDLE* credential, SECURITY_HANDLE* inContext,
		string serverName, uint contextReq, uint reserved1, uint targetDataRep, SecBufferDesc* inBufferDesc,
		uint reserved2, SECURITY_HANDLE* outContext, SecBufferDesc* outBufferDesc, uint* contextAttributes, void* expiration);

	[DllImport ("secur32", EntryPoint="DecryptMessage")]
	internal static extern unsafe uint DecryptMessage (SECURITY_HANDLE* inContext, SecBufferDesc* inBufferDesc, uint sequenceNumber, void* qop);

	[DllImport ("secur32", EntryPoint="EncryptMessage")]
	internal static extern unsafe uint EncryptMessage (SECURITY_HANDLE* inContext, uint qop, SecBufferDesc* inBufferDesc, uint sequenceNumber);
}

#endregion Unsafe libraries

}
