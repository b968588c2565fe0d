/*
 * Hands out successive addresses; tests show DhcpPool returning null once exhausted.
 */
using System.Net;

namespace lib.ecl4.connect.Interfaces
{
    public interface IDhcpPool
    {
        IPAddress GetNextIP();
    }
}
