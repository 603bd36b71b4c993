/*
 * Produces a random true/false value for a two-option attribute, where the configuration sets the
 * percentage chance of true, and returns it as a one-entry dictionary keyed by attributeName.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xrm.Tooling.Connector;
using PluginContract;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Crm.Sdk.Messages;
using System.ComponentModel.Composition;
using Services.Interfaces;
using System.ComponentModel.Composition.Hosting;

namespace DataProvider
{
    [DataProviderMetadataAttribute(typeof(IDataProviderMetadata), "Random Value for Two Options", "Use this data provider to generate a boolean value. Type in a number between 1 and 99 to set the true-probability", new AttributeTypeCode[] { AttributeTypeCode.Boolean })]
    [InheritedExport]
    public class RandomBool : Base, IDataProvider
    {
        private Random random = new Random();

        Object IDataProvider.GetData(string configuration)
        {
            return null;
        }

        public Dictionary<string, Microsoft.Xrm.Tooling.Connector.CrmDataTypeWrapper> GetDictionary(string configuration, Dictionary<string, CrmDataTypeWrapper> currentData)
        {
            int probability = 50;
            // A configuration that is null, empty or not an integer falls back to 50 percent,
            // because TryParse leaves 0 on failure.
            if (!int.TryParse(configuration, out probability))
                probability = 50;

            bool data = false;
            // Next(100) yields 0 to 99, so a probability of 30 is true for 30 of 100 outcomes; 0
            // or less is never true and 100 or more always is.
            if(random.Next(100) < probability)
            {
                data = true;
            }
            else
            {
                data = false;
            }

            return new Dictionary<string, CrmDataTypeWrapper>
            {
                {
                    attributeName,
                    new CrmDataTypeWrapper(data, CrmFieldType.CrmBoolean)
                }
            };
        }
    }
}
