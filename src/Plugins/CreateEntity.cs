/*
 * Builds one CRM record per run from data providers chosen per attribute, either creating a record
 * of the selected entity or updating the parent record handed in through the execution log. The
 * Configuration getter saves the selected entity, the update flag and each attribute line
 * (attribute, provider type, Base64 of the provider's settings) as JSON, and InitConfiguration
 * reads that JSON back, reloading entity metadata from the repository and rebuilding the lines on
 * the view model. Execute walks those lines, gathers every generated value into one dictionary
 * keyed by attribute logical name, and sends it through the CRM client. Failures are written to
 * the UI logger rather than thrown, so a run always ends with one ReferenceData, possibly empty.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Dynamic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Xrm.Sdk;
using Plugins.Views;
using Plugins.ViewModel;
using Services;
using Services.Interfaces;
using PluginContract;
using Microsoft.Xrm.Sdk.Metadata;
using System;
using CsvHelper;
using Caliburn.Micro;
using System.ServiceModel;
using Microsoft.Xrm.Tooling.Connector;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json;
using System.Windows;
using AttributeTypeCode = Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode;

namespace Plugins
{
    /// <summary>
    /// Exported through MEF; InheritedExport also exports subclasses, and the NonShared policy
    /// gives each import its own plugin instance with its own view model.
    /// </summary>
    [PluginMetadata(
        typeof(CreateEntity),
        "Create or Update CRM records",
        "This is a generic plugin to create or Update records for any entity")]
    [InheritedExport]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class CreateEntity : BasePlugin<CreateEntityPluginViewModel, CreateEntityPluginView>, PluginContract.IPlugin
    {
        #region Constructor

        /// <summary>
        /// MEF supplies the container, repository and logger when it builds the plugin.
        /// </summary>
        [ImportingConstructor]
        public CreateEntity(CompositionContainer compositionContainer, ICrmRepository crmRepository,
            IUILogger UILogger)
        {
            CompositionContainer = compositionContainer;
            CrmRepository = crmRepository;
            MinIterations = 1;
            MaxIterations = 1;
            this.UILogger = UILogger;
        }

        #endregion Constructor

        #region Methods

        #region Configuration

        /// <summary>
        ///     Json string for serializing the configuration
        /// </summary>
        public string Configuration
        {
            get
            {
                // Any exception yields an empty string, for example when no entity is selected and
                // reading LogicalName on a null metadata object throws.
                try
                {
                    // The provider's Type is written as a type name string that InitConfiguration
                    // resolves again with Type.GetType. Settings are taken from the provider's
                    // live UI first, then from the line's stored text, then empty, and are Base64
                    // encoded so they travel as one opaque string.
                    return JsonConvert.SerializeObject(new
                    {
                        EntityName = ViewModel.SelectedEntityMetaDataName.LogicalName,
                        UpdateEntity = ViewModel.UpdateEntity,
                        CRMAttributeConfigLines = ViewModel.CRMAttributeConfigLines
                            .Where(item => item.SelectedAttribute != null && item.SelectedDataProvider != null) //A line without attribute or provider fills nothing: it isn't saved
                            .Select(item => new
                            {
                                Attribute = item.SelectedAttribute.LogicalName,
                                DataProvider = item.SelectedDataProvider.GetType(),
                                Configuration = Convert.ToBase64String(Encoding.UTF8.GetBytes((item.SelectedDataProvider as IUIConfiguration)?.GetConfigData() ?? item.Configuration ?? string.Empty))
                            })
                    });
                }
                catch (Exception)
                {
                    // InitConfiguration treats this empty string as no configuration and builds no
                    // lines.
                    return string.Empty;
                }
            }
        }

        /// <summary>
        ///     Initialize the configuration
        /// </summary>
        #endregion Configuration
        public void InitConfiguration(string configuration)
        {
            // Runs before the empty check, so the view model gets a way back to this plugin even
            // when nothing is loaded.
            ViewModel.SetIPlugin(() => this);
            if (configuration != string.Empty)
            {
                ExpandoObjectConverter converter = new ExpandoObjectConverter();
                // ExpandoObjectConverter turns nested objects and arrays into expandos and lists,
                // so the members below are read by name at run time.
                dynamic config = JsonConvert.DeserializeObject<ExpandoObject>(configuration, converter);
                string entityName = config.EntityName as string;
                if (entityName != string.Empty)
                {
                    // Blocks on the asynchronous repository calls with Result.
                    EntityMetaDataItem entity = CrmRepository.GetCrmServicesEntityMetadataAsync(entityName).Result;
                    // The full entity list, sorted by schema name, is filled before the selection
                    // is set so the selected entity is among the bound items.
                    ViewModel.EntityMetaDataName =
                        new BindableCollection<EntityMetadata>(CrmRepository.GetCrmServicesAllEntitiesAsync().Result
                            .Select(s => s.EntityMetadata).OrderBy(o => o.SchemaName));
                    // When HasAttr reports no UpdateEntity member, the plugin falls back to
                    // creating records.
                    var updateEntity = HasAttr(config, "UpdateEntity") ? (bool)config.UpdateEntity : false;
                    ViewModel.UpdateEntity = updateEntity;
                    ViewModel.SelectedEntityMetaDataName = entity.EntityMetadata;

                    foreach (var item in config.CRMAttributeConfigLines)
                    {
                        var attributeName = item.Attribute as string;
                        // Saved lines with an empty attribute name are skipped.
                        if (attributeName != string.Empty)
                        {
                            var itemConfiguration = item.Configuration as string;
                            var attribute = ViewModel.SelectedEntityMetaDataName.Attributes
                                .SingleOrDefault(a => a.LogicalName == attributeName);
                            if (attribute == null) continue; //the entity no longer has that attribute


                            // The provider is matched by its runtime type against the saved type
                            // name; if the name no longer resolves or matches nothing, provider is
                            // null and the line is still added, which Execute later skips.
                            var provider = ViewModel.DataProviders.Where(s =>
                                    s.GetType() == Type.GetType(item.DataProvider as string))
                                .FirstOrDefault();

                            var availableDataProvider = new BindableCollection<IDataProvider>();

                            // Offers only the lazily exported providers whose metadata lists this
                            // attribute's type code; reading Value creates each provider instance.
                            foreach (IDataProvider lazyProvider in ViewModel.LazyDataProviders
                                .Where(w => w.Metadata.CrmTypeCodes.Contains(attribute.AttributeType.Value))
                                .Select(s => s.Value))
                                availableDataProvider.Add(lazyProvider);

                            string decodedConfiguration = itemConfiguration;
                            // Text that is not valid Base64 makes FromBase64String throw and is
                            // kept as is; for example "abc" (length 3, not a multiple of 4) stays
                            // "abc".
                            try
                            {
                                decodedConfiguration = Encoding.UTF8.GetString(Convert.FromBase64String(itemConfiguration));
                            }
                            catch (Exception) { }
                            (provider as IUIConfiguration)?.InitConfigData(decodedConfiguration);

                            // The line keeps the decoded text, so Execute and the Configuration
                            // getter work with plain settings.
                            ViewModel.CRMAttributeConfigLines.Add(new CRMAttributeConfigLine
                            {
                                SelectedAttribute = attribute,
                                SelectedDataProvider = provider,
                                Configuration = decodedConfiguration,
                                AvailableDataProvider = availableDataProvider
                            });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The work runs on a thread-pool thread; every path returns an array of exactly one
        /// ReferenceData.
        /// </summary>
        public async Task<ReferenceData[]> Execute(ExecuteLog execLog)
        {
            return await Task.Run(() =>
            {
                ReferenceData data = new ReferenceData();
                // Without a ready client no provider is touched and an empty ReferenceData is
                // returned.
                if (!CrmRepository.CrmClient.IsReady) return new ReferenceData[] {data};

                // Dictionary.Add throws on a repeated attribute name; the catch around the line
                // logs it and the remaining lines still run.
                Dictionary<string, CrmDataTypeWrapper> dataCollection = new Dictionary<string, CrmDataTypeWrapper>();
                // Filled by the first random-name line only, so every name field in one run comes
                // from the same generated person.
                dynamic person = null;
                dynamic account = null;
                foreach (CRMAttributeConfigLine line in ViewModel.CRMAttributeConfigLines)
                {
                    if (line.SelectedDataProvider == null) continue;
                    try
                    {
                        // Each provider learns the target entity, attribute and parent record
                        // before it produces data.
                        line.SelectedDataProvider.Init(ViewModel.SelectedEntityMetaDataName.LogicalName,
                            line.SelectedAttribute.LogicalName, execLog.ParentReferenceData);

                        IUIConfiguration currentDataProvider = line.SelectedDataProvider as IUIConfiguration;
                        // Execute runs off the UI thread, so settings are pushed into a provider's
                        // UI content through the WPF dispatcher, and only when that content
                        // exists.
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            if (currentDataProvider?.Content != null)
                                currentDataProvider.InitConfigData(line.Configuration);
                        });

                        // Compares full type names, namespace included, as ToString returns them.
                        if (line.SelectedDataProvider.GetType().ToString() ==
                            "DataProvider.RandomName" && person == null)
                        {
                            person = line.SelectedDataProvider.GetData(line.Configuration);
                        }
                        else if (line.SelectedDataProvider.GetType().ToString() ==
                                 "DataProvider.RandomAccount" && account == null)
                        {
                            account = line.SelectedDataProvider.GetData(line.Configuration);
                        }

                        string stringValue = "";

                        switch (line.SelectedDataProvider.GetType().ToString() == "DataProvider.RandomName" ? line.SelectedAttribute.LogicalName : string.Empty) //The person's fields come from the random-name provider; any other provider fills its attribute itself
                        {
                            case "firstname":
                                stringValue = Convert.ToString(person.Firstname);
                                dataCollection.Add(line.SelectedAttribute.LogicalName,
                                    new CrmDataTypeWrapper(stringValue, CrmFieldType.String));
                                break;
                            case "emailaddress1":
                                stringValue = Convert.ToString(person.Email);
                                dataCollection.Add(line.SelectedAttribute.LogicalName,
                                    new CrmDataTypeWrapper(stringValue, CrmFieldType.String));
                                break;
                            case "lastname":
                                stringValue = Convert.ToString(person.Lastname);
                                dataCollection.Add(line.SelectedAttribute.LogicalName,
                                    new CrmDataTypeWrapper(stringValue, CrmFieldType.String));
                                break;
                            // The gender value goes in as an integer option value of a picklist,
                            // not as text.
                            case "gendercode":
                                int intValue = Convert.ToInt32(person.Gender);
                                dataCollection.Add(line.SelectedAttribute.LogicalName,
                                    new CrmDataTypeWrapper(intValue, CrmFieldType.Picklist));
                                break;
                            // A random-name line bound to any attribute other than the four above,
                            // and every line of another provider, lands here.
                            default:
                                try
                                {
                                    // The provider receives the values gathered so far, so the
                                    // order of lines decides what it can see; values added before
                                    // a failing key remain.
                                    foreach (KeyValuePair<string, CrmDataTypeWrapper> item in line.SelectedDataProvider
                                        .GetDictionary(line.Configuration, dataCollection))
                                        dataCollection.Add(item.Key, item.Value);
                                }
                                catch (Exception e)
                                {
                                    UILogger.ProgressMessage = string.Format("Exception: {0}", e.Message);
                                }

                                break;
                        }
                    }
                    catch (Exception ex)
                    {
                        UILogger.ProgressMessage = string.Format("Exception: {0}", ex.Message);
                    }
                }

                try
                {
                    UILogger.ProgressMessage = string.Format("Currently creating {0}", ViewModel.SelectedEntityMetaDataName.LogicalName);
                    if (ViewModel.UpdateEntity)
                    {
                        // Updates the parent record: entity name and id come from the parent
                        // reference, the id attribute from the selected entity's metadata. If the
                        // call returns false, data stays empty.
                        if (CrmRepository.CrmClient.UpdateEntity(execLog.ParentReferenceData.EntityLogicalName,
                            ViewModel.SelectedEntityMetaDataName.PrimaryIdAttribute,
                            execLog.ParentReferenceData.EntityId, dataCollection, string.Empty, false, new Guid()))
                        {
                            data.EntityId = execLog.ParentReferenceData.EntityId;
                            data.EntityLogicalName = execLog.ParentReferenceData.EntityLogicalName;
                            data.Columns = dataCollection;
                        }
                    }
                    else
                    {
                        // Success is judged by the client's last exception being null, not by the
                        // returned id.
                        Guid recordId = CrmRepository.CrmClient.CreateNewRecord(ViewModel.SelectedEntityMetaDataName.LogicalName, dataCollection, string.Empty);

                        if (CrmRepository.CrmClient.LastCrmException != null)
                            UILogger.ProgressMessage = string.Format("Error: {0}", CrmRepository.CrmClient.LastCrmError);
                        else
                        {
                            data.EntityId = recordId;
                            data.EntityLogicalName = ViewModel.SelectedEntityMetaDataName.LogicalName;
                            data.Columns = dataCollection;
                        }
                    }
                }
                catch (FaultException<OrganizationServiceFault> ex)
                {
                    UILogger.ProgressMessage = "The application terminated with an error.";
                    UILogger.ProgressMessage = string.Format("Timestamp: {0}", ex.Detail.Timestamp);
                    UILogger.ProgressMessage = string.Format("Code: {0}", ex.Detail.ErrorCode);
                    UILogger.ProgressMessage = string.Format("Message: {0}", ex.Detail.Message);
                }
                catch (TimeoutException ex)
                {
                    UILogger.ProgressMessage = "The application terminated with an error.";
                    UILogger.ProgressMessage = string.Format("Message: {0}", ex.Message);
                    UILogger.ProgressMessage = string.Format("StackTrace: {0}", ex.StackTrace);
                }
                catch (Exception ex)
                {
                    UILogger.ProgressMessage = "The application terminated with an error.";
                    UILogger.ProgressMessage = string.Format("Message: {0}", ex.Message);
                }


                // On any failure this is the empty ReferenceData created at the start.
                return new[] {data};
            });
        }

        private PluginContract.IPlugin GetThis()
        {
            return this;
        }

        #endregion Methods
    }
}
