/*
 * Generates a double attribute value from a random integer in a configured "min..max" range. An
 * integer with three or more digits goes through Round.Roundup first.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using Microsoft.Xrm.Tooling.Connector;
using PluginContract;

namespace DataProvider
{
	[DataProviderMetadata(typeof(IDataProviderMetadata), "Random Float", "Use this data provider to generate a random float value, you can specify a range like this: \"100..3000\"", Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.Double)]
	[InheritedExport]
	public class RandomFloat : Base, IDataProvider
	{
		
		object IDataProvider.GetData(string configuration)
		{
			return null;
		}

		private Random random = new Random();
		
		public Dictionary<string, CrmDataTypeWrapper> GetDictionary(string configuration, Dictionary<string, CrmDataTypeWrapper> currentData)
		{
			var min = 0;
			var max = 100;
			
			if (configuration != null)
			{
				var parts = configuration.Split(new string[]{".."}, StringSplitOptions.None);
				// Only an exact two-part split replaces the 0..100 defaults; a bound that does not
				// parse becomes 0 for the lower bound or 100 for the upper bound.
				if (parts.Length == 2) {
					if (!int.TryParse(parts[0], out min))
						min = 0;
					if (!int.TryParse(parts[1], out max))
						max = 100;
				}
			}

			var randomInt = random.Next(min, max);
			
			// For 456, Log10 is about 2.66, plus 1 floors to 3 digits, so Round.Roundup gets 456
			// and 1. Two-digit values pass through unchanged.
			var numberOfDigits = (int)Math.Floor(Math.Log10(randomInt) + 1);
			if (numberOfDigits >= 3)
			{
				randomInt = Round.Roundup(randomInt, numberOfDigits - 2);
			}

			double randomDouble = Convert.ToDouble(randomInt);
			
			return new Dictionary<string, CrmDataTypeWrapper> { { attributeName, new CrmDataTypeWrapper(randomDouble, CrmFieldType.CrmFloat) } };
		}
	}
}
