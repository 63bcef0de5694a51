namespace Briderix.Mail
{
    /// <summary>
    /// Choose how the underlaying data is used when a message is forwarded.
    /// </summary>
    public enum ForwardFormat {
        /// <summary>
        /// The new message contains an HTML copy of the original message and its headers.
        /// The original message is not attached.
        /// UI automation equivalent would be the Edit . Paste Special . HTML menu option in Microsoft Word.
        /// </summary>
        Alternative,
        /// <summary>
        /// The new message contains no text in the body, and the original message is attached with its headers included
        /// </summary>
        Attachment,
        /// <summary>
        /// The new message contains the original message as text and its headers if possible.
        /// </summary>
        Standard,
        /// <summary>
        /// The new message is an exact copy of the original with the new recipients.
        /// </summary>
        Redirect
    }
}
