/*
 * Signature for UpIPAdress and DownIPAdress, carrying the NetworkAddress that changed.
 */
using lib.ecl4.connect.Models;

namespace lib.ecl4.connect.Delegates
{
    public delegate void IPAdressHandler(NetworkAddress na);
}
