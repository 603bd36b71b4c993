/*
 * Copies the entity id held in refData into a customer lookup that targets account or contact
 * according to refData's logical name.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xrm.Tooling.Connector;
using PluginContract;

using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Metadata;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using Services.Interfaces;

namespace DataProvider
{
    [DataProviderMetadataAttribute(typeof(IDataProviderMetadata), "Sets the parent account", "Use this data provider to set the parent account or contact. Works only with parentaccountid and parentcustomerid.", new AttributeTypeCode[] { AttributeTypeCode.Customer, AttributeTypeCode.Lookup })]
    [InheritedExport]
    public class SetParentAccount : Base, IDataProvider
    {

        Object IDataProvider.GetData(string configuration)
        {
            return null;
        }
        public Dictionary<string, Microsoft.Xrm.Tooling.Connector.CrmDataTypeWrapper> GetDictionary(string configuration, Dictionary<string, CrmDataTypeWrapper> currentData)
        {
            var returnValue = new Dictionary<string, CrmDataTypeWrapper> { };

            if (!string.IsNullOrEmpty(configuration))
            {
                // A non-empty configuration replaces attributeName itself, so the lookup is stored
                // under the configured attribute name instead.
                attributeName = configuration;
            }

            // With no refData, or refData for any entity other than account or contact, the
            // dictionary comes back empty; both accepted kinds are written as Customer lookups.
            if (refData != null)
            {
                if (refData.EntityLogicalName == "account")
                {
                    returnValue.Add(attributeName, new CrmDataTypeWrapper(refData.EntityId, CrmFieldType.Customer, "account"));
                }
                else if (refData.EntityLogicalName == "contact")
                {
                    returnValue.Add(attributeName, new CrmDataTypeWrapper(refData.EntityId, CrmFieldType.Customer, "contact"));
                }
            }

            return returnValue;
        }
    }
}
