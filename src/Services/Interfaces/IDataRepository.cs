/*
 * Declares loading of the address list, which the implementation caches.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Services.Interfaces
{
    public interface IDataRepository
    {
        Task<IEnumerable<Address>> LoadAddressesAsync();
    }
}
