/*
 * Values of option 53 for the discover, offer, request and acknowledge exchange.
 */
namespace lib.ecl4.connect.Enums
{
    public enum DHCPMsgType
    {
        DHCPDISCOVER = 1,
        DHCPOFFER = 2,
        DHCPREQUEST = 3,
        DHCPACK = 5,
    }
}
