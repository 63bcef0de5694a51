using System;

namespace Briderix.Mail
{
    /// <summary>
    /// Flags used in the flags response and item
    /// </summary>
    [Flags]
    public enum ImapFlags {
        /// <summary>
        /// No Flags
        /// </summary>
        None = 0x0,

        /// <summary>
        /// Message has been answered
        /// </summary>
        Answered = 0x1,      // \Answered

        /// <summary>
        /// Message is "deleted" for removal by later EXPUNGE
        /// </summary>
        Deleted = 0x2,       // \Deleted

        /// <summary>
        /// Message is "draft" - incomplete composition
        /// </summary>
        Draft = 0x4,         // \Draft

        /// <summary>
        /// Message is "flagged" for urgent/special attention
        /// </summary>
        Flagged = 0x8,       // \Flagged

        /// <summary>
        /// Message has been read
        /// </summary>
        Seen = 0x10,         // \Seen
    }
}
