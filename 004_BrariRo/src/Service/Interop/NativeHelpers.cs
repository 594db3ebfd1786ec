using System.Net;
using System.Net.Sockets;

namespace BrariRo.Service.Interop;

/// <summary>
/// Shared helpers for IP address and port conversion from Windows network byte order.
/// </summary>
internal static class NativeHelpers
{
    /// <summary>
    /// Converts a network-byte-order port to host-byte-order.
    /// </summary>
    public static ushort ConvertPort(uint networkOrderPort)
    {
        // Only the low 16 bits hold the port; e.g. 0x5000 becomes 0x0050, which is 80.
        return (ushort)IPAddress.NetworkToHostOrder((short)(networkOrderPort & 0xFFFF));
    }

    /// <summary>
    /// Converts a uint IPv4 address (network byte order) to an IPAddress string.
    /// </summary>
    public static string ConvertIpAddress(uint addr)
    {
        // The uint is taken as already in network order, so its bytes are not swapped.
        return new IPAddress(addr).ToString();
    }

    /// <summary>
    /// Converts a byte array (16-byte IPv6) to an IPAddress string.
    /// </summary>
    public static string ConvertIpv6Address(byte[] addr)
    {
        try
        {
            // Null or wrong-length input yields the unspecified address "::" instead of throwing.
            if (addr == null || addr.Length != 16)
            {
                return "::";
            }
            return new IPAddress(addr).ToString();
        }
        catch
        {
            return "::";
        }
    }
}
