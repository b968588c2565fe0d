/*
 * Picks a UDP port in the range from PortMin up to, but not including, PortMax that no active UDP
 * listener uses, by scanning the sorted ports in use for the first gap.
 */
#region using

using System;
using System.Linq;
using System.Net.NetworkInformation;
using lib.ecl4.connect.Interfaces;
using Microsoft.Extensions.Logging;

#endregion

namespace lib.ecl4.connect.Services
{
    public class PortService : IInitilize<PortService>, IPortService
    {
        private ILogger _logger;
        private Random _rnd;

        /// <summary>
        /// Sets or gets the upper limit of the TCP/IP port.
        /// </summary>
        public int PortMax { get; set; } = 65534;

        /// <summary>
        /// Sets or gets the lower limit of the TCP/IP port.
        /// </summary>
        public int PortMin { get; set; } = 50000;

        public PortService Initilize(ILoggerFactory lf)
        {
            _logger = lf?.CreateLogger(GetType().FullName);
            _rnd = new Random();
            return this;
        }

        public int GetUdpPort()
        {
            var ports = IPGlobalProperties.GetIPGlobalProperties()
                .GetActiveUdpListeners()
                .Select(s => s.Port)
                .Where(w => w >= PortMin && w < PortMax)
                .OrderBy(o => o)
                .ToList();

            // If PortMin itself is free it is returned at once; for example, with no listeners in
            // range the result is 50000.
            if (ports.Count == 0 || ports[0] != PortMin)
            {
                return PortMin;
            }

            // Example: listeners on 50000, 50001 and 50003 give a gap after 50001, so the result
            // is 50002.
            for (var n = 1; n < ports.Count; n++)
            {
                if (ports[n] - ports[n - 1] > 1)
                    return ports[n - 1] + 1;
            }

            // If the used ports run without a gap from PortMin, the port after the last one is
            // returned if it stays below PortMax; listeners on 50000 to 50010 give 50011.
            if (PortMax - ports.Last() > 1)
                return ports.Last() + 1;
            throw new Exception("no ports");
        }
    }
}
