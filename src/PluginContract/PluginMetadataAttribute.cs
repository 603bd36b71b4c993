/*
 * Exports the marked class as an IPlugin and supplies the DeclaredType, Title and Description that
 * MEF exposes through IPluginMetadata.
 */
using System;
using System.ComponentModel.Composition;

namespace PluginContract
{
    [MetadataAttribute]
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class PluginMetadataAttribute : ExportAttribute, IPluginMetadata
    {
        public PluginMetadataAttribute(
            Type declaredType,
            string title,
            string description)
            : base(null, typeof(IPlugin))
        {
            this.DeclaredType = declaredType;
            this.Title = title;
            this.Description = description;
        }

        public Type DeclaredType { get; private set; }

        public string Title { get; set; }

        public string Description { get; set; }
    }
}
