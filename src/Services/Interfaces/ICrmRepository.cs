/*
 * Declares CRM access: a client that must be set before any call, metadata lookups sharing one
 * cached collection, and a search returning the Guid values of one attribute.
 */
using Caliburn.Micro;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Tooling.Connector;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Services.Interfaces
{
    public interface ICrmRepository
    {
        CrmServiceClient CrmClient { get; set; }
        Task<BindableCollection<EntityMetaDataItem>> GetCrmServicesAsync();
        /// <summary>
        /// Returns the cache as it stands; it does not load metadata.
        /// </summary>
        Task<BindableCollection<EntityMetaDataItem>> GetCrmServicesAllEntitiesAsync();
        Task<EntityMetaDataItem> GetCrmServicesEntityMetadataAsync(string entityLogicalName);
        Task<List<Guid>> GetCrmEntityListAsync(string entityLogicalName,
                                                           string attributeLogicalName,
                                                           Dictionary<string, string> searchParameters);
    }
}
