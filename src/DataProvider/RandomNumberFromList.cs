/*
 * Picks one integer at random from a comma or semicolon separated list in the configuration and
 * returns it for attributeName, or returns an empty dictionary when nothing usable is picked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xrm.Tooling.Connector;
using PluginContract;
using Microsoft.Xrm.Sdk.Metadata;
using System.ComponentModel.Composition;
using Services.Interfaces;
using System.ComponentModel.Composition.Hosting;

namespace DataProvider
{
    [DataProviderMetadataAttribute(typeof(IDataProviderMetadata), "Random Number from List", "Use this data provider to set a number value from a list: \"20,40,60,80\"", new AttributeTypeCode[] { AttributeTypeCode.Integer, AttributeTypeCode.BigInt })]
    [InheritedExport]
    public class RandomNumberFromList : Base, IDataProvider
    {
        Object IDataProvider.GetData(string configuration)
        {
            return null;
        }
        Random random = new Random();
        public Dictionary<string, Microsoft.Xrm.Tooling.Connector.CrmDataTypeWrapper> GetDictionary(string configuration, Dictionary<string, CrmDataTypeWrapper> currentData)
        {
            Dictionary<string, Microsoft.Xrm.Tooling.Connector.CrmDataTypeWrapper> returnValue = new Dictionary<string, CrmDataTypeWrapper>();

            string[] options = new string[] { };
            if (configuration != null)
            {
                // Empty entries are removed, so "20,,40" offers two values with equal chance.
                options = configuration.Split(new string[] { "," , ";"}, StringSplitOptions.RemoveEmptyEntries);
                if (options.Length != 0)
                {
                    int val = 0;
                    // Only the one picked entry is parsed: with "20,abc" about half the calls
                    // return an empty dictionary, and a value beyond the Int32 range fails the
                    // same way.
                    if (Int32.TryParse(options[random.Next(options.Length)], out val))
                        returnValue.Add(attributeName, new CrmDataTypeWrapper(val, CrmFieldType.CrmNumber));
                }
            }
            return returnValue;
        }
    }
}
