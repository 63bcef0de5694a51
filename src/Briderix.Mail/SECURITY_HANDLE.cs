/*
 * Two pointer-sized fields in sequential native layout, matching SSPI's two-part handle structure.
 */
using System;
using System.Runtime.InteropServices;

namespace Briderix.Mail
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct SECURITY_HANDLE {
        public IntPtr LowPart;
        public IntPtr HighPart;
    }
}
