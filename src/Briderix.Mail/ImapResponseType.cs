namespace Briderix.Mail
{
    /// <summary>
    /// Response type
    /// </summary>
    internal enum ImapResponseType {
        /// <summary>
        /// + response.
        /// </summary>
        Continuation,

        /// <summary>
        /// * response.
        /// </summary>
        Data,

        /// <summary>
        /// Raw response.
        /// </summary>
        Raw,

        /// <summary>
        /// Status response.
        /// </summary>
        Status,
    }
}
