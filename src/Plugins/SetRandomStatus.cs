/*
 * Sets a randomly chosen status on the record handed in by the parent step. It is a MEF-exported
 * plugin with no settings of its own. The importing constructor receives the composition
 * container, the CRM repository and the UI logger. Configuration and InitConfiguration round-trip
 * an empty JSON object. Execute reads the statuscode option set of the parent record's entity,
 * picks one option and writes its state and status back, then passes the parent reference on
 * unchanged.
 */
using System;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using System.Threading.Tasks;
using PluginContract;
using System.Windows;
using Plugins.Views;
using Plugins.ViewModel;
using XMLReader;
using System.Dynamic;
using Newtonsoft.Json;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Plugins;
using Newtonsoft.Json.Converters;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Tooling.Connector;
using Services;
using Services.Interfaces;
using IPlugin = PluginContract.IPlugin;

namespace Plugins
{
    /// <summary>
    /// NonShared gives every import its own instance, so the Random field and the ViewModel belong
    /// to that one plugin instance.
    /// </summary>
    [PluginMetadata(typeof(SetRandomStatus), "Sets a random status", "Sets a random status")]
    [InheritedExport]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class SetRandomStatus : BasePlugin<NoConfigViewModel, NoConfigView>, IPlugin
    {


        // As it actually is a NoConfigView, I defined the
        // ViewModel and View as class
        private Random random = new Random();

        /// <summary>
        /// MEF supplies the three imports; setting both iteration bounds to 1 leaves a single
        /// allowed iteration count.
        /// </summary>
        [ImportingConstructor]
        public SetRandomStatus([Import(typeof(CompositionContainer))] CompositionContainer compositionContainer, [Import(typeof(ICrmRepository))] ICrmRepository crmRepository, [Import(typeof(IUILogger))] IUILogger UILogger)
        {
            CompositionContainer = compositionContainer;
            CrmRepository = crmRepository;
            this.UILogger = UILogger;
            MinIterations = 1;
            MaxIterations = 1;
        }

        public string Configuration
        {
            get
            {
                try
                {
                    // The empty anonymous object serializes to "{}", so there is nothing to save.
                    var config = new { };
                    var res = JsonConvert.SerializeObject(config);
                    return res;
                }
                catch (Exception) { return string.Empty; }
            }
        }

        public void InitConfiguration(string configuration)
        {
            // init the ViewModel instance of our plugin
            ViewModel.SetIPlugin(() => this);
            if (configuration != string.Empty)
            {
                ExpandoObjectConverter converter = new ExpandoObjectConverter();
                var result = JsonConvert.DeserializeObject<ExpandoObject>(configuration, converter);
            }
        }

        public async Task<ReferenceData[]> Execute(ExecuteLog execLog)
        {
            
            ReferenceData refData = execLog.ParentReferenceData;
            return await Task.Run(() =>
            {
                if (CrmRepository.CrmClient.IsReady)
                {
                    try
                    {
                        // Metadata is fetched synchronously through .Result inside the worker
                        // task. A missing statuscode attribute yields null, so the next line
                        // throws and the catch reports it.
                        StatusAttributeMetadata statuscode = CrmRepository.GetCrmServicesEntityMetadataAsync(refData.EntityLogicalName).Result.EntityMetadata.Attributes.SingleOrDefault(c => c.LogicalName == "statuscode") as StatusAttributeMetadata;
                        // The index runs from 0 to Count-1; with 3 options, Next(3) yields 0, 1 or
                        // 2. An empty option set gives Next(0) = 0 and an out-of-range exception.
                        OptionMetadata randomStatus = statuscode.OptionSet.Options[random.Next(statuscode.OptionSet.Options.Count)];
                        // Each status option carries the state it belongs to, so the state and
                        // status sent together match.
                        var state = (randomStatus as StatusOptionMetadata).State.Value;
                        var status = randomStatus.Value.Value;
                        // A false return means the service rejected the change, and its last error
                        // is shown as the progress message.
                        if (!CrmRepository.CrmClient.UpdateStateAndStatusForEntity(refData.EntityLogicalName, refData.EntityId, state, status, Guid.Empty))
                            UILogger.ProgressMessage = $"Error: {CrmRepository.CrmClient.LastCrmError}";
                    }
                    catch (Exception ex) { UILogger.ProgressMessage = $"Exception: {ex.Message}"; }
                }
                // The parent reference is returned even when the client is not ready or the update
                // failed.
                return new ReferenceData[] { refData };
            }
            );
        }
    }

}
