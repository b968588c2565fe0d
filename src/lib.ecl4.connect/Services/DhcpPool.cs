/*
 * Hands out IPv4 addresses one after another from a range, using ip2uint to turn them into
 * unsigned numbers it can step through and check against the bounds. DhcpPool remembers the last
 * address it gave and asks its first range entry for the next one. When the range is used up, it
 * returns null once and then starts again from the start address.
 */
using System.Collections.Generic;
using System.Net;
using lib.ecl4.connect.Helpers;
using lib.ecl4.connect.Interfaces;
namespace lib.ecl4.connect.Services
{
    public class DhcpPool : IDhcpPool
    {
        List<DhcpPoolEntry> entries = new List<DhcpPoolEntry>();
        public DhcpPool(IPAddress start, IPAddress stop = null, IPAddress mask = null)
        {
            AddPool(start, stop, mask);
        }
        private IPAddress currentIP;

        public IPAddress GetNextIP()
        {
            return currentIP = GetNextIP(currentIP);
        }
        void AddPool(IPAddress start, IPAddress stop = null, IPAddress mask = null)
        {
            entries.Add(new DhcpPoolEntry(start, stop, mask));
        }
        private IPAddress GetNextIP(IPAddress ip)
        {
            return entries[0].GetNext(ip);
        }
    }
    internal class DhcpPoolEntry
    {
        private static readonly IPAddress DefaultMask = IPAddress.Parse("255.255.255.000");
        public DhcpPoolEntry(IPAddress start, IPAddress stop, IPAddress mask)
        {
            _startval = start.ip2uint();
            if (stop != null)
            {
                _stopval = stop.ip2uint();
                return;
            }
            uint mval = (mask ?? DefaultMask).ip2uint();
            _stopval = (_startval & mval) + ~mval;
        }
        uint _startval;
        uint _stopval;
        public IPAddress Start
        {
            get
            {
                return _Start ?? (_Start = _startval.uint2ip());
            }
        }
        IPAddress _Start;
        /// <summary>
        /// The stored stop is exclusive, so this reports the last address GetNext can return.
        /// </summary>
        public IPAddress Stop
        {
            get
            {
                return _Stop ?? (_Stop = (_stopval-1).uint2ip());
            }
        }
        IPAddress _Stop;
        internal IPAddress GetNext(IPAddress ip)
        {
            // Null means start over from the beginning. A value below start, or at or past stop,
            // gives null.
            uint v = ip == null ? _startval : ip.ip2uint() + 1;
            if (v < _startval || v >= _stopval) return null;
            return v.uint2ip();
        }
    }
}
