/*
 * Exported data provider for party-list attributes that points the single party at the reference
 * record itself.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Newtonsoft.Json;
using PluginContract;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Tooling.Connector;
using System.ComponentModel.Composition.Hosting;
using Services.Interfaces;

namespace DataProvider
{
    [DataProviderMetadata(typeof(IDataProviderMetadata), "Sets the party id", "Use this data provider to set the party id for email or appointment. set configuration to 'ownerid', for from field", AttributeTypeCode.PartyList)]
    [InheritedExport]
    public class SetPartyId : Base, IDataProvider
    {

        object IDataProvider.GetData(string configuration)
        {
            return null;
        }

        public Dictionary<string, CrmDataTypeWrapper> GetDictionary(string configuration, Dictionary<string, CrmDataTypeWrapper> currentData)
        {
            var dictionary = new Dictionary<string, CrmDataTypeWrapper>();
            if (refData != null)
            {
                // A party list is sent as a collection of activityparty entities. This one holds
                // one entry whose partyid references the reference record by its logical name and
                // id.
                var entity = new Entity("activityparty");
                entity["partyid"] = new EntityReference(this.refData.EntityLogicalName, this.refData.EntityId);
                var collection = new EntityCollection();
                collection.Entities.Add(entity);
                // Wrapped as CrmFieldType.Raw because the value is a whole EntityCollection rather
                // than a single id. Without reference data the dictionary stays empty.
                dictionary.Add(this.attributeName, new CrmDataTypeWrapper(collection, CrmFieldType.Raw));
            }
            return dictionary;
        }
    }
}
