namespace Briderix.Mail
{
    public enum ImapStatus {
        /// <summary>
        /// No status received
        /// </summary>
        None,

        /// <summary>
        /// OK - acceptable to the server
        /// </summary>
        Ok,

        /// <summary>
        /// NO - acceptable to the server, but not successful
        /// </summary>
        No,

        /// <summary>
        /// BAD - not acceptable to the server
        /// </summary>
        Bad,

        /// <summary>
        /// PREAUTH - already authenticated (IMAP4rev1 greeting)
        /// </summary>
        PreAuth,

        /// <summary>
        /// BYE - IMAP4rev1 server is about to close the connection
        /// </summary>
        Bye,
    }
}
