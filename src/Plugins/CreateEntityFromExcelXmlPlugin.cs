/*
 * Creates one record of a chosen entity per execution, filling its attributes either from data
 * providers or from a randomly picked row of an Excel XML file. The view model holds the selected
 * entity, the file path, the parsed rows and one config line per attribute. Configuration saves
 * these as JSON and InitConfiguration rebuilds them, so the JSON written by one is the input of
 * the other. Execute walks the config lines in order and collects attribute values into one
 * dictionary keyed by logical name. It then creates the record through the repository's CRM client
 * and returns it as reference data, or returns nothing on failure.
 */
using PluginContract;
using Services.Interfaces;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Plugins.ViewModel;
using Newtonsoft.Json;
using Plugins.Views;
using Microsoft.Xrm.Tooling.Connector;
using System.ServiceModel;
using Microsoft.Xrm.Sdk.Metadata;
using System.IO;
using Microsoft.Xrm.Sdk;
using XMLReader;
using Caliburn.Micro;
using IPlugin = PluginContract.IPlugin;

namespace Plugins
{
    [PluginMetadata(typeof(CreateEntityFromExcelXmlPlugin),
    "Create Records from Excel Xml",
    "This is a plugin to create records for any entity from an XML Excel File")]
    [InheritedExport]
    [PartCreationPolicy(CreationPolicy.NonShared)]//Must be configured for every export
    public partial class CreateEntityFromExcelXmlPlugin : BasePlugin<CreateEntityFromExcelXmlPluginViewModel, CreateEntityFromExcelXmlPluginView>, IPlugin
    {

        List<Tuple<string, List<OptionMetadata>>> Options = new List<Tuple<string, List<OptionMetadata>>>();
        /// <summary>
        /// Kept as a field so successive Execute calls on this instance draw from one random
        /// sequence.
        /// </summary>
        Random random = new Random();
        /// <summary>
        /// MEF calls this when composing the plugin and supplies the container, the repository and
        /// the logger.
        /// </summary>
        [ImportingConstructor]
        public CreateEntityFromExcelXmlPlugin(CompositionContainer compositionContainer,
                                               ICrmRepository crmRepository,IUILogger UILogger)
        {
            CompositionContainer = compositionContainer;
            CrmRepository = crmRepository;

            MinIterations = 1;
            MaxIterations = 1;
            this.UILogger = UILogger;
        }


