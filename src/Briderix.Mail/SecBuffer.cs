/*
 * Sequential native layout of one SSPI buffer: a byte count, a buffer type and an unmanaged
 * pointer to the bytes.
 */
using System;
using System.Runtime.InteropServices;

namespace Briderix.Mail
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal unsafe struct SecBuffer {
        internal UInt32 cbBuffer;
        internal SecBufferType Type;
        internal byte* pvBuffer;
    }
}
