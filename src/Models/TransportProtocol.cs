/*
 * Enumerates transport protocols; Udp comes first, so it is the default value.
 */
namespace TeamPing.Models
{
    public enum TransportProtocol
    {
        Udp,
        Tcp
    }
}
