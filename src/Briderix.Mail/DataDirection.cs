/*
 * A two-value enum naming a direction of data flow: In or Out.
 */
namespace Briderix.Mail
{
    public enum DataDirection
    {
        In,
        Out
    }
}
