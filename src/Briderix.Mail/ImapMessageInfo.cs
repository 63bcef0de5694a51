/*
 * Bit flags naming parts of an IMAP message, combined with OR; for example, Flags | Uid gives
 * 0x108.
 */
using System;

namespace Briderix.Mail
{
    [Flags]
    public enum ImapMessageInfo {
        Empty = 0,
        Message = 0x1,
        Structure = 0x2,
        Envelope = 0x4,
        Flags = 0x8,
        Date = 0x10,
        Header = 0x20,
        Size = 0x40,
        Text = 0x80,
        Uid = 0x0100,
    }
}
