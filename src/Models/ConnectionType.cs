/*
 * Enumerates network connection kinds; Unknown comes first, so it is the default value.
 */
namespace TeamPing.Models
{
    public enum ConnectionType
    {
        Unknown,
        Ethernet,
        Wifi,
        MobileHotspot,
        Cellular,
        Other
    }
}
