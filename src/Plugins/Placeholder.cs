/*
 * Defines a plugin with no configuration view that does no work. Execute returns an empty array
 * whether or not the CRM client is ready, so it creates no records and passes no reference data
 * on. Its saved configuration is an empty JSON object, and InitConfiguration only links the view
 * model to the plugin and parses any saved text without using it.
 */
using PluginContract;
using Services.Interfaces;
using System;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Threading.Tasks;
using Plugins.ViewModel;
using Newtonsoft.Json;
using Plugins.Views;
using Microsoft.Xrm.Tooling.Connector;
using System.ServiceModel;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk;
using IPlugin = PluginContract.IPlugin;

namespace Plugins
{
    [PluginMetadata(typeof(Placeholder),
    "Placeholder",
    "Placeholder")]
    [InheritedExport]
    [PartCreationPolicy(CreationPolicy.NonShared)]//Must be configured for every export
    public class Placeholder : BasePlugin<NoConfigViewModel, NoConfigView>, IPlugin
    {
        Random random = new Random();
        [ImportingConstructor]
        public Placeholder(CompositionContainer compositionContainer,
                                               ICrmRepository crmRepository)
        {
            CompositionContainer = compositionContainer;
            CrmRepository = crmRepository;

            MinIterations = 1;
            MaxIterations = 1;
        }


        #region IPlugin
        public string Configuration
        {
            get
            {
                try
                {
                    // Always yields "{}", which is not an empty string, so InitConfiguration
                    // parses it on restore.
                    return JsonConvert.SerializeObject(new { });
                }
                catch (Exception)//If it fails just save it without configuration at all
                {
                    return string.Empty;
                }
            }
        }

        public void InitConfiguration(string configuration)
        {

            // Runs before the empty check, so the view model is linked whatever configuration is
            // passed.
            ViewModel.SetIPlugin(() => this);

            if (configuration != string.Empty)
            {
                var converter = new Newtonsoft.Json.Converters.ExpandoObjectConverter();
                // The parsed object is not read, but malformed JSON still makes DeserializeObject
                // throw here.
                dynamic config = Newtonsoft.Json.JsonConvert.DeserializeObject<System.Dynamic.ExpandoObject>(configuration, converter);
            }
        }


        public async Task<ReferenceData[]> Execute(ExecuteLog execLog)
        {
            var parentReferenceData = execLog.ParentReferenceData;

            return await Task.Run(() =>
            {

                // Both paths return an empty array; the readiness check only decides which of them
                // is taken.
                if (!CrmRepository.CrmClient.IsReady)
                    return new ReferenceData[0];



                return new ReferenceData[0];
            });
        }






        #endregion IPlugin



    }
}
