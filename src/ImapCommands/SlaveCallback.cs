namespace ImapCommands
{
    /// <summary>
    /// Callback signature taking a DnsResolver and a caller-supplied state object.
    /// </summary>
    internal delegate void SlaveCallback(DnsResolver slave, object state);
}
