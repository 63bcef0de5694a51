/*
 * Callback signature taking a TcpBase, a Data value and a caller-supplied state object.
 */
namespace Briderix.Mail
{
    public delegate void ReadAsyncCompleted(TcpBase tcp, Data data, object state);
}
