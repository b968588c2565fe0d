/*
 * Same parameters as AnnouncedEventHandler: address, parsed DHCP message and macId.
 */
using lib.ecl4.connect.Models;

namespace lib.ecl4.connect.Delegates
{
    public delegate void RequestEventHandler(NetworkAddress na, DhcpModel d_DHCP, string macId);
}
