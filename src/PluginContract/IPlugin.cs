/*
 * Contract for plugins exported by MEF through InheritedExport; Execute takes the shared
 * ExecuteLog and asynchronously returns the reference data it produced.
 */
using System;
using System.ComponentModel.Composition;
using System.Windows;
using Newtonsoft.Json;
using System.Threading.Tasks;
using Microsoft.Xrm.Sdk.Metadata;

namespace PluginContract
{
    /// <summary>
    /// With OptIn, only the four JsonProperty members are serialized, so Content is not.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    [InheritedExport]
    public interface IPlugin
    {
        void InitConfiguration(string configuration);

        [JsonProperty]
        Int32 MinIterations { get; set; }
        [JsonProperty]
        Int32 MaxIterations { get; set; }
        [JsonProperty]
        Type PluginType { get; }
        [JsonProperty]
        String Configuration { get; }

        UIElement Content { get; }

        Task<ReferenceData[]> Execute(ExecuteLog execLog);
    }
}
