#region using

using System;
using System.Collections.Generic;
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
            var ip = new List<int>(IPGlobalProperties.GetIPGlobalProperties()
                .GetActiveUdpListeners()
                .Select(s => s.Port)
                .Where(w => w >= PortMin && w < PortMax)
                .OrderBy(o => o)
                .ToList());

            if (ip.Count == 0 || ip[0] != PortMin)
            {
                return PortMin;
            }

            for (var n = 1; n < ip.Count; n++)
            {
                if (ip[n] - ip[n - 1] > 1)
                    return ip[n - 1] + 1;
            }

            if (PortMax - ip.Last() > 1)
                return ip.Last() + 1;
            throw new Exception("no ports");
        }
    }
}
