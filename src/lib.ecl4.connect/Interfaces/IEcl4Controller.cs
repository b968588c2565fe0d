/*
 * The surface the application drives. Events report adapter, address and device changes and DHCP
 * assignments. StartDhcp serves one address from a pool, the ECL4 calls start and stop probing per
 * address, and IsNormUI checks a host's web page.
 */
using System.Net;
using lib.ecl4.connect.Delegates;
using lib.ecl4.connect.Models;

namespace lib.ecl4.connect.Interfaces
{
    public interface IEcl4Controller
    {
        event AdapterHandler UpAdapter;
        event AdapterHandler DownAdapter;
        event IPAdressHandler UpIPAdress;
        event IPAdressHandler DownIPAdress;
        event DeviceEventHandler UpDevice;
        event DeviceEventHandler DownDevice;
        event AssignedEventHandler AssignedIP;
        void StartNetworkDiscovery(int interval);
        void StartDhcp(NetworkAddress na, IDhcpPool pool);
        void StartEcl4Discovery(NetworkAddress na);
        void StopEcl4Discovery(NetworkAddress na);
        NetworkAddress[] GetNetworkAdresses();
        bool IsNormUI(IPAddress ip);
    }
}
