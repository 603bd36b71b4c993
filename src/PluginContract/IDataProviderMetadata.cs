/*
 * Metadata view that MEF fills from DataProviderMetadataAttribute; the DefaultValue attributes
 * supply Title and Description when an export lacks those keys.
 */
using Microsoft.Xrm.Sdk.Metadata;
using System;
using System.ComponentModel;

namespace PluginContract
{
    public interface IDataProviderMetadata
    {
        Type DeclaredType { get; }

        [System.ComponentModel.DefaultValue("No Name")]
        string Title { get; }

        [System.ComponentModel.DefaultValue("No Description")]
        string Description { get; }


        AttributeTypeCode[] CrmTypeCodes { get; }
    }
}
