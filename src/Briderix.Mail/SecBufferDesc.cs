using System;
using System.Runtime.InteropServices;

namespace Briderix.Mail
{
    /// <summary>
    /// This structure is the security buffer description.
    /// It is used by the SSPI/SChannel messages to pass information about the message.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal unsafe struct SecBufferDesc {
        internal UInt32 ulVersion;
        internal UInt32 cBuffers;
        internal unsafe SecBuffer* pBuffers;
    }
}
