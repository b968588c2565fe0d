/*
 * Two-step construction: Initilize takes a logger factory and returns the object.
 */
using Microsoft.Extensions.Logging;

namespace lib.ecl4.connect.Interfaces
{
    public interface IInitilize<T>
    {
        T Initilize(ILoggerFactory lf);
    }
}
