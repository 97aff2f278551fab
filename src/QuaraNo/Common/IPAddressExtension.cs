/*
 * Converts between IPv4 addresses and ints by reversing the byte order around BitConverter.
 */
using System.Linq;
using System.Net;

namespace QuaraNo.Common;
public static class IPAddressExtension
{
    public static int ToInt32(this IPAddress ip) => System.BitConverter.ToInt32(ip.GetAddressBytes().Reverse().ToArray(), 0);

    public static IPAddress GetIPv4FromInt(int ip)
    {
        return new IPAddress(System.BitConverter.GetBytes(ip).Reverse().ToArray());
    }
}
