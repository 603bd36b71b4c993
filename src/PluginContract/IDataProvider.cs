/*
 * Contract for value providers; InheritedExport makes MEF export every implementing class under
 * IDataProvider.
 */
using Microsoft.Xrm.Tooling.Connector;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;

namespace PluginContract
{
    [InheritedExport]
    public interface IDataProvider
    {
        void Init(string entityName, string attributeName, ReferenceData refData);
        string Title { get; }
        string Help { get; }
        object GetData(string configuration);

        /// <summary>
        /// Takes the values built so far and returns a dictionary of the same shape.
        /// </summary>
        Dictionary<String, CrmDataTypeWrapper> GetDictionary(string configuration, Dictionary<String, CrmDataTypeWrapper> currentData);
    }
}
