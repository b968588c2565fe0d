using System.Linq;
using System.Net;

namespace lib.ecl4.connect.Helpers
{
    public static class ConvertExtensions
    {
        /// <summary>
        /// IPv4 address as a number in network order: 192.168.111.1 is 0xC0A86F01.
        /// </summary>
        public static uint ip2uint(this IPAddress ip)
        {
            // Uses only the first four bytes, so the result is meaningful for IPv4 only.
            var b = ip.GetAddressBytes();
            return (uint)(b[0] << 24 | b[1] << 16 | b[2] << 8 | b[3]);
        }

        public static IPAddress uint2ip(this uint ip)
        {
            // Inverse of ip2uint: 0xC0A86F01 gives 192.168.111.1.
            return new IPAddress(new[] { (byte)(ip >> 24), (byte)(ip >> 16), (byte)(ip >> 8), (byte)ip });
        }

        /// <summary>
        /// The first len bytes as hex text, e.g. a hardware address "0A1B2C3D4E5F".
        /// </summary>
        public static string ByteToString(this byte[] data, byte len)
        {
            // Take stops at the end of data. A length of 6 gives 12 hex characters.
            return string.Concat(data.Take(len).Select(b => b.ToString("X2")));
        }
    }
}
