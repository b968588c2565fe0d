/*
 * Snapshot of one local network interface together with its addresses. IsDHCP is nullable, so
 * unknown stays distinct from false. The tests build it with only Id, AdapterName and
 * InterfaceName set, leaving every other property at its default.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using lib.ecl4.connect.Enums;

namespace lib.ecl4.connect.Models
{
    public class NetworkAdapter
    {
        public string Id { get; set; }
        public string AdapterName { get; set; }
        public string InterfaceName { get; set; }
        public OperationalStatus Status { get; set; }
        public NetworkInterfaceType InterfaceType { get; set; }
        public bool? IsDHCP { get; set; }
        public DateTime LastUpdateDate { get; set; }
        public IEnumerable<NetworkAddress> Addresses { get; set; }
        public NetworkCategory NetworkCategory { get; set; }
    }
}
