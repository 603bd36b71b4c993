/*
 * Metadata view for plugin exports; DefaultValue fills Title and Description when an export omits
 * them.
 */
using System;
using System.ComponentModel;

namespace PluginContract
{
    public interface IPluginMetadata
    {
        Type DeclaredType { get; }

        [DefaultValue("No Name")]
        string Title { get; }

        [DefaultValue("No Description")]
        string Description { get; }
    }
}
