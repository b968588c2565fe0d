/*
 * Polls the machine's network interfaces and keeps dictionaries of adapters and addresses, raising
 * events when they appear or disappear. Polling runs on demand in GetNetworkAdapters and
 * GetNetworkAddresses(), or periodically once StartNetworkDiscovery starts the timer. Each pass
 * stamps every entry it sees with one shared timestamp, so entries left with an older stamp are
 * the ones that vanished and get their Down event. Entries are never removed: a vanished one stays
 * marked down and comes back up if it is seen again. The lookups by id or ip read stored state
 * without polling.
 */
#region

using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.NetworkInformation;
using System.Timers;
using lib.ecl4.connect.Delegates;
using lib.ecl4.connect.Enums;
using lib.ecl4.connect.Interfaces;
using lib.ecl4.connect.Models;
using Microsoft.Extensions.Logging;

#endregion

namespace lib.ecl4.connect.Services
{
    public class NetControlService : INetControl, IDisposable, IInitilize<NetControlService>
    {
        private ILogger _logger;
        private Timer _timer = new Timer();
        /// <summary>
        /// Keyed by the interface Id.
        /// </summary>
        ConcurrentDictionary<string, NetworkAdapter> _networkAdapters = new ConcurrentDictionary<string, NetworkAdapter>();
        /// <summary>
        /// Keyed by the address text, so one IP reported by two adapters shares a single entry.
        /// </summary>
        ConcurrentDictionary<string, NetworkAddress> _networkIPAdresses = new ConcurrentDictionary<string, NetworkAddress>();

        public event AdapterHandler UpAdapter;
        public event AdapterHandler DownAdapter;
        public event IPAdressHandler UpIPAdress;
        public event IPAdressHandler DownIPAdress;

        public NetControlService Initilize(ILoggerFactory lf)
        {
            _logger = lf?.CreateLogger(GetType().FullName);
            return this;
        }
        public NetworkAdapter[] GetNetworkAdapters()
        {
            // Polls first, so the result reflects the interfaces present right now.
            UpdateNA();
            return _networkAdapters.Values.ToArray(); 
        }
       
        public NetworkAdapter GetNetworkAdapter(string interfaceId)
        {
            if (!_networkAdapters.ContainsKey(interfaceId)) return null;
            return _networkAdapters[interfaceId];
        }

        public NetworkAddress[] GetNetworkAddresses()
        {
            UpdateNA();
            return _networkIPAdresses.Values.ToArray();
        }

        public NetworkAddress[] GetNetworkAddresses(string interfaceId)
        {
            // Filters the stored addresses without polling.
            return _networkIPAdresses.Values.Where(w => w.InterfaceId == interfaceId).ToArray();
        }
        
        public NetworkAddress GetNetworkAddress(string ip)
        {
            if(!_networkIPAdresses.TryGetValue(ip, out NetworkAddress n)) return null;
            return n;
        }
        public void Dispose()
        {
           DisposeTimer();
        }

        public INetControl StartNetworkDiscovery(int interval)
        {
            StartTimer(interval, (o,e) => UpdateNA());
            return this;
        }

        public NetControlService StopNetworkDiscovery() 
        {
            StopTimer();
            return this;
        }
        private void UpdateNA()
        {
            var networkAdapters = NetworkDiscovery();
            var lud = DateTime.Now;

            // New adapters are stored with Status Down, so the next step sees a change to Up and
            // raises UpAdapter for them.
            networkAdapters.Where(na=>!_networkAdapters.ContainsKey(na.Id)).AsParallel()
                .ForAll(na =>
                {
                    _networkAdapters[na.Id] = new NetworkAdapter
                    {
                        Id = na.Id,
                        Status = OperationalStatus.Down,
                        AdapterName = na.AdapterName,
                        InterfaceName = na.InterfaceName,
                        InterfaceType = na.InterfaceType
                    };
                });

            networkAdapters.AsParallel()
                .ForAll(na =>
                {
                    var a = _networkAdapters[na.Id];
                    // NetworkDiscovery returns only adapters that are up, so every listed adapter
                    // ends as Up. UpAdapter receives the freshly discovered object, not the stored
                    // one.
                    if (na.Status != a.Status && na.Status == OperationalStatus.Up)
                        UpAdapter(na);

                    a.Status = na.Status;
                    a.IsDHCP = na.IsDHCP;
                    a.LastUpdateDate = lud;

                });

            // Adapters missing from this pass still carry an older stamp. They are re-stamped, and
            // an adapter that was Up raises DownAdapter once and is set to Down.
            _networkAdapters.Values.Where(w => w.LastUpdateDate != lud).AsParallel()
                .ForAll(f =>
                {
                    f.LastUpdateDate = lud;
                    if (f.Status != OperationalStatus.Up) return;
                    DownAdapter(f);
                    f.Status = OperationalStatus.Down;
                });



            // Only addresses of adapters listed in this pass are passed on, so addresses of an
            // adapter that went down get DownIPAdress.
            UpdateIP(networkAdapters.SelectMany(na => na.Addresses).ToArray());
        }

