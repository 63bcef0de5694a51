namespace Briderix.Mail
{
    public enum ImapCriterion {
        /// <summary>
        /// All messages in the mailbox.
        /// </summary>
        All = 1,
        /// <summary>
        /// Messages with \Answered flag set.
        /// </summary>
        Answered,
        /// <summary>
        /// Messages that contain the specified string in the
        /// [RFC-2822] "Bcc" field.
        /// </summary>
        Bcc,
        /// <summary>
        /// Messages whose internal date (disregarding time and timezone)
        ///  is earlier than the specified date.
        /// </summary>
        Before,
        /// <summary>
        /// Messages that contain the specified string in the
        ///  body of the message.
        /// </summary>
        Body,
        /// <summary>
        /// Messages that contain the specified string in the
        /// [RFC-2822] "Cc" field.
        /// </summary>
        Cc,
        /// <summary>
        /// Messages with \Deleted flag set.
        /// </summary>
        Deleted,
        /// <summary>
        /// Messages with \Draft flag set.
        /// </summary>
        Draft,
        /// <summary>
        /// Messages with \Flagged flag set.
        /// </summary>
        Flagged,
        /// <summary>
        /// Messages that contain the specified string in the
        /// [RFC-2822] "From" field.
        /// </summary>
        From,
        /// <summary>
        /// Messages that have a header with the specified
        /// field-name (as defined to [RFC-2822]) and that contains
        /// the specified string in that field.
        /// </summary>
        Header,
        /// <summary>
        /// Messages with specified keyword flag set.
        /// </summary>
        Keyword,
        /// <summary>
        /// Messages with an [RFC-2822] size larger than the
        /// specified number of octets.
        /// </summary>
        Larger,
        /// <summary>
        /// Messages with \Recent set but not \Seen.
        /// </summary>
        New,
        /// <summary>
        /// Messages that do not match the specified search
        /// key.
        /// </summary>
        Not,
        /// <summary>
        /// Messages that do not have the \Answered flag set.
        /// </summary>
        NotAnswered,
        /// <summary>
        /// Messages that do not have the \Deleted flag set.
        /// </summary>
        NotDeleted,
        /// <summary>
        /// Messages that do not have the \Draft flag set.
        /// </summary>
        NotDraft,
        /// <summary>
        /// Messages that do not have the \Flagged flag set.
        /// </summary>
        NotFlagged,
        /// <summary>
        /// Messages that do not have the specified keyword
        ///  flag set.
        /// </summary>
        NotKeyword,
        /// <summary>
        /// Messages that do not have the \Seen flag set.
        /// </summary>
        NotSeen,
        /// <summary>
        /// Messages that do not have \Recent set.  This is
        /// functionally equivalent to "NOT RECENT" (as opposed to
        /// "NOT NEW").
        /// </summary>
        Old,
        /// <summary>
        /// Messages whose internal date (disregarding time and
        ///  timezone) is within the specified date.
        /// </summary>
        On,
        /// <summary>
        /// Messages that match either search key.
        /// </summary>
        Or,
        /// <summary>
        /// Messages with \Recent set.
        /// </summary>
        Recent,
        /// <summary>
        /// Messages with \Seen flag set.
        /// </summary>
        Seen,
        /// <summary>
        /// Messages whose [RFC-2822] Date: header (disregarding
        /// time and timezone) is earlier than the specified date.
        /// </summary>
        SentBefore,
        /// <summary>
        /// Messages whose [RFC-2822] Date:header (disregarding
        /// time and timezone) is within the specified date.
        /// </summary>
        SentOn,
        /// <summary>
        /// Messages whose [RFC-2822] Date: header (disregarding
        /// time and timezone) is within or later than the specified date.
        /// </summary>
        SentSince,
        /// <summary>
        /// Messages whose internal date (disregarding time and
        /// timezone) is within or later than the specified date.
        /// </summary>
        Since,
        /// <summary>
        /// Messages with an [RFC-2822] size smaller than the
        /// specified number of octets.
        /// </summary>
        Smaller,
        /// <summary>
        /// Messages that contain the specified string in the
        /// envelope structure's SUBJECT field.
        /// </summary>
        Subject,
        /// <summary>
        /// Messages that contain the specified string in the
        /// header or body of the message.
        /// </summary>
        Text,
        /// <summary>
        /// Messages that contain the specified string in the
        /// envelope structure's TO field.
        /// </summary>
        To,
        /// <summary>
        /// Messages with unique identifiers corresponding to the
        /// specified unique identifier set.
        /// </summary>
        Uid
    }
}
