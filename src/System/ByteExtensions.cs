/*
 * Turns a byte array into lowercase hexadecimal text, two digits per byte, so {0x0A, 0xFF} gives
 * "0aff".
 */
using System.Text;

namespace System
{
    public static class ByteExtensions
    {
        public static string HexString(this byte[] bytes)
        {
            StringBuilder sb = new StringBuilder();
            foreach (var b in bytes)
            {
                sb.Append(b.ToString("x2"));
            }

            return sb.ToString();
        }
    }
}
