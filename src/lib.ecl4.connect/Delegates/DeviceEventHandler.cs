/*
 * Signature of UpDevice and DownDevice: the local address, the device IP and its type.
 */
using System.Net;
using lib.ecl4.connect.Models;

namespace lib.ecl4.connect.Delegates
{
    public delegate void DeviceEventHandler(NetworkAddress na, IPAddress ip, string type);
}
