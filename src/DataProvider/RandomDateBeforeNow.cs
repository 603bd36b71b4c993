/*
 * Generates a random past date by subtracting a random whole number of days from the current local
 * time. The day range is read from a "min..max" configuration.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using Microsoft.Xrm.Tooling.Connector;
using PluginContract;

namespace DataProvider
{
	[DataProviderMetadata(typeof(IDataProviderMetadata), "Random Date before Now", "Use this data provider to generate a random date before now, you can specify day a range before now like this: \"30..90\"", Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.DateTime)]
	[InheritedExport]
	public class RandomDateBeforeNow : Base, IDataProvider
	{
		object IDataProvider.GetData(string configuration)
		{
			return null;
		}
		
		private Random random = new Random();
		
		public Dictionary<string, CrmDataTypeWrapper> GetDictionary(string configuration, Dictionary<string, CrmDataTypeWrapper> currentData)
		{
			var min = 0;
			var max = 90;
			
			if (configuration != null)
			{
				var parts = configuration.Split(new string[]{".."}, StringSplitOptions.None);
				// Only an exact two-part split replaces the 0..90 defaults. A bound that does not
				// parse falls back to 0 for the lower bound or 100 for the upper bound.
				if (parts.Length == 2) {
					if (!int.TryParse(parts[0], out min))
						min = 0;
					if (!int.TryParse(parts[1], out max))
						max = 100;
				}
			}
			
			// The upper bound is exclusive, so "30..90" gives 30 to 89 days back; Next throws if
			// min exceeds max.
			var randomDay = random.Next(min, max);
			var date = DateTime.Now.Subtract(new TimeSpan(randomDay, 0, 0, 0));
			return new Dictionary<string, CrmDataTypeWrapper> { { attributeName, new CrmDataTypeWrapper(date, CrmFieldType.CrmDateTime) } };
		}
	}
}
