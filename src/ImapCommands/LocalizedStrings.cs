/*
 * Holds a fixed table of English message texts keyed by name and returns the text for a key, or
 * the key itself when the table has no entry for it. Because of that fallback, a misspelt key
 * shows its own name in the message rather than causing a failure.
 */
using System.Collections.Generic;

namespace ImapCommands
{
    /// <summary>
    /// Lookup is by exact, case-sensitive key because the dictionary uses the default string
    /// comparer, so "request" misses the "Request" entry and comes back unchanged.
    /// </summary>
    internal static class LocalizedStrings
    {
        /// <summary>
        /// Every key must be distinct: the collection initializer calls Add, so a duplicate throws
        /// while the static field is initialized, and the class then fails on first use with a
        /// TypeInitializationException. Several texts are fragments: BadHeader1 ends with an
        /// opening quote and BadHeader2 begins with the closing one, so a value placed between them
        /// reads as quoted. NoCertificate, NoSigningCertificate and MailboxUnselectable end without
        /// a period, and the three InvalidAuthentication texts begin in lower case.
        /// SocksException15 and SocksException16 hold a {0} placeholder that the caller must fill.
        /// MailboxRemove and MailboxRemoveAt share one text.
        /// </summary>
        private static readonly Dictionary<string, string> strings = new Dictionary<string, string>
        {
            { "AuthenticationFailed", "The IMAP server refused the login." },
            { "BadHeader1", "The header line '" },
            { "BadHeader2", "' has no ':' separating its name from its value." },
            { "BadPart", "The part does not belong to this message." },
            { "DnsException", "No reply was received from the DNS server." },
            { "IdleNotSupported", "The server does not support the IDLE command." },
            { "ImapInvalidAuthentication", "authentication is not supported by the IMAP protocol." },
            { "PopInvalidAuthentication", "authentication is not supported by the POP3 protocol." },
            { "SmtpInvalidAuthentication", "authentication is not supported by the SMTP protocol." },
            { "InvalidMonth", "The month name of the date is not valid." },
            { "MailboxAddImapMessage", "Adding an ImapMessage is not supported. Use Add(Stream, ImapFlags, DateTime) or Add(MailMessage)." },
            { "MailboxRemove", "Removing a message is not supported. Use Update(ImapMessage[], bool, ImapFlags) with ImapFlags.Deleted, then Purge()." },
            { "MailboxRemoveAt", "Removing a message is not supported. Use Update(ImapMessage[], bool, ImapFlags) with ImapFlags.Deleted, then Purge()." },
            { "UseAdd", "Inserting a mailbox is not supported. Use Add(string)." },
            { "MailboxEmpty", "The mailbox has no messages." },
            { "MailboxUnselectable", "The mailbox cannot be selected:" },
            { "MessageExpunged", "The message has been expunged from the mailbox." },
            { "MessageSequence0", "The server returned message sequence number 0 in a SEARCH response." },
            { "NoMatch", "The server returned a SEARCH result past the number of messages in the mailbox." },
            { "NoMailboxSelected", "No mailbox is selected." },
            { "MissingDigitalSignature", "The multipart/signed message does not hold a digital signature as its second part." },
            { "MultipartSignedError", "A multipart/signed message must have exactly 2 parts." },
            { "NoCertificate", "No certificate was found in the AddressBook store for" },
            { "NoFrom", "The message has no From address to find a signing certificate for." },
            { "NoRecipients", "The message has no recipients." },
            { "NoSigningCertificate", "No signing certificate was found in the My store for" },
            { "NotAttachment", "The secure message part is not an attachment." },
            { "OnePartOnly", "A signed or encrypted message must have exactly one part." },
            { "NoApop", "The server greeting holds no APOP timestamp." },
            { "ReadToCountSocketClosed", "The connection was closed before the expected number of bytes was read." },
            { "ReadToCountInnerException", "An error occurred while reading the expected number of bytes." },
            { "ReadToDelimiterSocketClosed", "The connection was closed before the delimiter was read." },
            { "ReadToDelimiterInnerException", "An error occurred while reading to the delimiter." },
            { "ReadToEndInnerException", "An error occurred while reading to the end of the stream." },
            { "Request", "Request" },
            { "Response", "Response" },
            { "ServerClosed", "The server closed the connection before sending its greeting." },
            { "SocksException1", "SOCKS4 request rejected or failed." },
            { "SocksException2", "SOCKS4 request rejected: the proxy cannot connect to identd on the client." },
            { "SocksException3", "SOCKS4 request rejected: identd reported a different user id." },
            { "SocksException4", "SOCKS5 login failed: the proxy refused the username or password." },
            { "SocksException5", "The SOCKS5 proxy requires a login and no username is set." },
            { "SocksException6", "The SOCKS5 proxy accepted none of the offered authentication methods." },
            { "SocksException7", "SOCKS5 general server failure." },
            { "SocksException8", "SOCKS5 connection not allowed by ruleset." },
            { "SocksException9", "SOCKS5 network unreachable." },
            { "SocksException10", "SOCKS5 host unreachable." },
            { "SocksException11", "SOCKS5 connection refused." },
            { "SocksException12", "SOCKS5 TTL expired." },
            { "SocksException13", "SOCKS5 command not supported." },
            { "SocksException14", "SOCKS5 address type not supported." },
            { "SocksException15", "Unknown SOCKS5 reply code {0}." },
            { "SocksException16", "HTTP CONNECT through the proxy failed: {0}" },
            { "Unterminated", "The SMTP server reply is incomplete." },
            { "seekingExceptionText", "The stream does not support seeking." }
        };

        /// <summary>
        /// Uses TryGetValue, so a missing key raises no exception: LocalizeString("NoMatch")
        /// returns its sentence, while LocalizeString("Missing") returns "Missing". A null key
        /// still makes the dictionary throw ArgumentNullException, and no placeholder is formatted
        /// here.
        /// </summary>
        internal static string LocalizeString(string key)
        {
            string text;
            return strings.TryGetValue(key, out text) ? text : key;
        }
    }
}
