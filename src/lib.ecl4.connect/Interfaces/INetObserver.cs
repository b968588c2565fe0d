/*
 * Services attached per NetworkAddress; the add, remove and set calls return T.
 */
using lib.ecl4.connect.Models;

namespace lib.ecl4.connect.Interfaces
{
    public interface INetObserver<T, TParam>
    {
        T AddObserver(NetworkAddress na, TParam param);
        T RemoveObserver(NetworkAddress na);
        T SetNetControlService(INetControl nc);
        void Update(NetworkAddress na);
    }
}