        #region IPlugin
        /// <summary>
        /// Produces the JSON that InitConfiguration reads back: entity logical name, file path and
        /// one entry per line that has an attribute.
        /// </summary>
        public string Configuration
        {
            get
            {
                try
                {
                    // The provider is saved as its Type, which InitConfiguration resolves again by
                    // name. A provider implementing IUIConfiguration saves its own GetConfigData
                    // result, and if that result is null the line's Configuration string is saved.
                    return JsonConvert.SerializeObject(new
                    {
                        Path = ViewModel.Path,
                        EntityName = ViewModel.SelectedEntityMetaData.LogicalName,
                        CRMAttributeConfigLines = ViewModel.CRMAttributeConfigLines
                                                .Where(item => item.SelectedAttribute != null) //A line without attribute fills nothing: it isn't saved
                                                .Select(item => new
                                                {
                                                    Attribute = item.SelectedAttribute.LogicalName,
                                                    DataProvider = item.SelectedDataProvider != null ? item.SelectedDataProvider.GetType() : null,
                                                    Configuration = (item.SelectedDataProvider as IUIConfiguration)?.GetConfigData() ?? item.Configuration
                                                })
                    });
                }
                catch (Exception)//If it fails just save it without configuration at all
                {
                    // Any exception, for example a null SelectedEntityMetaData when no entity is
                    // chosen, yields an empty string, which InitConfiguration treats as nothing
                    // saved.
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Restores the view model from the JSON written by Configuration; the entity is selected
        /// first because the attribute lookups below read its metadata.
        /// </summary>
        public void InitConfiguration(string configuration)
        {

            ViewModel.SetIPlugin(() => this);

            // An empty string means nothing was saved, so only the plugin link above is set.
            if (configuration != string.Empty)
            {
                var converter = new Newtonsoft.Json.Converters.ExpandoObjectConverter();
                // ExpandoObjectConverter turns the JSON into nested dynamic objects, so saved
                // members such as CRMAttributeConfigLines are read by name.
                dynamic config = Newtonsoft.Json.JsonConvert.DeserializeObject<System.Dynamic.ExpandoObject>(configuration, converter);
                
                var entityName = config.EntityName as string;
                if (entityName != string.Empty)
                {
                    // SingleOrDefault gives null when the saved entity is absent from the loaded
                    // metadata and throws if two entries share the name.
                    EntityMetadata selectedEntityMetadata = ViewModel.EntityMetaData.SingleOrDefault(e => e.LogicalName == entityName);
                    ViewModel.SelectedEntityMetaData = selectedEntityMetadata;
                    var path = config.Path as string;
                    if (path != string.Empty)
                    {
                        ViewModel.Path = path;
                    }
                    ViewModel.CRMAttributeConfigLines.Clear(); //The saved lines replace those that setting Path made from the file's header

                    foreach (var item in config.CRMAttributeConfigLines)
                    {
                        var attributeName = item.Attribute as string;

                        if (attributeName != string.Empty)
                        {
                            var attributeConfiguration = item.Configuration as string;
                            var attribute = ViewModel.SelectedEntityMetaData.Attributes.SingleOrDefault(a => a.LogicalName == attributeName);
                            if (attribute == null) continue; //the entity no longer has that attribute
                            // Matching is by runtime type: the saved type name is resolved with
                            // Type.GetType and compared with each provider instance's GetType,
                            // giving null when none matches; a matched IUIConfiguration provider
                            // then receives the saved configuration string.
                            var dataProvider = ViewModel.DataProviders.Where(s => s.GetType() == Type.GetType(item.DataProvider as string ?? string.Empty)).FirstOrDefault(); //A line without provider was saved with DataProvider null
                            (dataProvider as IUIConfiguration)?.InitConfigData(attributeConfiguration);

                            BindableCollection<IDataProvider> dataProviderBindableCollection = new BindableCollection<IDataProvider>();
                            // Offers only the providers whose declared CrmTypeCodes include this
                            // attribute's type; reading Value creates each lazy provider.
                            foreach (var lazyProvider in ViewModel.LazyDataProviders.Where(w => w.Metadata.CrmTypeCodes.Contains(attribute.AttributeType.Value))
                                                                          .Select(s => s.Value))
                            {
                                dataProviderBindableCollection.Add(lazyProvider);
                            }

                            ViewModel.CRMAttributeConfigLines.Add(new CRMAttributeConfigLine
                            {
                                SelectedAttribute = attribute,
                                SelectedDataProvider = dataProvider,
                                Configuration = attributeConfiguration,
                                AvailableDataProvider = dataProviderBindableCollection

                            });

                        }

                    }
                }

            }
        }


        /// <summary>
        /// Runs the work on a thread-pool task and returns at most one ReferenceData, for the
        /// record it created.
        /// </summary>
        public async Task<ReferenceData[]> Execute(ExecuteLog execLog)
        {


            return await Task.Run(() =>
            {
                var rds = new List<ReferenceData>();

                // Without a ready client nothing is attempted and an empty array is returned.
                if (!CrmRepository.CrmClient.IsReady)
                    return rds.ToArray();

                // Shared by all lines: each provider's GetDictionary receives the values gathered
                // so far, so a line can depend on those above it, and the finished dictionary
                // becomes the record's fields.
                var columns = new Dictionary<string, CrmDataTypeWrapper>();

                Data randomlyChosenRow = null;
                foreach (var line in ViewModel.CRMAttributeConfigLines)
                {

                    if (line.SelectedDataProvider != null)//If there is selected provider use that 
                    {
                        try
                        {
                            // Init tells the provider which entity and attribute it fills and
                            // hands it the parent reference data from the execution log.
                            line.SelectedDataProvider.Init(ViewModel.SelectedEntityMetaData.LogicalName, line.SelectedAttribute.LogicalName,
                                    execLog.ParentReferenceData);

                            var providerDictionary = line.SelectedDataProvider.GetDictionary(line.Configuration, columns);
                            foreach (var item in providerDictionary)
                            {

                                    // A key already present makes Add throw; the catch below logs
                                    // it, and the provider's entries after that key are not added.
                                    columns.Add(item.Key, item.Value);
                            }



                        }
                        catch (Exception ex)//Error from IDataProvider not in service!
                        {
                            UILogger.ProgressMessage = $"Exception: {ex.Message}";
                            continue; //Skip this specific provider
                        }
                    }
                    else //If there is no selected provider use the value from the excel file
                    {
                            // A line with neither a provider nor an attribute contributes nothing.
                            if (line.SelectedAttribute != null)
                            {
                                
                            // The row is drawn on the first line that needs file data and reused
                            // until Execute ends; with 5 data rows random.Next(5) yields 0 to 4,
                            // selecting one of them.
                            if (randomlyChosenRow == null)
                            {

                                var XmlDataWithoutHeader = ViewModel.XmlData; //XmlParser already left out the Excel Header
                                randomlyChosenRow = XmlDataWithoutHeader.ElementAt(random.Next(XmlDataWithoutHeader.Count())); //To not make each field random we use the same random row for every CRM attribute config line
                            }
                                    // Finds the cell whose column name equals the attribute's
                                    // display label for language code 1033; SingleOrDefault throws
                                    // if two cells share that name.
                                    XMLReader.Data.CellRow crmItemFromXml = randomlyChosenRow.CellRows.Where(w => w.Name == line.SelectedAttribute
                                                                            .DisplayName.LocalizedLabels.Where(v => v.LanguageCode == 1033).SingleOrDefault()?.Label).SingleOrDefault();
                                    if (crmItemFromXml == null) continue; //The file has no column for this attribute: it stays unset
                                    // Each branch adds a value only when the cell converts to the
                                    // attribute's type; types without a case stay unset unless a
                                    // provider fills them.
                                    switch (line.SelectedAttribute.AttributeType)
                                    {
                                        case AttributeTypeCode.Boolean:
                                            bool boolResult = false;
                                            if (bool.TryParse(crmItemFromXml.Value, out boolResult)) //An empty or unreadable cell leaves the attribute unset
                                                columns.Add(line.SelectedAttribute.LogicalName, new CrmDataTypeWrapper(boolResult, CrmFieldType.CrmBoolean));
                                            break;

                                        case AttributeTypeCode.Money:
                                            decimal decimalResult = 0;
                                            // For example "1,234.50" parses to 1234.50, because
                                            // NumberStyles.Number allows thousands separators and
                                            // InvariantCulture fixes the point as decimal
                                            // separator.
                                            if (decimal.TryParse(crmItemFromXml.Value, NumberStyles.Number, CultureInfo.InvariantCulture, out decimalResult)) //Excel writes numbers with a point
                                                columns.Add(line.SelectedAttribute.LogicalName, new CrmDataTypeWrapper(decimalResult, CrmFieldType.CrmMoney));
                                            break;

                                        case AttributeTypeCode.Integer:
                                            Int32 intResult = 0;
                                            // Parsed with the current culture; text outside the
                                            // Int32 range fails to parse and leaves the attribute
                                            // unset.
                                            if (Int32.TryParse(crmItemFromXml.Value, out intResult))
                                                columns.Add(line.SelectedAttribute.LogicalName, new CrmDataTypeWrapper(intResult, CrmFieldType.CrmNumber));
                                            break;

                                        case AttributeTypeCode.Picklist:
                                            try
                                            {
                                                // Takes the first option whose 1033 label equals the
                                                // cell text exactly and stores its numeric Value. An
                                                // option without a 1033 label makes the Label access
                                                // throw, which the catch absorbs, so the attribute
                                                // stays unset.
                                                var selectedValue = GetPicklistOptions(line.SelectedAttribute.EntityLogicalName, line.SelectedAttribute.LogicalName).Where(w => w.Label.LocalizedLabels.Where(v => v.LanguageCode == 1033).SingleOrDefault().Label == crmItemFromXml.Value).FirstOrDefault();

                                                if (selectedValue != null)
                                                    columns.Add(line.SelectedAttribute.LogicalName, new CrmDataTypeWrapper(selectedValue.Value, CrmFieldType.Picklist));
                                            }
                                            catch (Exception) {  } //If something when wrong we do not want to add that item aswell as not to crash
                                            break;

                                        case AttributeTypeCode.String:
                                            // Text is stored exactly as read, an empty cell
                                            // included.
                                            columns.Add(line.SelectedAttribute.LogicalName, new CrmDataTypeWrapper(crmItemFromXml.Value, CrmFieldType.String));
                                            break;

                                        default:
                                            break;
                                    }//End of Type Switch

                            }//End if Sel Attribute != null
                        

                    }//End of else DataProvider == null

                }//End of foreach CrmAttributeLine

                try
                {
                    var rd = new ReferenceData();
                    // Sends all gathered columns to the client's CreateNewRecord for the selected
                    // entity; the returned id identifies the new record.
                    rd.EntityId = CrmRepository.CrmClient.CreateNewRecord(ViewModel.SelectedEntityMetaData.LogicalName,
                        columns, "", false, new Guid());

                    rd.EntityLogicalName = ViewModel.SelectedEntityMetaData.LogicalName;

                    rd.Columns = columns;

                    // The tooling client can report a failure through LastCrmException and
                    // LastCrmError instead of throwing, so the record is returned only when no
                    // exception is recorded.
                    if (CrmRepository.CrmClient.LastCrmException != null)
                    {
                        UILogger.ProgressMessage = $"Error: {CrmRepository.CrmClient.LastCrmError}";
                    }
                    else
                    {
                        rds.Add(rd);
                    }
                }
                catch (FaultException<OrganizationServiceFault> ex)
                {
                    // A service fault carries its timestamp, code and message in Detail, and each
                    // is written as its own progress message.
                    UILogger.ProgressMessage = "The application terminated with an error.";
                    UILogger.ProgressMessage = $"Timestamp: {ex.Detail.Timestamp}";
                    UILogger.ProgressMessage = $"Code: {ex.Detail.ErrorCode}";
                    UILogger.ProgressMessage = $"Message: {ex.Detail.Message}";
                }
                catch (System.TimeoutException ex)
                {
                    // Timeouts also log the stack trace so the failing call can be located.
                    UILogger.ProgressMessage = "The application terminated with an error.";
                    UILogger.ProgressMessage = $"Message: {ex.Message}";
                    UILogger.ProgressMessage = $"StackTrace: {ex.StackTrace}";
                }
                catch (Exception ex)
                {
                    UILogger.ProgressMessage = "The application terminated with an error.";
                    UILogger.ProgressMessage = $"Message: {ex.Message}";
                }
                


                // Empty after any failure above, otherwise holding the one created record.
                return rds.ToArray();
            });


        }






        #endregion IPlugin



    }
}
