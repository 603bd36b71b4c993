/*
 * Exported data provider for owner attributes that copies ownerid from the reference record into
 * the current attribute.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using PluginContract;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Tooling.Connector;
using Services.Interfaces;
namespace DataProvider
{
    [DataProviderMetadata(typeof(IDataProviderMetadata), "Set to Parent Owner", "Use this data provider to set ownerid to parent owner", AttributeTypeCode.Owner)]
    [InheritedExport]
    public class SetParentOwner : Base, IDataProvider
    {
        private Random random = new Random();

        object IDataProvider.GetData(string configuration)
        {
            return null;
        }

        public Dictionary<string, CrmDataTypeWrapper> GetDictionary(string configuration, Dictionary<string, CrmDataTypeWrapper> currentData)
        {
            var dictionary = new Dictionary<string, CrmDataTypeWrapper>();

            // Returns an empty dictionary when there is no reference data or it has no ownerid
            // column.
            if (refData != null)
            {
                if (refData.Columns.ContainsKey("ownerid"))
                {
                    // The column value is turned into text and parsed, so its string form must be
                    // a GUID or Guid.Parse throws. The lookup is always typed as systemuser.
                    var ownerguid = Guid.Parse(refData.Columns["ownerid"].Value.ToString());
                    dictionary.Add(this.attributeName, new CrmDataTypeWrapper(ownerguid, CrmFieldType.Lookup, "systemuser"));
                }
            }


            return dictionary;
        }
    }
}
