/*
 * Shared base for the data providers: Init records which entity attribute a provider fills, and
 * Title and Help read display text from the concrete provider's metadata attribute.
 */
using Caliburn.Micro;
using PluginContract;

namespace DataProvider
{
	public class Base : PropertyChangedBase
	{
		internal string entityName;
		internal string attributeName;
		internal ReferenceData refData;

		public void Init(string entityName, string attributeName, ReferenceData refData)
		{
			this.entityName = entityName;
			this.attributeName = attributeName;
			this.refData = refData;
		}

		public string Title
		{
			get
			{
				// GetType returns the runtime subclass, so that subclass's own metadata is read;
				// the result is null when it has none.
				return GetType().GetAttributeValue((DataProviderMetadataAttribute metadata) => metadata.Title);
			}
		}

		public string Help
		{
			get
			{
				return GetType().GetAttributeValue((DataProviderMetadataAttribute metadata) => metadata.Description);
			}
		}
	}
}
