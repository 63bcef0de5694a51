namespace Briderix.Mail
{
    /// <summary>
    /// TCP Encryption Settings
    /// </summary>
    public enum Encrypt {

        /// <summary>
        /// No encryption
        /// </summary>
        None,

        /// <summary>
        /// Implicit SSL\TLS
        /// </summary>
        Implicit,

        /// <summary>
        /// Explicit SSL\TLS
        /// </summary>
        Explicit,
    }
}
