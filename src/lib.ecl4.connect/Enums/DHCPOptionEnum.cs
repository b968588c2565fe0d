/*
 * Each code is the tag byte that opens one option in a message's options area; the tests check
 * tags 1, 7, 51, 53 and 54 in server replies.
 */
namespace lib.ecl4.connect.Enums
{
    /// <summary>
    /// DHCP option codes (RFC 2132).
    /// </summary>
    public enum DHCPOptionEnum
    {
        SubnetMask = 1,
        Router = 3,
        DomainNameServer = 6,
        LogServer = 7,
        DomainName = 15,
        NetBIOSoverTCPIPNameServer = 44,
        IPAddressLeaseTime = 51,
        DHCPMessageTYPE = 53,
        ServerIdentifier = 54,
        ParameterRequestList = 55,
        RenewalTimeValue_T1 = 58,
        RebindingTimeValue_T2 = 59,
    }
}
