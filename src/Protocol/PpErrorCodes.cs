/*
 * Results that P2Api's connect and request methods return in place of exceptions.
 */
namespace PortablePersonality.Protocol
{
    public enum PpErrorCodes
    {
        PP_ERR_OK,
        PP_ERR_CONNECT_FAILED,
        PP_ERR_NOT_CONNECTED,
        PP_ERR_SEND_FAILED
    }
}
