/*
 * Produces a date for the configured attribute by adding a randomly chosen offset to a date
 * already generated for another field of the same record. The configuration names that source
 * field, followed by one or more offsets. One offset is picked at random, split into an amount and
 * a unit letter, and added to the value found in currentData. When the source field is absent, is
 * not a date, or has no value, the returned dictionary is empty.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using Microsoft.Xrm.Tooling.Connector;
using PluginContract;
using Newtonsoft.Json;

namespace DataProvider
{
	[DataProviderMetadata(typeof(IDataProviderMetadata), "Calculate Date From Previous Date", "Use this data provider to calculate a date in the future from a previous used date field. Specifiy fieldname and additional time separated by comma. E.g. \"startdate,10m \" or \"startdate,4h \". You can also specify multiple time values for random selection. E.g. \"startdate,30m,45m,60m,90m \"", Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.DateTime)]
	[InheritedExport]
	public class CalculateDateFromPreviousDate : Base, IDataProvider
	{
		object IDataProvider.GetData(string configuration)
		{
			return null;
		}

		private Random random = new Random();

		public Dictionary<string, CrmDataTypeWrapper> GetDictionary(string configuration, Dictionary<string, CrmDataTypeWrapper> currentData)
		{
			var fieldName = string.Empty;
			var amount = 0;
			var unit = string.Empty;
			var dic = new Dictionary<string, CrmDataTypeWrapper>();

			if (configuration != null)
			{
				var partsArray = configuration.Split(new string[] { "," }, StringSplitOptions.None);
				if (partsArray.Length >= 2)
				{
					fieldName = partsArray[0];
					var parts = partsArray.Skip(1).ToArray();

					// Example: "startdate,30m,45m" gives the candidates ["30m","45m"]; if "45m" is
					// drawn, the unit is "m" and the amount is 45.
					var timeString = parts[random.Next(parts.Length)];
					unit = timeString.Last().ToString();
					amount = int.Parse(timeString.Substring(0, timeString.Length - 1));

					
					// currentData holds the values already produced for the record, so the source
					// field has to be present there for any date to be produced.
					if (currentData.ContainsKey(fieldName) && currentData[fieldName].Type == CrmFieldType.CrmDateTime)
					{
						var previousDate = (currentData[fieldName].Value as DateTime?);
						if (previousDate.HasValue)
						{
							var timeSpan = new TimeSpan();

							switch (unit)
							{
								case "s":
									timeSpan = new TimeSpan(0, 0, 0, amount);
									break;
								case "m":
									timeSpan = new TimeSpan(0, 0, amount, 0);
									break;
								case "h":
									timeSpan = new TimeSpan(0, amount, 0, 0);
									break;
								case "d":
									timeSpan = new TimeSpan(amount, 0, 0, 0);
									break;
								// An unknown unit leaves a zero TimeSpan, so the new date equals
								// the previous date.
								default:
									break;
							}

							var newDate = previousDate.Value.Add(timeSpan);
							
							dic.Add(attributeName, new CrmDataTypeWrapper(newDate, CrmFieldType.CrmDateTime));
						}
					}
				}
			}

			return dic;
		}
	}
}
