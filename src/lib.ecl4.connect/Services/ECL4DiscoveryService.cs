/*
 * Tracks which local addresses are up, opens a UDP listener on each up address, and broadcasts a
 * fixed probe once a second so that controllers replying to it are recorded and reported through
 * UpDevice. Controllers that stop replying are reported through DownDevice. Addresses are
 * registered with AddObserver together with a port service that chooses the listening port. Up and
 * down changes reach Update either from AddObserver or from an INetControl's events. Initilize
 * must run before any other call, because it creates the observer list and starts the timer.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Timers;
using lib.ecl4.connect.Delegates;
using lib.ecl4.connect.Interfaces;
using lib.ecl4.connect.Models;
using Microsoft.Extensions.Logging;
using Timer = System.Timers.Timer;

#endregion

namespace lib.ecl4.connect.Services
{
    public class ECL4DiscoveryService : IDisposable, IInitilize<ECL4DiscoveryService>, INetObserver<ECL4DiscoveryService, IPortService>
    {
        public static readonly IPAddress SEND_BR = IPAddress.Broadcast;
        private const int SEND_PORT = 12345;
        private ILogger _logger;
        private IPortService _portService;
        private string _netCard;
        private UDPService _Udp;
        private Timer _timer;
        /// <summary>
        /// One entry per observed local address, matched by Address, each holding its own UDP
        /// listener and its list of controllers found through it.
        /// </summary>
        private List<NAEcl4Disc> _obcervers;
        private INetControl ncs;
        private IPEndPoint GetListenEP(NAEcl4Disc na)
        {
            return new IPEndPoint(na.Address, na.PortService.GetUdpPort());
        }
        public List<IPAddress> IPPool { get; } = new List<IPAddress>(10);
        private IPEndPoint sendEP { get; } = new IPEndPoint(SEND_BR, SEND_PORT);
        /// <summary>
        /// Fixed probe payload, sent to the broadcast address on SEND_PORT from every open
        /// listener.
        /// </summary>
        private readonly byte[] InitSequence = Encoding.ASCII.GetBytes("0123456789ab");


        public ECL4DiscoveryService Initilize(ILoggerFactory lf)
        {
            _logger = lf?.CreateLogger(GetType().FullName);
            _obcervers = new List<NAEcl4Disc>();

            _timer = new Timer();
            // TestIfDownDevices returns this, so each tick first marks silent controllers down and
            // then sends a new probe. System.Timers raises Elapsed on a thread pool thread.
            _timer.Elapsed += (s, e) => TestIfDownDevices().SendFindBroadcast();
            _timer.AutoReset = true;
            // Ticks are 1000 ms apart; CreateController also reads this value, so each
            // controller's MaxWaitConnection becomes 2000 ms.
            _timer.Interval = 1000;
            _timer.Start();

            return this;
        }

        public void Dispose()
        {
            if (ncs != null)
            {
                ncs.UpIPAdress -= Update;
                ncs.DownIPAdress -= Update;
            }
            foreach (var d in _obcervers)
            {
                d.Dispose();
            }
            _timer.Stop();
            _obcervers = null;
            _logger = null;
        }

        public ECL4DiscoveryService AddObserver(NetworkAddress na, IPortService portService)
        {
            lock (this)
            {
                // A second AddObserver for the same address keeps the first entry and its port
                // service, but still calls Update so the stored state follows na.
                if (!_obcervers.Any(o=>o.Address == na.Address))
                {
                    _obcervers.Add(new NAEcl4Disc{PortService = portService}.Clone(na));
                }
                Update(na);
            }
            return this;
        }

        public ECL4DiscoveryService RemoveObserver(NetworkAddress na)
        {
            // Entries are disposed before removal so that their UDP listeners are closed.
            _obcervers.Where(n => n.Address == na.Address).ToList().ForEach(n => n.Dispose());
            _obcervers.RemoveAll(n=>n.Address == na.Address);
            return this; 
        }

        public ECL4DiscoveryService SetNetControlService(INetControl nc)
        {
            ncs = nc;
            // Both events go to the same Update, which decides between start and stop from
            // na.IsUp.
            nc.UpIPAdress += Update;
            nc.DownIPAdress += Update;
            return this;
        }

        public event DeviceEventHandler UpDevice;
        public event DeviceEventHandler DownDevice;


        public void Update(NetworkAddress na)
        {
            // Events for addresses with no observer are ignored.
            var n = _obcervers.Where(w => w.Address == na.Address).FirstOrDefault();
            if(n == null)return;
            Update(n, na);
        }

        private void Update(NAEcl4Disc n, NetworkAddress na)
        {
            // Acts only on a change of state, so repeated up events do not reopen the listener.
            if(n.IsUp==na.IsUp) return;

            n.IsUp=na.IsUp;
            if (na.IsUp)
                StartEcl4Discovery(n);
            else
                StopEcl4Discovery(n);
        }

        private void StartEcl4Discovery(NAEcl4Disc na)
        {
            try
            {
                // Closing any existing listener first keeps at most one socket per observer.
                StopEcl4Discovery(na);
                // Listens on the adapter's own address, using a port from the observer's port
                // service; each datagram is handed on together with this observer.
                na.UDP = ECL4Factory.Instance
                    .GetUDPService(GetListenEP(na), (DData, RIpEndPoint) => OnDataRecieved(na, DData, RIpEndPoint));
            }
            catch (Exception e)
            {
                // On failure UDP stays null, so SendFindBroadcast skips this observer until it is
                // started again.
                _logger.LogInformation(e.Message);
            }
        }

        private void StopEcl4Discovery(NAEcl4Disc n)
        {
            if(n.UDP==null)return;
            n.UDP.Dispose();
            n.UDP=null;
        }
        private void OnDataRecieved(NAEcl4Disc na, byte[] DData, IPEndPoint recievedEP)
        {
            // The reply bytes are read as ASCII and trimmed, and the result becomes the
            // controller's Type.
            ControllerFound(na, recievedEP.Address,
                Encoding.ASCII.GetString(DData).Trim());
        }
        private void ControllerFound(NAEcl4Disc na, IPAddress ip, string type)
        {
            // Known controllers are kept per adapter, so one controller answering on two adapters
            // gets two entries.
            var e = na.KnownList.FirstOrDefault(k => k.Adress.Equals(ip));
            if (e == null) e = CreateController(na, ip, type);
            var time = DateTime.Now;

            // New controllers are created with IsUp false, so UpDevice fires on the first reply
            // and again after each down period. The timestamp is refreshed on every reply.
            if (!e.IsUp)
            {
                UpDevice(na,ip, type);
            }
            e.IsUp = true;
            e.LastConnetionDate = time;
        }

        private Ecl4Info CreateController(NAEcl4Disc na, IPAddress ip, string type)
        {
            // The MaxWaitConnection value is twice the timer interval, which is 2000 ms with the
            // 1000 ms tick.
            var controller = new Ecl4Info
            {
                Adress = ip,
                InterfaceId = na.InterfaceId,
                AdapterAdress = na.Address,
                Type = type,
                MaxWaitConnection = _timer.Interval * 2,
                IsUp = false
            };
            na.KnownList.Add(controller);
            return controller;
        }


        public ECL4DiscoveryService TestIfDownDevices()
        {
            // Pairs each known controller with its observer and materializes the list before any
            // flags change. A matching controller gets IsUp set to false, so DownDevice fires once
            // and the controller is skipped on later ticks.
            _obcervers
                .SelectMany(na => na.KnownList, (na, d) => new { na, d })
                .Where(w => w.d.NoConnection && w.d.IsUp)
                .ToList()
                .ForEach(o =>
                {
                    o.d.IsUp = false;
                    DownDevice(o.na, o.d.Adress, o.d.Type);
                });

            return this;
        }

        public void SendFindBroadcast()
        {
            // Only observers that are up and have an open listener send, and they send in
            // parallel.
            _obcervers.Where(w => w.IsUp && w.UDP != null).AsParallel()
                .ForAll(f =>
                {
                    f.UDP.SendData(sendEP, InitSequence);
                });
        }
    }
}
