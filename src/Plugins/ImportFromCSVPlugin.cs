/*
 * Creates Dynamics CRM records of one chosen entity from the rows of a table loaded from a CSV
 * file, and saves and restores that setup as JSON. The Configuration getter writes the view
 * model's entity, path, CSV text and attribute lines. InitConfiguration reads the same shape back,
 * reloads entity metadata and rebuilds the lines before calling LoadData. Execute walks every
 * table row on a background task. It fills each attribute either from a data provider or by
 * converting the row's cell for the attribute type, then creates one record per row and returns
 * reference data for the rows the client created without error.
 */
using Caliburn.Micro;
using Model;
using Plugins.Views;
using Plugins.ViewModel;
using PluginContract;
using Services.Interfaces;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using System.Windows.Threading;
using System.Dynamic;
using Microsoft.Xrm.Sdk.Metadata;
using System.Windows;
using System.Windows.Input;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Converters;
using Microsoft.Xrm.Tooling.Connector;
using Newtonsoft.Json;
using Microsoft.Xrm.Sdk;
using System.ServiceModel;
using System.Data;
using System.Threading.Tasks;
using Microsoft.Xrm.Sdk.Messages;
using IPlugin = PluginContract.IPlugin;

namespace Plugins
{
    [PluginMetadata(typeof(ImportfromCSVPlugin), "Create Records from CSV", "This is a plugin to create records from CSV files. (Comma seperated). Use record id to like accountid to import every record just once.")]
    [InheritedExport]
    [PartCreationPolicy(System.ComponentModel.Composition.CreationPolicy.NonShared)]
    public partial class ImportfromCSVPlugin : BasePlugin<ImportFromCSVPluginViewModel, ImportFromCSVPluginView>, IPlugin
    {
        private List<Tuple<string, List<OptionMetadata>>> Options = new List<Tuple<string, List<OptionMetadata>>>();
        Random random = new Random();
        #region Constructors

        /// <summary>
        /// MEF builds each instance through this constructor, supplying the composition container,
        /// the CRM repository and the UI logger; both iteration bounds are set to 1.
        /// </summary>
        [ImportingConstructor]
        public ImportfromCSVPlugin(CompositionContainer compositionContainer
            , ICrmRepository crmRepository
            , IUILogger UILogger) : base()
        {
            this.CompositionContainer = compositionContainer;
            this.CrmRepository = crmRepository;

            this.MinIterations = 1;
            this.MaxIterations = 1;

            this.UILogger = UILogger;
        }
        #endregion Constructors

