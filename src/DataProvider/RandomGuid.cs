/*
 * Supplies a newly generated Guid for a unique-identifier attribute on every GetDictionary call,
 * keyed by the attribute name from Base.Init. The configuration and current data are not used.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using Microsoft.Xrm.Tooling.Connector;
using PluginContract;

namespace DataProvider
{
	[DataProviderMetadata(typeof(IDataProviderMetadata), "Random Guid", "Use this data provider to generate random Guid. ", Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.Uniqueidentifier)]
	[InheritedExport]
	public class RandomGuid : Base, IDataProvider
	{
		object IDataProvider.GetData(string configuration)
		{
			return null;
		}

		public Dictionary<string, CrmDataTypeWrapper> GetDictionary(string configuration, Dictionary<string, CrmDataTypeWrapper> currentData)
		{
			return new Dictionary<string, CrmDataTypeWrapper> { { attributeName, new CrmDataTypeWrapper(Guid.NewGuid(), CrmFieldType.UniqueIdentifier) } };
		}
	}
}
