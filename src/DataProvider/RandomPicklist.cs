/*
 * Picks a random option value for a picklist attribute. The values come from the integers listed
 * in the configuration or, when none are usable, from the option set in the entity metadata.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xrm.Tooling.Connector;
using PluginContract;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Metadata.Query;
using System.ComponentModel.Composition;
using Services.Interfaces;
using System.ComponentModel.Composition.Hosting;

namespace DataProvider
{
    [DataProviderMetadataAttribute(typeof(IDataProviderMetadata), "Random Picklist Value", "Use this data provider to randomly select a option value. Optionally define all possible values in the configuration.", new AttributeTypeCode[] { AttributeTypeCode.Picklist })]
    [InheritedExport]
    public class RandomPicklist : Base, IDataProvider
    {
        [ImportingConstructor]
        public RandomPicklist(CompositionContainer compositionContainer, ICrmRepository crmRepository)
        {
            this.CompositionContainer = compositionContainer;
            this.CrmRepository = crmRepository;
        }
        private CompositionContainer CompositionContainer { get; set; }
        private ICrmRepository CrmRepository { get; set; }
        private Random random = new Random();

        Object IDataProvider.GetData(string configuration)
        {
            return null;
        }

        public Dictionary<string, CrmDataTypeWrapper> GetDictionary(string configuration, Dictionary<string, CrmDataTypeWrapper> currentData)
        {
            var values = new List<int>();
            if (!string.IsNullOrEmpty(configuration))
            {
                // Entries that are not integers are skipped silently, so "1,2,x" yields the values
                // 1 and 2.
                foreach (var option in configuration.Split(new string[] { ",", ";" }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int value;
                    if (Int32.TryParse(option, out value))
                        values.Add(value);
                }
            }
            if (values.Count == 0)
            {
                // Blocks on the asynchronous metadata call; Single throws unless exactly one
                // option-set attribute of entityName has this logical name.
                var attribute = CrmRepository.GetCrmServicesEntityMetadataAsync(entityName).Result.EntityMetadata.Attributes
                    .OfType<EnumAttributeMetadata>().Single(a => a.LogicalName == attributeName);
                // Option values are nullable integers, and Value unwraps each one.
                values.AddRange(attribute.OptionSet.Options.Select(o => o.Value.Value));
            }

            // Each list entry has the same chance, so duplicates weigh more: "1,1,2" returns 1
            // about two thirds of the time. An empty list makes Next(0) return 0, and indexing it
            // throws.
            return new Dictionary<string, CrmDataTypeWrapper>
            {
                {
                    attributeName,
                    new CrmDataTypeWrapper(values[random.Next(values.Count)], CrmFieldType.Picklist)
                }
            };
        }
    }
}