        #region IPlugin Members
        /// <summary>
        /// Serializes the current setup to JSON. For each kept line, the provider's own
        /// configuration, when it implements IUIConfiguration, takes precedence over the text
        /// stored on the line. DataProvider is a System.Type and is written as a string, which
        /// InitConfiguration passes to Type.GetType.
        /// </summary>
        public string Configuration
        {
            get
            {
                try
                {
                    var config = new
                    {
                        Path = this.ViewModel.Path,
                        EntityName = this.ViewModel.SelectedEntityMetaDataName.LogicalName,
                        CSV = ViewModel.CSV,
                        CRMAttributeConfigLines = from item in ViewModel.CRMAttributeConfigLines
                                                  where item.SelectedAttribute != null //A line without attribute fills nothing: it isn't saved
                                                  select new
                                                  {
                                                      Attribute = item.SelectedAttribute.LogicalName,
                                                      DataProvider = item.SelectedDataProvider?.GetType(),
                                                      Configuration = (item.SelectedDataProvider as IUIConfiguration)?.GetConfigData() ?? item.Configuration
                                                  }
                    };
                    return JsonConvert.SerializeObject(config);
                }
                catch (Exception ex)
                {
                    // Any failure yields an empty string, for example when no entity is selected
                    // and SelectedEntityMetaDataName is null. InitConfiguration treats an empty
                    // string as nothing to restore.
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Restores a setup written by Configuration. The view model always gets the plugin
        /// callback first, even for an empty string, and nothing else happens when the string or
        /// the saved entity name is empty. Metadata calls block on .Result, so the restore runs
        /// synchronously on the caller's thread.
        /// </summary>
        public void InitConfiguration(string configuration)
        {
            this.ViewModel.SetIPlugin(() => this);
            if (configuration != string.Empty)
            {
                // ExpandoObjectConverter turns the JSON into nested ExpandoObjects whose members
                // are read dynamically; the attribute lines come back as a list of such objects.
                var converter = new ExpandoObjectConverter();
                dynamic deserializedConfiguration = JsonConvert.DeserializeObject<ExpandoObject>(configuration, converter);

                //Same order as in Configuration Property

                if (deserializedConfiguration.EntityName as string != string.Empty)
                {
                    EntityMetaDataItem entityMetadataItem = CrmRepository.GetCrmServicesEntityMetadataAsync(deserializedConfiguration.EntityName as string).Result;
                    this.ViewModel.EntityMetaDataName =
                        new BindableCollection<EntityMetadata>(CrmRepository.GetCrmServicesAllEntitiesAsync().Result
                        .Select(s => s.EntityMetadata).OrderBy(o => o.SchemaName));

                    this.ViewModel.SelectedEntityMetaDataName = entityMetadataItem.EntityMetadata;

                    // The as-string casts give null for a null or non-string value, and null
                    // differs from string.Empty, so such a Path or CSV is still assigned, as null.
                    if (deserializedConfiguration.Path as  string != string.Empty)
                    {
                        this.ViewModel.Path = deserializedConfiguration.Path as string;
                    }


                    if (deserializedConfiguration.CSV as string != string.Empty)
                    {
                        this.ViewModel.CSV = deserializedConfiguration.CSV as string;
                    }


                    foreach (dynamic item in deserializedConfiguration.CRMAttributeConfigLines)
                    {
                        var attributeName = item.Attribute as string;
                        if (attributeName != string.Empty)
                        {
                            var attributeConfiguration = item.Configuration as string;
                            var attribute = this.ViewModel.SelectedEntityMetaDataName.Attributes.SingleOrDefault(a => a.LogicalName == attributeName);
                            if (attribute == null) continue; //the entity no longer has that attribute
                            var dataProviders = this.ViewModel.DataProviders;

                            var availableDataProviders = new BindableCollection<IDataProvider>();

                            // Only providers whose metadata lists the attribute's type code are
                            // offered; reading .Value creates each matching lazy provider.
                            foreach (var s in this.ViewModel.LazyDataProviders.Where(w => w.Metadata.CrmTypeCodes.Contains(attribute.AttributeType.Value)).Select(s => s.Value))
                            {
                                availableDataProviders.Add(s);
                            }
                            //We need to init the lines, but only once

                            if (this.ViewModel.CRMAttributeConfigLines.Where(w => w.SelectedAttribute.LogicalName == item.Attribute).Count() == 0)
                            {
                                // Because of the check above, an attribute repeated in the JSON
                                // keeps only its first entry, and a line already present for that
                                // attribute is not replaced.
                                if (item.DataProvider != null)
                                {
                                    // The saved provider is looked up by exact runtime type among
                                    // ViewModel.DataProviders, not in the list built above. If the
                                    // type name no longer resolves, Type.GetType returns null,
                                    // nothing matches, and the line is added with a null provider,
                                    // so Execute reads that attribute from the CSV.
                                    var selectedDataProvider = dataProviders.Where(s => s.GetType() == (Type.GetType(item.DataProvider as string))).FirstOrDefault();
                                    (selectedDataProvider as IUIConfiguration)?.InitConfigData(attributeConfiguration);

                                    this.ViewModel.CRMAttributeConfigLines.Add(new CRMAttributeConfigLine()
                                    {
                                        SelectedAttribute = attribute,
                                        SelectedDataProvider = selectedDataProvider,
                                        Configuration = attributeConfiguration,
                                        AvailableDataProvider = availableDataProviders
                                    });
                                }
                                else
                                {
                                    // With no saved provider the line keeps only its configuration
                                    // text and the available list, and Execute fills it from the
                                    // CSV column.
                                    this.ViewModel.CRMAttributeConfigLines.Add(new CRMAttributeConfigLine()
                                    {
                                        SelectedAttribute = attribute,
                                        Configuration = attributeConfiguration,
                                        AvailableDataProvider = availableDataProviders
                                    });
                            }
                            }
                        }
                    }

                    // LoadData runs once, after the entity, path, CSV and every line have been
                    // restored.
                    this.ViewModel.LoadData();
                                                            
                }
            }
        }



        /// <summary>
        /// Runs the whole import on a thread-pool thread via Task.Run. If the CRM client isn't
        /// ready, no row is touched and an empty array comes back. A failure on one attribute or
        /// one record is logged and the loop moves on, so the result can be shorter than the row
        /// count.
        /// </summary>
        public async Task<ReferenceData[]> Execute(ExecuteLog execLog)
        {
            return await Task.Run(() =>
            {
                List<ReferenceData> referenceDatas = new List<ReferenceData>();
                if (CrmRepository.CrmClient.IsReady)
                {
                    foreach (DataRow row in ViewModel.GenericTable.Rows)
                    {
                        // A fresh dictionary per row collects values keyed by attribute logical
                        // name; it is both the create payload and the returned Columns.
                        Dictionary<string, CrmDataTypeWrapper> values = new Dictionary<string, CrmDataTypeWrapper>();
                        foreach (CRMAttributeConfigLine line in this.ViewModel.CRMAttributeConfigLines)
                        {
                            if (line.SelectedDataProvider != null)
                            {
                                try
                                {
                                    //Set Inital context, logical name, attribute

                                    line.SelectedDataProvider.Init(this.ViewModel.SelectedEntityMetaDataName.LogicalName, line.SelectedAttribute.LogicalName, execLog.ParentReferenceData);
                                    // The provider receives the values built so far for this row,
                                    // so a line can depend on earlier lines and line order
                                    // matters. Dictionary.Add throws on a key already present; the
                                    // catch logs it and drops the provider's remaining items,
                                    // while items already added stay.
                                    var returnData = line.SelectedDataProvider.GetDictionary(line.Configuration, values);
                                    foreach (var dictionaryItem in returnData)
                                    {
                                        values.Add(dictionaryItem.Key, dictionaryItem.Value);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    UILogger.ProgressMessage = string.Format("Error, {0}, line: {1},  {2}", PluginType, line.SelectedAttribute.LogicalName, ex.Message);
                                    continue;
                                }

                            }
                            else
                            {
                                try
                                {
                                    // The table column must be named after the attribute's logical
                                    // name; a missing column throws, the outer catch logs it, and
                                    // the attribute stays unset. A DBNull cell reads as null.
                                    var csvValue = row.Field<string>(line.SelectedAttribute.LogicalName);

                                    switch (line.SelectedAttribute.AttributeType.Value)
                                    {
                                        case AttributeTypeCode.Uniqueidentifier:
                                            // new Guid throws on null or malformed text; the outer
                                            // catch logs that and leaves the attribute out.
                                            values.Add(line.SelectedAttribute.LogicalName, new CrmDataTypeWrapper(new Guid(csvValue), CrmFieldType.UniqueIdentifier));
                                            break;
                                        case AttributeTypeCode.Lookup:
                                            // A lookup cell must hold the related record's GUID,
                                            // and the reference uses the first target entity
                                            // listed in the lookup's metadata.
                                            values.Add(line.SelectedAttribute.LogicalName, new CrmDataTypeWrapper(new Guid(csvValue), CrmFieldType.Lookup, ((LookupAttributeMetadata)line.SelectedAttribute).Targets[0]));
                                            break;
                                        case AttributeTypeCode.String:
                                            values.Add(line.SelectedAttribute.LogicalName, new CrmDataTypeWrapper(csvValue, CrmFieldType.String));
                                            break;
                                        case AttributeTypeCode.Integer:
                                            int value = 0;
                                            if (int.TryParse(csvValue, out value)) //An empty or unreadable cell leaves the attribute unset
                                                values.Add(line.SelectedAttribute.LogicalName, new CrmDataTypeWrapper(value, CrmFieldType.CrmNumber));
                                            break;
                                        case AttributeTypeCode.Decimal:
                                            decimal convertedDecimal = 0;
                                            // decimal.TryParse uses the current culture, so the
                                            // same text can parse differently on machines with
                                            // different number formats; under a comma-decimal
                                            // culture "1,5" gives 1.5.
                                            if (decimal.TryParse(csvValue, out convertedDecimal))
                                                values.Add(line.SelectedAttribute.LogicalName, new CrmDataTypeWrapper(convertedDecimal, CrmFieldType.CrmDecimal));
                                            break;
                                        case AttributeTypeCode.Money:
                                            decimal convertedCurrency = 0;
                                            if (decimal.TryParse(csvValue, out convertedCurrency))
                                                values.Add(line.SelectedAttribute.LogicalName, new CrmDataTypeWrapper(convertedCurrency, CrmFieldType.CrmMoney));
                                            break;
                                        case AttributeTypeCode.Boolean:
                                            bool convertedBoolean = false;
                                            // bool.TryParse accepts only "true" or "false" in any
                                            // letter case, so cells such as "1" or "yes" leave the
                                            // attribute unset.
                                            if (bool.TryParse(csvValue, out convertedBoolean))
                                                values.Add(line.SelectedAttribute.LogicalName, new CrmDataTypeWrapper(convertedBoolean, CrmFieldType.CrmBoolean));
                                            break;
                                        case AttributeTypeCode.Picklist:
                                            try
                                            {
                                                // The cell is compared with each option's label in
                                                // language code 1033, and the first match supplies
                                                // the option's value. An option without such a label
                                                // makes SingleOrDefault return null and .Label
                                                // throw, which the inner catch logs. A cell that
                                                // matches no label also leaves the attribute unset.
                                                var selectedValue = this.GetPicklistOptions(line.SelectedAttribute.EntityLogicalName, line.SelectedAttribute.LogicalName).Where(w => w.Label.LocalizedLabels.Where(v => v.LanguageCode == 1033).SingleOrDefault().Label == csvValue).FirstOrDefault();
                                                if (selectedValue != null)
                                                {
                                                    values.Add(line.SelectedAttribute.LogicalName, new CrmDataTypeWrapper(selectedValue.Value, CrmFieldType.Picklist));
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                UILogger.ProgressMessage = string.Format("Error, {0}, line: {1},  {2}", PluginType, line.SelectedAttribute.LogicalName, ex.Message);
                                            }
                                            break;
                                        default:
                                            // Attribute types without a case here, such as dates,
                                            // are not filled from the CSV; continue moves on to
                                            // the next line.
                                            continue;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    UILogger.ProgressMessage = string.Format("Error, {0}, line: {1},  {2}", PluginType, line.SelectedAttribute.LogicalName, ex.Message);
                                }

                            }
                        }

                        try
                        {
                            var referenceData = new ReferenceData();
                            // After the create call, the client's LastCrmException is checked.
                            // When it is set, the error text is logged and the row is left out of
                            // the result.
                            referenceData.EntityId = CrmRepository.CrmClient.CreateNewRecord(this.ViewModel.SelectedEntityMetaDataName.LogicalName, values);
                            referenceData.EntityLogicalName = this.ViewModel.SelectedEntityMetaDataName.LogicalName;
                            referenceData.Columns = values;
                            if (CrmRepository.CrmClient.LastCrmException != null)
                            {
                                this.UILogger.ProgressMessage = string.Format("Error: {0}", CrmRepository.CrmClient.LastCrmError);
                            }
                            else
                            {
                                referenceDatas.Add(referenceData);
                            }
                        }

                        catch (FaultException<Microsoft.Xrm.Sdk.OrganizationServiceFault> ex)
                        {
                            // Each assignment sets the logger's progress message in turn; after
                            // any of these handlers the row is left out and the next row is
                            // processed.
                            UILogger.ProgressMessage = "The application terminated with an error.";
                            UILogger.ProgressMessage = string.Format("Timestamp: {0}", ex.Detail.Timestamp);
                            UILogger.ProgressMessage = string.Format("Code: {0}", ex.Detail.ErrorCode);
                            UILogger.ProgressMessage = string.Format("Message: {0}", ex.Detail.Message);
                            continue;
                        }
                        catch (System.TimeoutException ex)
                        {
                            // A timeout also logs the stack trace, and like the other handlers it
                            // skips only this row.
                            UILogger.ProgressMessage = "The application terminated with an error.";
                            UILogger.ProgressMessage = string.Format("Message: {0}", ex.Message);
                            UILogger.ProgressMessage = string.Format("StackTrace: {0}", ex.StackTrace);
                        }
                        catch (System.Exception ex)
                        {
                            UILogger.ProgressMessage = "The application terminated with an error.";
                            UILogger.ProgressMessage = string.Format("Message: {0}", ex.Message);
                            continue;
                        }
                    }

                }
                return referenceDatas.ToArray();
            });
        }


        /// <summary>
        /// Returns this same instance, as does the callback handed to the view model in
        /// InitConfiguration.
        /// </summary>
        IPlugin GetPlugin()
        {
            return this;
        }
        #endregion IPlugin Members
    }
}
