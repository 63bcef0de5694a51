namespace Briderix.Mail
{
    /// <summary>
    /// POP3 Message Information
    /// </summary>
    public enum PopMessageInfo {
        /// <summary>
        /// No info retrieved from server at this time
        /// </summary>
        Empty = 0,

        /// <summary>
        /// The first X-lines of the message body.
        /// Can be used for preview windows.
        /// </summary>
        BodyLines = 1,

        /// <summary>
        /// Headers and message body (aka mode 'b')
        /// </summary>
        Message = 2,
    }
}
