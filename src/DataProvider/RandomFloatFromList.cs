/*
 * Picks one float at random from a comma or semicolon separated list in the configuration and
 * returns it for attributeName, or returns an empty dictionary when there is nothing to return.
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
    [DataProviderMetadataAttribute(typeof(IDataProviderMetadata), "Random Float from List", "Use this data provider to set a float value from a list. Use a point as a decimal seperator and a comma to seperate different values. Sample: \"0.99,1.99,20.34,234.34\"" , new AttributeTypeCode[] { AttributeTypeCode.Double })]
    [InheritedExport]
    public class RandomFloatFromList : Base, IDataProvider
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
                // Empty entries are dropped, so "0.99,,1.99" gives two options, each picked with
                // equal chance.
                options = configuration.Split(new string[] { "," , ";"}, StringSplitOptions.RemoveEmptyEntries);
                if (options.Length != 0)
                {
                    Double val = 0;
                    val = Convert.ToDouble(options[random.Next(options.Length)], System.Globalization.CultureInfo.InvariantCulture);
                    // A picked value of exactly 0 adds nothing, so "0,1.5" returns an empty
                    // dictionary about half the time.
                    if (val != 0)
                        returnValue.Add(attributeName, new CrmDataTypeWrapper(val, CrmFieldType.CrmFloat));
                }
            }
            return returnValue;
        }
    }
}
