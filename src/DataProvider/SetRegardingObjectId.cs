/*
 * Exported data provider that points a lookup at the reference record, using the configuration
 * string as the target entity's logical name.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using PluginContract;

using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Tooling.Connector;
namespace DataProvider
{
    [DataProviderMetadata(typeof(IDataProviderMetadata), "Sets the regarding object id", "Use this data provider to set the regarding object id. Specify the entity logical name from the parent record as a parameter. Sample: account, or new_project", AttributeTypeCode.Lookup)]
    [InheritedExport]
    public class SetRegardingObjectId : Base, IDataProvider
    {

        object IDataProvider.GetData(string configuration)
        {
            return null;
        }

        public Dictionary<string, CrmDataTypeWrapper> GetDictionary(string configuration, Dictionary<string, CrmDataTypeWrapper> currentData)
        {
            var dictionary = new Dictionary<string, CrmDataTypeWrapper>();
            // Without reference data the result is an empty dictionary.
            if (refData != null)
            {
                // Only the id comes from the reference record. The entity name is taken from
                // configuration as given, e.g. "account", and is not compared with
                // refData.EntityLogicalName.
                dictionary.Add(this.attributeName, new CrmDataTypeWrapper(this.refData.EntityId, CrmFieldType.Lookup, configuration));
            }
            return dictionary;
        }
    }
}
