/*
 * Generates a random integer within a configured range, rounds it to its two leading digits, and
 * returns it for attributeName.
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
    [DataProviderMetadataAttribute(typeof(IDataProviderMetadata), "Random Number", "Use this data provider to generate a random number, you can specify a range like this: \"100..3000\" Numbers with more than 2 digits will be rounded.", new AttributeTypeCode[] { AttributeTypeCode.Integer })]
    [InheritedExport]
    public class RandomNumber : Base, IDataProvider
    {

        Object IDataProvider.GetData(string configuration)
        {
            return null;
        }
        Random random = new Random();
        public Dictionary<string, Microsoft.Xrm.Tooling.Connector.CrmDataTypeWrapper> GetDictionary(string configuration, Dictionary<string, CrmDataTypeWrapper> currentData)
        {

            int min = 0;
            int max = 100;
            if (configuration != null)
            {
                // Only a "min..max" form with exactly two parts changes the default range of 0 to
                // 100, and each half that fails to parse falls back to its own default.
                string[] range = configuration.Split(new string[] { ".." }, StringSplitOptions.None);
                if (range.Length == 2)
                {
                    if (!Int32.TryParse(range[0], out min))
                        min = 0;
                    if (!Int32.TryParse(range[1], out max))
                        max = 100;
                }
            }

            // The upper bound is exclusive: "100..3000" yields 100 to 2999, and a min above max
            // makes Next throw ArgumentOutOfRangeException.
            int data = random.Next(min, max);

            // Example: 2345 has 4 digits, so Roundup(2345, 2) gives 2300; 157 becomes 160, and
            // values below 100 stay unchanged.
            int numberOfDigits = (int)Math.Floor(Math.Log10(data) + 1);

            if (numberOfDigits >= 3)
                data = Round.Roundup(data, numberOfDigits - 2);

            return new Dictionary<string, CrmDataTypeWrapper>
            {
                {
                    attributeName,
                    new CrmDataTypeWrapper(data, CrmFieldType.CrmNumber)
                }
            };
        }
    }
}
