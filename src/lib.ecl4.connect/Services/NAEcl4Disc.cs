/*
 * Extends NetworkAddress with per-adapter discovery state: the controllers found, the port
 * service, and the UDP listener.
 */
#region

using System;
using System.Collections.Generic;
using lib.ecl4.connect.Interfaces;
using lib.ecl4.connect.Models;

#endregion

namespace lib.ecl4.connect.Services
{
    class NAEcl4Disc : NetworkAddress, IDisposable
    {
        public List<Ecl4Info> KnownList { get; set;} = new List<Ecl4Info>();
        public IPortService PortService { get; internal set; }
        internal UDPService UDP { get; set; }

        public void Dispose()
        {
            KnownList.Clear();
            UDP?.Dispose();
        }
    }
}
