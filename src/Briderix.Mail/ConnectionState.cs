namespace Briderix.Mail
{
    /// <summary>
    /// TCP Connection State
    /// </summary>
    public enum ConnectionState {
        /// <summary>
        /// Closed means no connection
        /// </summary>
        Closed,

        /// <summary>
        /// Connection made, but may not be secure connection
        /// </summary>
        Connected,

        /// <summary>
        /// Connected with secured connection started
        /// </summary>
        ConnectedAndSecure,
    }
}