        private NetworkAdapter[] NetworkDiscovery()
        {
            // Skips loopback and tunnel interfaces, interfaces not operationally up, and
            // interfaces without IPv4 support.
            return NetworkInterface.GetAllNetworkInterfaces()

                .Where(a => a.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Where(a => a.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                .Where(a => a.OperationalStatus == OperationalStatus.Up)
                .Where( a => a.Supports(NetworkInterfaceComponent.IPv4))
                .Select(a => new NetworkAdapter
                {
                    Id = a.Id,
                    AdapterName = a.Description,
                    InterfaceName = a.Name,
                    Status = a.OperationalStatus,
                    InterfaceType = a.NetworkInterfaceType,
                    IsDHCP = a.GetIPProperties()?.GetIPv4Properties()?.IsDhcpEnabled,
                    Addresses = IPAddressDiscovery(a.GetIPProperties().UnicastAddresses, a.Id),
                    NetworkCategory = NetworkCategory.Unknown
                }).ToArray();
        }

        private System.Collections.Generic.IEnumerable<NetworkAddress> IPAddressDiscovery(
            UnicastIPAddressInformationCollection unicastAddresses, string interfaceId)
        {
            if (unicastAddresses == null) return null;

            // Keeps only addresses whose prefix origin is DHCP or Manual, which drops well-known,
            // router-advertised and other origins.
            return unicastAddresses
                .Select(uni => new NetworkAddress
                {
                    Address = uni.Address,
                    Mask = uni.IPv4Mask,
                    Type = uni.PrefixOrigin,
                    InterfaceId = interfaceId
                })
                .Where(w => w.Type == PrefixOrigin.Dhcp ||
                            w.Type == PrefixOrigin.Manual)
                .ToList();
        }
        private void UpdateIP(NetworkAddress[] nip)
        {
            var lud = DateTime.Now;

            var newAddresses = nip
                .Select(na=>new {na, ip = na.Address.ToString()})
                .Where(o => !_networkIPAdresses.ContainsKey(o.ip));
            if (newAddresses != null)
            {
                newAddresses.AsParallel()
                    .ForAll(o =>
                    {
                        // TryAdd keeps the first entry if the same address appears twice in nip,
                        // and new entries start with IsUp false.
                        _networkIPAdresses.TryAdd(o.ip,
                            new NetworkAddress {Address = o.na.Address, Mask = o.na.Mask, Type = o.na.Type, InterfaceId = o.na.InterfaceId, IsUp = false});
                    });
            }

            nip.AsParallel()
                .ForAll(na =>
                {
                    // Every address in nip is in the dictionary after the previous step. The stamp
                    // is set first, and UpIPAdress fires only on the change from not up to up.
                    var a = _networkIPAdresses[na.Address.ToString()];
                    a.LastUpdateDate = lud;
                    if (a.IsUp) return;
                    a.IsUp = true;
                    UpIPAdress(a);
                });
            
            // Uses the same stamping rule as adapters: an unseen address that was up is marked
            // down and DownIPAdress is raised once.
            _networkIPAdresses.Values.Where(w => w.LastUpdateDate != lud).AsParallel()
                .ForAll(n =>
                {
                    n.LastUpdateDate = lud;
                    if (!n.IsUp) return;
                    n.IsUp = false;
                    DownIPAdress(n);
                });
        }

       
        private void StartTimer(int interval, ElapsedEventHandler elapsed)
        {
            // Stops a running timer before applying the new interval and restarting.
            if (_timer.Enabled) StopTimer();
            _timer.Elapsed += elapsed;
            _timer.AutoReset = true;
            _timer.Interval = interval;
            _timer.Start();
        }

        private void StopTimer()
        {
            _timer?.Stop();
        }

        private void DisposeTimer()
        {
            _timer?.Stop();
            _timer?.Dispose();
        }
    }
}
