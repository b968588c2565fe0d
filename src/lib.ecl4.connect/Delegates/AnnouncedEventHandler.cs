/*
 * Callback carrying a network address, a parsed DhcpModel and a macId string.
 */
using lib.ecl4.connect.Models;

namespace lib.ecl4.connect.Delegates
{
    public delegate void AnnouncedEventHandler(NetworkAddress na, DhcpModel d_DHCP, string macId);
}
