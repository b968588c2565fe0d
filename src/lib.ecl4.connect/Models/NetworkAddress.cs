/*
 * One address and mask on an interface; IsUp and LastUpdateDate are state, which Clone does not
 * copy.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;

namespace lib.ecl4.connect.Models
{
    public class NetworkAddress
    {
        public IPAddress Address { get; set; }
        public IPAddress Mask { get; set; }
        public PrefixOrigin Type { get; set; }
        public string InterfaceId { get; set; }
        public bool IsUp { get; set; }
        public DateTime LastUpdateDate { get; set; }
    }
}
