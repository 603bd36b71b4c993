/*
 * Picks at random one contact whose parentcustomerid is the parent account and writes it into that
 * account's primarycontactid. MEF exports it as a non-shared part, so each import gets a fresh
 * instance. It takes no settings: Configuration is an empty JSON object, and InitConfiguration
 * links the view model back to this plugin. Execute searches and updates on a worker thread and
 * reports failures through the UI logger instead of throwing. It returns a one-element array whose
 * ReferenceData is never filled in.
 */
using Microsoft.Xrm.Tooling.Connector;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using PluginContract;
using Plugins.ViewModel;
using Plugins.Views;
using Services.Interfaces;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Dynamic;
using System.Threading.Tasks;

namespace Plugins
{
    [PluginMetadata(typeof(SetPrimaryContactOnAccount),
        "Set Primary Contact for Account",
        "Sets the Primary Contact for Account")]
    [InheritedExport]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class SetPrimaryContactOnAccount : BasePlugin<NoConfigViewModel, NoConfigView>, IPlugin
    {
        /// <summary>
        /// Each instance has its own generator, which is used to choose among the account's
        /// contacts.
        /// </summary>
        private Random random = new Random();
        #region Constructor
        /// <summary>
        /// MEF builds each instance through this constructor and supplies the container, repository
        /// and logger.
        /// </summary>
        [ImportingConstructor]
        public SetPrimaryContactOnAccount(CompositionContainer compositionContainer,
            ICrmRepository crmRepository, IUILogger UILogger)
        {
            CompositionContainer = compositionContainer;
            CrmRepository = crmRepository;
            this.UILogger = UILogger;
            MinIterations = 1;
            MaxIterations = 1;
        }
        #endregion

        public string Configuration
        {
            get
            {
                try
                {
                    // Serialising an empty anonymous object yields "{}", so the saved
                    // configuration carries no settings.
                    return JsonConvert.SerializeObject(new { });
                }
                catch (Exception)
                {
                    return string.Empty;
                }
            }
        }

        public void InitConfiguration(string configuration)
        {
            // Gives the view model a way back to this plugin, whether or not a configuration
            // string was supplied.
            ViewModel.SetIPlugin(() => this);
            if (configuration != string.Empty)
            {
                ExpandoObjectConverter converter = new ExpandoObjectConverter();
                JsonConvert.DeserializeObject<ExpandoObject>(configuration, converter);
            }
        }

        public async Task<ReferenceData[]> Execute(ExecuteLog execLog)
        {
            return await Task.Run(() =>
            {
                ReferenceData entity = new ReferenceData();
                // When the client is not ready, nothing is searched or updated, and the empty
                // result is still returned.
                if (CrmRepository.CrmClient.IsReady)
                {
                    try
                    {
                        // Search all the contacts linked to the account
                        Dictionary<string, string> searchAttributes = new Dictionary<string, string>()
                        {
                            ["parentcustomerid"] = execLog.ParentReferenceData.EntityId.ToString()
                        };
                        CrmServiceClient.LogicalSearchOperator searchOperator = CrmServiceClient.LogicalSearchOperator.None;
                        Guid contactId = Guid.Empty;
                        // Only contactid and fullname are requested. Each value in the result is
                        // one record's column dictionary, and a null result leaves the candidate
                        // list empty.
                        var dictionary = CrmRepository.CrmClient.GetEntityDataBySearchParams("contact", searchAttributes,
                            searchOperator, new List<string>() { "contactid", "fullname" });
                        List<Guid> data = new List<Guid>();
                        if (dictionary != null)
                        {
                            foreach (var dataPT in dictionary.Values)
                            {
                                // Records without a contactid column are skipped instead of being
                                // cast.
                                if (dataPT.ContainsKey("contactid"))
                                {
                                    data.Add((Guid)dataPT["contactid"]);
                                }
                            }
                        }

                        // Next(n) returns a value from 0 to n-1, so with three contacts any of the
                        // indices 0, 1 or 2 can be chosen. With no contacts the id is Guid.Empty
                        // and the update below is skipped.
                        contactId = data.Count > 0 ? data[random.Next(data.Count)] : Guid.Empty;

                        // Set primary contact
                        if (contactId != Guid.Empty)
                        {
                            Dictionary<string, CrmDataTypeWrapper> columns = new Dictionary<string, CrmDataTypeWrapper>();
                            // The Lookup wrapper names the target entity, so the id is written as
                            // a reference to a contact record.
                            columns.Add("primarycontactid", new CrmDataTypeWrapper(contactId, CrmFieldType.Lookup, "contact"));
                            CrmRepository.CrmClient.UpdateEntity("account", "accountid",
                                execLog.ParentReferenceData.EntityId, columns);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Exceptions become progress text instead of propagating, and the caller
                        // still receives the result array.
                        UILogger.ProgressMessage = string.Format("Exception: {0}", ex.Message);
                    }
                }
                return new ReferenceData[] { entity };
            });
        }

        #region Filter
        #endregion
    }
}
