/*
 * Ties the network control, DHCP and device discovery services together behind one controller.
 * Initilize gets all three from the factory, hands the same network control service to the other
 * two, and re-raises their events as its own. Callers then start network discovery, DHCP or device
 * discovery per address through this controller. IsNormUI polls a device's web page over HTTP.
 * Initilize must run before any other member, because every service field is set there.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using lib.ecl4.connect.Delegates;
using lib.ecl4.connect.Interfaces;
using lib.ecl4.connect.Models;
using lib.ecl4.connect.Services;
using Microsoft.Extensions.Logging;

namespace lib.ecl4.connect.Services
{
    internal class Ecl4Controller : IEcl4Controller, IDisposable, IInitilize<Ecl4Controller>
    {
        private const int UI_ATTEMPTS = 30; // about 30 s while the device refuses connections
        private ILogger _logger;
        private INetControl _ncs; //Network Control Service,
        private DHCPService _dhcp;
        private ECL4DiscoveryService _ecl4dis;
        public event AdapterHandler UpAdapter;
        public event AdapterHandler DownAdapter;
        public event IPAdressHandler UpIPAdress;
        public event IPAdressHandler DownIPAdress;
        public event DeviceEventHandler UpDevice;
        public event DeviceEventHandler DownDevice;
        public event AssignedEventHandler AssignedIP;

        /// <summary>
        /// Pushes an address change to both DHCP and discovery; DHCP ignores addresses it isn't
        /// observing.
        /// </summary>
        public void UpdateNetworkAdress(NetworkAddress na)
        {
            _dhcp.Update(na);
            _ecl4dis.Update(na);
        }
        public void Dispose()
        {
            _dhcp.Dispose();
            _ecl4dis.Dispose();
            _ncs.Dispose();
        }
        public Ecl4Controller Initilize(ILoggerFactory lf)
        {
            // A null factory leaves the logger null.
            _logger = lf?.CreateLogger(GetType().FullName);
            var factory = ECL4Factory.Instance;
            _ncs = factory.GetNetControlService();
            _dhcp = factory.GetDHCPService(_ncs);
            _ecl4dis = factory.GetECL4Service(_ncs);

            // Each forwarding lambda checks for subscribers, so the controller's events may be
            // left unsubscribed.
            _ncs.UpAdapter += (na) => UpAdapter?.Invoke(na);
            _ncs.DownAdapter += (na) => DownAdapter?.Invoke(na);
            _ncs.UpIPAdress += nip => UpIPAdress?.Invoke(nip);
            _ncs.DownIPAdress += nip => DownIPAdress?.Invoke(nip);
            _dhcp.Assigned += (na,ip,MacId)=>AssignedIP?.Invoke(na,ip,MacId);
            _ecl4dis.UpDevice += (na, ip, type) => UpDevice?.Invoke(na, ip, type);
            _ecl4dis.DownDevice += (na, ip, type) => DownDevice?.Invoke(na, ip, type);
            return this;
        }
        public void StartNetworkDiscovery(int interval) {
            _ncs.StartNetworkDiscovery(interval);
        }
        public void StartDhcp(NetworkAddress na, IDhcpPool pool)
        {
            _dhcp.AddObserver(na, pool);
        }
        public void StartEcl4Discovery(NetworkAddress na)
        {
            _ecl4dis?.AddObserver(na, ECL4Factory.Instance.PortService);
        }
        public void StopEcl4Discovery(NetworkAddress na)
        {
            _ecl4dis?.RemoveObserver(na);
        }
        public NetworkAddress[] GetNetworkAdresses()
        {
           return _ncs.GetNetworkAddresses();
        }

        public bool IsNormUI(IPAddress ip){
            bool cRunning = true;
            int attempts = 0;
            while (cRunning && attempts < UI_ATTEMPTS)
            {
                try
                {
                    HttpWebRequest request = (HttpWebRequest)
                        WebRequest.Create(new Uri($"http://{ip}"));
                    request.Method = "GET";
                    using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                    {
                        cRunning = false;
                        if (response.StatusCode != HttpStatusCode.OK)
                            return false;

                        using (var sr = new System.IO.StreamReader(response.GetResponseStream()))
                            return sr.ReadToEnd().Contains("<title>Dorrevia</title>");   
                    }
                }
                catch (WebException ex) when (ex.Status == WebExceptionStatus.ProtocolError)
                {
                    // WebRequest throws for error status codes; closing the attached response
                    // releases it before returning false.
                    ex.Response.Close();
                    return false;
                }
                catch
                {
                    // Any other failure, such as a refused connection, counts as one attempt and
                    // waits a second before the next.
                    _logger.LogDebug($"[{attempts}]try to connect {ip}");
                    attempts++;
                    Thread.Sleep(1000);
                }
            }
            return false;
        }

    }
}
