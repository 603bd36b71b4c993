/*
 * Fetches the address list from the api/addresses endpoint of the demo-data service once and
 * caches it. Later calls return the cached list while it holds any entries. The base address comes
 * from the DemoDataUrl setting or a default.
 */
using Newtonsoft.Json;
using Services.Interfaces;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Net.Http;
using System.Threading.Tasks;


namespace Services.Classes
{
    [Export(typeof(IDataRepository))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class DataRepository : IDataRepository
    {
        List<Address> addresses = new List<Address>();
        private Uri ClientBaseAddress { set; get; }

        public DataRepository() : this(System.Configuration.ConfigurationManager.AppSettings["DemoDataUrl"] ?? "https://demodata.example/")
        {
        }

        public DataRepository(string uri)
        {
            this.ClientBaseAddress = new Uri(uri);
        }

        public async Task<IEnumerable<Address>> LoadAddressesAsync()
        {

            // An empty response leaves the cache empty, so the next call requests the list again.
            if (addresses.Count == 0)
            {
                using (HttpClient client = new HttpClient())
                {
                    // ConfigureAwait(false) keeps the continuations off the caller's
                    // synchronization context.
                    HttpResponseMessage response = await client.GetAsync(new Uri(ClientBaseAddress, "api/addresses")).ConfigureAwait(false);

                    String responseData = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    List<Address> loadedAddresses = JsonConvert.DeserializeObject<List<Address>>(responseData);
                    // A body of JSON null makes AddRange throw.
                    addresses = new List<Address>();
                    addresses.AddRange(loadedAddresses);
                   
                }
                
            }
            return addresses;

        }

    }
}
