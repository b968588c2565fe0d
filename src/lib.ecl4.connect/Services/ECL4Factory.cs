/*
 * Process-wide singleton that builds the library's services, each given the logger factory last
 * passed to Set. Set must come first, because every getter reads _lf at call time; without it,
 * services receive a null factory. PortService is built once and cached, so all callers share its
 * settings such as PortMin. Every other getter returns a new object per call. The discovery and
 * DHCP services are also bound to the given INetControl.
 */
#region using

using System;
using System.Net;
using lib.ecl4.connect.Interfaces;
using Microsoft.Extensions.Logging;

#endregion

namespace lib.ecl4.connect.Services
{
    public class ECL4Factory
    {
        public static ECL4Factory Instance { get; } = new ECL4Factory();
        private ILoggerFactory _lf;
        private PortService _portService;

        private ECL4Factory()
        {
        }

        public ECL4Factory Set(ILoggerFactory lf)
        {
            _lf = lf;
            return this;
        }

        public PortService PortService
        {
            get
            {
                return _portService ?? (_portService = new PortService().Initilize(_lf));
            }
        }

        public IEcl4Controller GetEcl4Controller()
        {
            return new Ecl4Controller().Initilize(_lf);
        }

        public INetControl GetNetControlService()
        {
            return new NetControlService().Initilize(_lf);
        }

        internal DHCPService GetDHCPService(INetControl nc)
        {
            return new DHCPService().Initilize(_lf).SetNetControlService(nc);
        }

        public ECL4DiscoveryService GetECL4Service(INetControl nc)
        {
            return new ECL4DiscoveryService().Initilize(_lf).SetNetControlService(nc);
        }

        public UDPService GetUDPService(IPEndPoint listen, Action<byte[], IPEndPoint> callback)
        {
            return new UDPService().Initilize(_lf).Listen(listen, callback);
        }
    }
}
