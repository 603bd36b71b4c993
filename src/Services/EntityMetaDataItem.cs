/*
 * Pairs a CRM entity's metadata with a flag marking whether its full metadata is loaded.
 */
using Microsoft.Xrm.Sdk.Metadata;
using Services;

public class EntityMetaDataItem
{
    public EntityMetadata EntityMetadata;
    public bool IsLoaded;
}
