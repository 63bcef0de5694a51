namespace Briderix.Mail
{
    public enum ImapCode {
        None,

        /// <summary>
        /// A text message that contains an important message. Display it
        /// immediately and attract the user's attention.
        /// </summary>
        Alert,

        /// <summary>
        /// Followed by a list of capabilities supported by the server.
        /// </summary>
        Capability,

        BadCharset,

        /// <summary>
        /// Can be sent after a CREATE or DELETE command fails on a mailbox 
        /// name.
        /// </summary>
        NewName,

        /// <summary>
        /// Sent when the parser encounters a message with a malformed
        /// header value.
        /// </summary>
        Parse,

        /// <summary>
        /// Followed by a parenthesized list of flags that a client can change
        /// on messages in the mailbox.  Clients should not depend on being 
        /// able to change message flags not included in this list,
        /// because the list may change from session to session.
        /// </summary>
        PermanentFlags,

        /// <summary>
        /// Contained in the untaged OK response that accompanies a successful
        /// SELECT or EXAMINE command.  In order to use the mailbox, the EXAMINE 
        /// command must be used.
        /// </summary>
        ReadOnly,

        /// <summary>
        /// Contained in the untaged OK response that accompanies a successful
        /// SELECT or EXAMINE command.  The client may also use commands that
        /// would normally affect only its current session view of the mailbox.
        /// Sending the first of such commands causes the server to reconsider
        /// the tagging of recent messages.  This can cause the value of the 
        /// \Recent flag to change.
        /// </summary>
        ReadWrite,

        /// <summary>
        /// Suggested form of error handling.  Can be sent after a COPY or a
        /// MOVE fails saying that a mailbox doesn't exist.  If the situaction is 
        /// temporary, TRYCREATE must not be sent, simply a NO response.  This 
        /// means that a create command should be retried in a few moments.
        /// </summary>
        TryCreate,

        /// <summary>
        /// Followed by decimal integer.  It is the next unique identifier that
        /// the the server will assign to a new message that arrives in this
        /// mailbox.
        /// </summary>
        UidNext,

        /// <summary>
        /// Followed by decimal interger.  It is the unique identifier validity
        /// value that the IMAP server wide unique identifier.
        /// </summary>
        UidValidity,

        /// <summary>
        /// Followed by the unidetifier of the first message that does not have
        /// the \Seen message flag set.
        /// </summary>
        Unseen,
    }
}
