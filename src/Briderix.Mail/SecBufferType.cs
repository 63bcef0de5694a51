namespace Briderix.Mail
{
    internal enum SecBufferType : uint {
        Data    = 1,       // Security package flags: data buffer
        Token   = 2,       // Security package flags: token buffer
        Padding = 9,       // Security package flags: padding buffer
        Stream  = 10,      // Security package flags: stream buffer
    }
}
