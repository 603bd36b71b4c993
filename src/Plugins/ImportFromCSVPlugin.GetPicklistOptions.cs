/*
 * A one-line shortcut that passes the class's Options as the first argument of the three-argument
 * GetPicklistOptions.
 */
using Microsoft.Xrm.Sdk.Metadata;
using System.Collections.Generic;

namespace Plugins
{
    public partial class ImportfromCSVPlugin
    {
        private List<OptionMetadata> GetPicklistOptions(string entityName, string attributeName) => GetPicklistOptions(Options, entityName, attributeName);
    }
}
