/*
 * Caches CRM entity metadata in one bindable collection and queries CRM through a client that
 * callers must assign first. GetCrmServicesAsync fills the cache once with entity-level entries
 * for the customizable entities. It then upgrades a fixed set of common entities to full metadata
 * through GetCrmServicesEntityMetadataAsync, which fetches on demand and reports progress to the
 * injected logger. GetCrmEntityListAsync is separate and returns Guid values from a search.
 */
using Caliburn.Micro;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Tooling.Connector;
using Services.Interfaces;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading.Tasks;

namespace Services.Classes
{
    [Export(typeof(ICrmRepository))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class CrmRepository : ICrmRepository
    {
        private IUILogger UILogger;
        /// <summary>
        /// The single cache that every metadata method reads and writes. Callers get this same
        /// instance back, so later additions and upgrades show up in collections they already hold.
        /// </summary>
        private BindableCollection<EntityMetaDataItem> crmMetaData = new BindableCollection<EntityMetaDataItem>();

        [ImportingConstructor]
        public CrmRepository(IUILogger UILogger)
        {
            this.UILogger = UILogger;
        }

        private CrmServiceClient crmClient;
        public CrmServiceClient CrmClient
        {
            get
            {
                // Any CRM call made before a client is assigned throws here.
                if (crmClient == null)
                {
                    throw new NullReferenceException("Set CrmClient of CrmRepository first");
                }
                return crmClient;
            }
            set { crmClient = value; }
        }

        private List<Guid> crmEntityList;

        public async Task<BindableCollection<EntityMetaDataItem>> GetCrmServicesAsync()
        {
            // Filling happens only while the cache is empty; once it holds entries, calls return
            // it without contacting CRM.
            if (this.crmMetaData.Count == 0)
            {
                await Task.Run(async () =>
                {
                    // Keeps customizable entities only and sorts them by their first localized
                    // display label, falling back to the logical name when an entity has no
                    // labels.
                    foreach (EntityMetadata e in from w in CrmClient.GetAllEntityMetadata(true, Microsoft.Xrm.Sdk.Metadata.EntityFilters.Entity)
                                   where w.IsCustomizable.Value
                                   orderby (((Func<string>)
                                   (() =>
                                   {
                                       if (w.DisplayName.LocalizedLabels.Count > 0)
                                           return w.DisplayName.LocalizedLabels[0].Label;
                                       return w.LogicalName;
                                   }))()) ascending
                                   select w)
                    {
                        crmMetaData.Add(new EntityMetaDataItem { IsLoaded = false, EntityMetadata = e });
                    }
                    // load commonly used entities
                    List<string> list = new List<string>() { "account", "contact", "lead", "opportunity", "task", "email", "incident" };
                    // These are awaited one at a time. Each one already in the cache is completed
                    // in place, and any that was not among the customizable entities is appended.
                    foreach (string s in list)
                    {
                        await GetCrmServicesEntityMetadataAsync(s);
                    }

                });


            }
            return crmMetaData;

        }

        public async Task<EntityMetaDataItem> GetCrmServicesEntityMetadataAsync(string entityLogicalName)
        {
            return await Task.Run<EntityMetaDataItem>(() =>
            {

                // Three cases: with no entry, full metadata is fetched and a loaded entry is
                // appended; an entry with IsLoaded false is fetched and completed; a loaded entry
                // needs no CRM call. SingleOrDefault throws if two entries share the logical name.
                if (this.crmMetaData.SingleOrDefault(s => s.EntityMetadata.LogicalName == entityLogicalName) == null)
                {
                    // The detail is set before the message because only setting ProgressMessage
                    // raises the logger's change event, so handlers see both values.
                    this.UILogger.ProgressMessageDetail = $"Processing {entityLogicalName}";
                    this.UILogger.ProgressMessage = $"Currently loading {entityLogicalName}";
                    // meta data was not retrieved before
                    EntityMetadata metadata = CrmClient.GetEntityMetadata(entityLogicalName, Microsoft.Xrm.Sdk.Metadata.EntityFilters.All);
                    crmMetaData.Add(new EntityMetaDataItem { IsLoaded = true, EntityMetadata = metadata });
                }
                else if (this.crmMetaData.SingleOrDefault(s => s.IsLoaded == false && s.EntityMetadata.LogicalName == entityLogicalName) != null)
                {
                    // meta data was retrieved before, but not all meta data was retrieved
                    this.UILogger.ProgressMessageDetail = $"Processing {entityLogicalName}";
                    this.UILogger.ProgressMessage = $"Currently loading {entityLogicalName}";
                    EntityMetadata metadata = CrmClient.GetEntityMetadata(entityLogicalName, Microsoft.Xrm.Sdk.Metadata.EntityFilters.All);
                    EntityMetaDataItem single = this.crmMetaData.SingleOrDefault(s => s.EntityMetadata.LogicalName == entityLogicalName);
                    // Updating the existing object, rather than replacing it, keeps references
                    // that callers already hold pointing at the full metadata.
                    single.EntityMetadata = metadata;
                    single.IsLoaded = true;

                }
                return this.crmMetaData.SingleOrDefault(s => s.EntityMetadata.LogicalName == entityLogicalName);
            });

        }

        /// <summary>
        /// Returns the cache as it stands without loading anything, so it stays empty until
        /// GetCrmServicesAsync has run.
        /// </summary>
        public async Task<BindableCollection<EntityMetaDataItem>> GetCrmServicesAllEntitiesAsync()
        {
            return this.crmMetaData;

        }

        public async Task<List<Guid>> GetCrmEntityListAsync(string entityLogicalName, string attributeLogicalName, Dictionary<string, string> searchParameters)
        {
            this.crmEntityList = await Task.Run<List<Guid>>(() =>
            {

                CrmServiceClient.LogicalSearchOperator logicalSearchOperator = CrmServiceClient.LogicalSearchOperator.And;
                Dictionary<string, Dictionary<string, object>> rows = CrmClient.GetEntityDataBySearchParams(entityLogicalName,
                    searchParameters,
                    logicalSearchOperator,
                    new List<string>() { attributeLogicalName },
                    default(Guid));
                List<Guid> myEntityList = new List<Guid>();

                if (rows != null)
                {
                    foreach (Dictionary<string, object> dictionary in rows.Values)
                    {
                        if (dictionary.ContainsKey(attributeLogicalName))
                        {

                            // Search parameters are combined with AND and only this attribute is
                            // requested. Rows lacking it are skipped, and a value that is not a
                            // Guid makes this cast throw.
                            myEntityList.Add((Guid)dictionary[attributeLogicalName]);

                        }
                    }
                }

                return myEntityList;
            });
            return this.crmEntityList;
        }

    }
}
