namespace Briderix.Mail
{
    /// <summary>
    /// Digest algoritihrm to use
    /// </summary>
    public enum DigestAlgorithm
    {
        /// <summary>
        /// Sha1 (default)
        /// </summary>
        Sha1,

        /// <summary>
        /// Md5
        /// </summary>
        Md5,

        /// <summary>
        /// Sha256
        /// </summary>
        Sha256
    }
}
