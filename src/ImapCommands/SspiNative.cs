using System;
using System.Runtime.InteropServices;
using System.Security;
using Briderix.Mail;

namespace ImapCommands {

#region Unsafe libraries

[SuppressUnmanagedCodeSecurity ()]
internal class SspiNative {

	[DllImport ("secur32.dll", EntryPoint="AcquireCredentialsHandle", CharSet=CharSet.Unicode, SetLastError=true)]
	internal static extern unsafe uint AcquireCredentialsHandle(string mechanism, string user, int intent, IntPtr logon, IntPtr id,
		IntPtr package, IntPtr key, SECURITY_HANDLE* credential, IntPtr expiration);
	
	[DllImport ("secur32", EntryPoint="DeleteSecurityContext")]
	protected internal static extern unsafe uint DeleteSecurityContext (SECURITY_HANDLE* hCloseCtxt);

	[DllImport ("secur32", EntryPoint="FreeCredentialsHandle")]
	protected internal static extern unsafe uint FreeCredentialsHandle (SECURITY_HANDLE* hCloseCtxt);
	
	[DllImport ("secur32", EntryPoint="FreeContextBuffer")]
	protected internal static extern unsafe uint FreeContextBuffer (void* p);
	
	[DllImport ("secur32", EntryPoint="InitializeSecurityContext", CharSet=CharSet.Unicode)]
	internal static extern unsafe uint InitializeSecurityContext (SECURITY_HANDLE* credential, SECURITY_HANDLE* inContext,
		string serverName, uint contextReq, uint reserved1, uint targetRep, SecBufferDesc* inBufferDesc,
		uint reserved2, SECURITY_HANDLE* outContext, SecBufferDesc* outBufferDesc, uint* attributesReq, void* expiration);

	[DllImport ("secur32", EntryPoint="DecryptMessage")]
	internal static extern unsafe uint DecryptMessage (SECURITY_HANDLE* inContext, SecBufferDesc* inBufferDesc, uint reserved, void* v);

	[DllImport ("secur32", EntryPoint="EncryptMessage")]
	internal static extern unsafe uint EncryptMessage (SECURITY_HANDLE* inContext, uint reserved, SecBufferDesc* inBufferDesc, uint qop);
}

#endregion Unsafe libraries

}
