/*
 * Supplies a UDP port number; the tests expect the lowest free one.
 */
namespace lib.ecl4.connect.Interfaces
{
    public interface IPortService
    {
        int GetUdpPort();
    }
}
