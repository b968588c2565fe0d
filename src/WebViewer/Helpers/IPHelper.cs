using System;
using System.Linq;
using System.Text;
using System.Net;

namespace ecl4.connect.Helpers
{
    class IPHelper
    {
        internal static string GetNextIpAddress(string ipAddress, uint increment)
        {
            // GetAddressBytes returns the octets in network order. Reversing them lets
            // BitConverter on a little-endian machine read the address as a number, so the
            // increment lands on the last octet.
            var uintAddress = BitConverter.ToUInt32(IPAddress.Parse(ipAddress).GetAddressBytes().Reverse().ToArray(), 0);
            var nextAddress = BitConverter.GetBytes(uintAddress + increment);

            // The sum's bytes are reversed back to network order and joined as decimal octets.
            var nextIpAddress = string.Join(".", nextAddress.Reverse());
            return nextIpAddress;
        }

        internal static System.Net.IPAddress GetNextIpAddress(System.Net.IPAddress ipAddress, uint increment)
        {
            var uintAddress = BitConverter.ToUInt32(ipAddress.GetAddressBytes().Reverse().ToArray(), 0);
            var nextAddress = BitConverter.GetBytes(uintAddress + increment);

            var nextIpAddress = string.Join(".", nextAddress.Reverse());
            return System.Net.IPAddress.Parse(nextIpAddress);
        }
    }
}
