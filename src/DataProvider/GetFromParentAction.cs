/*
 * Exported data provider that fills one attribute by copying a column from the reference record in
 * refData. The configuration string is the column name. The metadata attribute lists the attribute
 * types it is offered for. Only GetDictionary produces output; GetData returns null.
 */
using System;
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
    [DataProviderMetadata(typeof(IDataProviderMetadata), "Parent Action Item", "Gets the value from the parent action, just specify the parent fieldname", new AttributeTypeCode[] { AttributeTypeCode.String, AttributeTypeCode.Uniqueidentifier, AttributeTypeCode.Double, AttributeTypeCode.Integer, AttributeTypeCode.Money, AttributeTypeCode.Boolean, AttributeTypeCode.Customer, AttributeTypeCode.DateTime, AttributeTypeCode.Decimal, AttributeTypeCode.Picklist })]
    [InheritedExport]
    public class GetFromParentAction : Base, IDataProvider
    {
        private CompositionContainer CompositionContainer { get; set; }
        private ICrmRepository CrmRepository { get; set; }

        private Dictionary<string, Guid> previousIds = new Dictionary<string, Guid>();
        private Random random = new Random();
        // Both dependencies are supplied by the composition container when it creates the
        // provider.
        [ImportingConstructor]
        public GetFromParentAction(CompositionContainer compositionContainer, ICrmRepository crmRepository)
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




            // Without reference data, or when the named column is missing, the result is an empty
            // dictionary.
            if (refData != null)
            {
                if (this.refData.Columns.ContainsKey(configuration))
                {
                    var val = this.refData.Columns[configuration].Value.ToString();
                    // Keyed by attributeName. The value and its type are taken from the reference
                    // column, so the target receives the source column's type rather than one
                    // derived from the target attribute.
                    dictionary.Add(this.attributeName, new CrmDataTypeWrapper(this.refData.Columns[configuration].Value, this.refData.Columns[configuration].Type));
                    

                }
            }


            return dictionary;
        }



    }
}
