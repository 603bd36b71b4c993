/*
 * Marks a class as a MEF export of IDataProvider and carries its metadata; as a metadata
 * attribute, its DeclaredType, Title, Description and CrmTypeCodes become the
 * IDataProviderMetadata view of each export.
 */
using Microsoft.Xrm.Sdk.Metadata;
using System;
using System.ComponentModel.Composition;

namespace PluginContract
{
    [MetadataAttribute]
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class DataProviderMetadataAttribute : ExportAttribute, IDataProviderMetadata
    {
        /// <summary>
        /// Because crmTypeCodes is params, leaving it out gives an empty array, not null.
        /// </summary>
        public DataProviderMetadataAttribute(
            Type declaredType,
            string title,
            string description,
            params AttributeTypeCode[] crmTypeCodes)
            : base(null, typeof(IDataProvider))
        {
            this.DeclaredType = declaredType;
            this.Title = title;
            this.Description = description;
            this.CrmTypeCodes = crmTypeCodes;
        }

        public Type DeclaredType { get; private set;}


        public string Title{get;set;}

        public string Description{get;set;}

        public AttributeTypeCode[] CrmTypeCodes { get;set;}
    }
}
