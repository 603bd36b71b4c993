/*
 * Exported data provider for party-list attributes that sets the single party to the owner of the
 * reference record. On every call it reads that owner from the server through the injected
 * repository. It then wraps the owner as a one-entry activityparty collection.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Newtonsoft.Json;
using PluginContract;
using Services.Interfaces;

using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Tooling.Connector;
namespace DataProvider
{
    [DataProviderMetadata(typeof(IDataProviderMetadata), "Sets the party id to ownerid from parent record", "Use this data provider to set the party id for email or appointment to the owner id of parent record.", AttributeTypeCode.PartyList)]
    [InheritedExport]
    public class SetPartyIdOwnerId : Base, IDataProvider
    {
        private CompositionContainer CompositionContainer { get; set; }
        private ICrmRepository CrmRepository { get; set; }
        [ImportingConstructor]
        public SetPartyIdOwnerId(CompositionContainer compositionContainer, ICrmRepository crmRepository)
        {
            CompositionContainer = compositionContainer;
            CrmRepository = crmRepository;
        }

        object IDataProvider.GetData(string configuration)
        {
            return null;
        }

        public Dictionary<string, CrmDataTypeWrapper> GetDictionary(string configuration, Dictionary<string, CrmDataTypeWrapper> currentData)
        {
            var dictionary = new Dictionary<string, CrmDataTypeWrapper>();
            // Without reference data no request is made and an empty dictionary is returned.
            if (refData != null)
            {
                var attributes = new List<string>() { "ownerid" };
                // Only the ownerid column is requested, one round trip per call, and its value is
                // read as an EntityReference.
                EntityReference owner = CrmRepository.CrmClient.GetEntityDataById(this.refData.EntityLogicalName, this.refData.EntityId, attributes)["ownerid"] as EntityReference;

                var entity = new Entity("activityparty");
                // The owner's own logical name is kept, so the party is a user or a team depending
                // on what owns the record.
                entity["partyid"] = new EntityReference(owner.LogicalName, owner.Id);
                var collection = new EntityCollection();
                collection.Entities.Add(entity);
                // Wrapped as Raw because the value is a whole entity collection; keyed by
                // attributeName.
                dictionary.Add(this.attributeName, new CrmDataTypeWrapper(collection, CrmFieldType.Raw));
            }
            return dictionary;
        }
    }
}
