/*
 * Disposable watcher of local adapters and addresses: up and down events, a snapshot of current
 * addresses, and a discovery start that returns itself.
 */
using System;
using lib.ecl4.connect.Delegates;
using lib.ecl4.connect.Models;

namespace lib.ecl4.connect.Interfaces
{
    public interface INetControl : IDisposable
    {
        event AdapterHandler UpAdapter;
        event AdapterHandler DownAdapter;
        event IPAdressHandler UpIPAdress;
        event IPAdressHandler DownIPAdress;
        NetworkAddress[] GetNetworkAddresses();
        INetControl StartNetworkDiscovery(int interval);
    }
}
