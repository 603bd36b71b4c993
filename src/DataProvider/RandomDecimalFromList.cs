/*
 * Picks one decimal at random from a comma- or semicolon-separated list and stores it for the
 * attribute. A null or empty list gives an empty dictionary.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Globalization;
using Microsoft.Xrm.Tooling.Connector;
using PluginContract;

namespace DataProvider
{
	[DataProviderMetadata(typeof(IDataProviderMetadata), "Random Decimal from List", "Use this data provider to set a decimal value from a list. Use a point as a decimal seperator and a comma to seperate different values. Sample: \"0.99,1.99,20.34,234.34\"", Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.Decimal)]
	[InheritedExport]
	public class RandomDecimalFromList : Base, IDataProvider
	{
		object IDataProvider.GetData(string configuration)
		{
			return null;
		}

		private Random random = new Random();

		public Dictionary<string, CrmDataTypeWrapper> GetDictionary(string configuration, Dictionary<string, CrmDataTypeWrapper> currentData)
		{
			var dic = new Dictionary<string, CrmDataTypeWrapper>();
			var parts = new string[0];

			if (configuration != null)
			{
				// RemoveEmptyEntries drops blank items, so "0.99,,1.99;" yields two candidates.
				parts = configuration.Split(new string[] { ",", ";" }, StringSplitOptions.RemoveEmptyEntries);
				if (parts.Length != 0)
				{
					decimal randomDec = 0.00M;

					// InvariantCulture makes the point the decimal separator whatever the machine
					// locale is; text that is not a number throws.
					randomDec = Convert.ToDecimal(parts[random.Next(parts.Length)], CultureInfo.InvariantCulture);

					// A drawn zero is left out, so the result can still be an empty dictionary.
					if (randomDec != 0.0M)
					{
						dic.Add(attributeName, new CrmDataTypeWrapper(randomDec, CrmFieldType.CrmDecimal));
					}
				}
			}

			return dic;
		}
	}
}
