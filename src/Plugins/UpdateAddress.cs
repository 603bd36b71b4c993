/*
 * Overwrites the address fields of the parent step's record with a randomly picked address,
 * limited to a chosen set of countries. The view model holds the chosen entity and one attribute
 * per field. Configuration saves the logical names of these choices as JSON, and InitConfiguration
 * restores them by looking each name up again in the entity's metadata. Execute loads the address
 * list through the view model and copies one entry with a randomized phone suffix. It writes seven
 * columns to the parent's record and, on success, mirrors them into the parent reference. Errors
 * are reported through the UI logger rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using PluginContract;
using System.Windows;
using System.Windows.Input;
using Plugins.Views;
using Plugins.ViewModel;
using XMLReader;
using System.Dynamic;
using Newtonsoft.Json;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Plugins;
using Newtonsoft.Json.Converters;
using System.Globalization;
using System.Data;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Tooling.Connector;
using Services;
using Services.Interfaces;
using IPlugin = PluginContract.IPlugin;

namespace Plugins
{
    [PluginMetadata(typeof(UpdateAddress), "Update Address", "This plugin creates a random address")]
    [InheritedExport]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class UpdateAddress : BasePlugin<UpdateAddressViewModel, UpdateAddressView>, IPlugin
    {
        private List<string> lines;
        /// <summary>
        /// This single generator serves both the address pick and the phone suffix.
        /// </summary>
        private Random random = new Random();

        [ImportingConstructor]
        public UpdateAddress([Import(typeof(CompositionContainer))]CompositionContainer compositionContainer, [Import(typeof(ICrmRepository))] ICrmRepository crmRepository, [Import(typeof(IDataRepository))] IDataRepository dataRepository, [Import(typeof(IUILogger))] IUILogger UILogger)
        {
            CompositionContainer = compositionContainer;
            CrmRepository = crmRepository;
            this.UILogger = UILogger;
            DataRepository = dataRepository;
            MinIterations = 1;
            MaxIterations = 1;
        }
        public string Configuration
        {
            get
            {
                try
                {
                    // Every selection must be set. A null selection throws on .LogicalName, and
                    // the catch then returns an empty string, so a partly filled form saves
                    // nothing.
                    var config = new 
                    {
                        EntityName = ViewModel.SelectedEntityMetaDataName.LogicalName,
                        Country = ViewModel.SelectedAttributeCountry.LogicalName,
                        City = ViewModel.SelectedAttributeCity.LogicalName,
                        Postalcode = ViewModel.SelectedAttributePostalcode.LogicalName,
                        Street = ViewModel.SelectedAttributeStreet.LogicalName,
                        Latitude = ViewModel.SelectedAttributeLat.LogicalName,
                        Longitude = ViewModel.SelectedAttributeLong.LogicalName,
                        Phone = ViewModel.SelectedAttributePhone.LogicalName,
                        FilteredCountry = ViewModel.FilteredCountryString
                    };
                    var json = JsonConvert.SerializeObject(config);
                    return json;
                }
                catch (Exception) { return string.Empty; }
            }
        }


        /// <summary>
        /// A Plugin can be initiallized with its previous configuration
        /// </summary>
        /// <param name="configuration"></param>
        public void InitConfiguration(string configuration)
        {
            // init the ViewModel instance of our plugin
            ViewModel.SetIPlugin(() => this);
            // An empty string means there is no saved configuration, and the view model keeps its
            // defaults.
            if (configuration != string.Empty)
            {
                ExpandoObjectConverter converter = new ExpandoObjectConverter();
                dynamic result = JsonConvert.DeserializeObject<ExpandoObject>(configuration, converter);

                // The entity is restored first because every attribute lookup below searches the
                // selected entity's Attributes.
                var EntityName = result.EntityName as string;
                if (EntityName != string.Empty)
                {
                    var entityMetadataItem = CrmRepository.GetCrmServicesEntityMetadataAsync(EntityName).Result;
                    // The full entity list is loaded, ordered by SchemaName, and then the saved
                    // entity is selected.
                    ViewModel.EntityMetaDataName = new Caliburn.Micro.BindableCollection<Microsoft.Xrm.Sdk.Metadata.EntityMetadata>(CrmRepository.GetCrmServicesAllEntitiesAsync().Result.Select(s => s.EntityMetadata).OrderBy(o => o.SchemaName));
                    ViewModel.SelectedEntityMetaDataName = entityMetadataItem.EntityMetadata;

                    try
                    {
                        // Reading a key the ExpandoObject lacks throws on dynamic access. The
                        // empty catch lets the remaining fields restore without a country filter.
                        var FilteredCountry = result.FilteredCountry as string;
                        if (FilteredCountry != string.Empty && FilteredCountry != null)
                        {
                            // For example, "Germany,France" becomes ["Germany", "France"]. Spaces
                            // are kept, so "Germany, France" would yield " France".
                            ViewModel.FilteredCountry = FilteredCountry.Split(',').ToList();
                        }
                    }
                    catch (Exception) { }

                    var Country = result.Country as string;
                    if(Country != string.Empty && Country != null)
                    {
                        // SingleOrDefault gives null when the saved name no longer exists on the
                        // entity, which clears that selection. The same pattern repeats for each
                        // field below.
                        var countryAttribute = ViewModel.SelectedEntityMetaDataName.Attributes.SingleOrDefault(a => a.LogicalName == Country);
                        ViewModel.SelectedAttributeCountry = countryAttribute;
                    }
                    var City = result.City as string;
                    if (City != string.Empty && City !=null)
                    {
                        var cityAttribute = ViewModel.SelectedEntityMetaDataName.Attributes.SingleOrDefault(a => a.LogicalName == City);
                        ViewModel.SelectedAttributeCity = cityAttribute;
                    }
                    var Postalcode = result.Postalcode as string;
                    if (Postalcode != string.Empty && Postalcode != null)
                    {
                        var postalcodeAttribute = ViewModel.SelectedEntityMetaDataName.Attributes.SingleOrDefault(a => a.LogicalName == Postalcode);
                        ViewModel.SelectedAttributePostalcode = postalcodeAttribute;
                    }
                    var Street = result.Street as string;
                    if (Street != string.Empty && Street != null)
                    {
                        var streetAttribute = ViewModel.SelectedEntityMetaDataName.Attributes.SingleOrDefault(a => a.LogicalName == Street);
                        ViewModel.SelectedAttributeStreet = streetAttribute;
                    }
                    var Latitude = result.Latitude as string;
                    if (Latitude != string.Empty && Latitude != null)
                    {
                        var latitudeAttribute = ViewModel.SelectedEntityMetaDataName.Attributes.SingleOrDefault(a => a.LogicalName == Latitude);
                        ViewModel.SelectedAttributeLat = latitudeAttribute;
                    }
                    var Longitude = result.Longitude as string;
                    if (Longitude != string.Empty && Longitude != null)
                    {
                        var longitudeAttribute = ViewModel.SelectedEntityMetaDataName.Attributes.SingleOrDefault(a => a.LogicalName == Longitude);
                        ViewModel.SelectedAttributeLong = longitudeAttribute;
                    }
                    var Phone = result.Phone as string;
                    if (Phone != string.Empty && Phone != null)
                    {
                        var phoneAttribute = ViewModel.SelectedEntityMetaDataName.Attributes.SingleOrDefault(a => a.LogicalName == Phone);
                        ViewModel.SelectedAttributePhone = phoneAttribute;
                    }
                }
            }
        }
        /// <summary>
        /// Next(100, 9999) returns 100 to 9998, and D4 pads to four digits. So 100 becomes "0100"
        /// and 9998 stays "9998".
        /// </summary>
        private string getRandom()
        {
            var s = random.Next(100, 9999).ToString("D4");
            return s;

        }
        public async Task<ReferenceData[]> Execute(ExecuteLog execLog)
        {
            return await Task.Run(() =>
            {
                // This starts empty and gets an id, name and columns only after a successful
                // update, so callers otherwise receive a blank reference.
                ReferenceData refData = new ReferenceData();
                if (CrmRepository.CrmClient.IsReady)
                {
                    try
                    {
                        Dictionary<string, CrmDataTypeWrapper> columns = new Dictionary<string, CrmDataTypeWrapper>();
                        var EntityName = execLog.ParentReferenceData.EntityLogicalName;
                        // The primary id attribute name comes from the entity chosen in the view,
                        // while the entity name comes from the parent record.
                        var primaryIdAttributeName = ViewModel.SelectedEntityMetaDataName.PrimaryIdAttribute;
                        // Only addresses whose Country is in FilteredCountry are kept. If none
                        // match, Next(0) returns 0 and indexing the empty list throws into the
                        // outer catch.
                        var AddressesToUse = ViewModel.LoadAddresses().Result.Where(w => ViewModel.FilteredCountry.Contains(w.Country)).ToList();
                        Address oldaddress = AddressesToUse[random.Next(AddressesToUse.Count)];
                        // All fields are copied except Phone, which gains a random suffix: a
                        // stored "030" with suffix "0100" becomes "(030) 0100".
                        Address newaddress = new Address { Street = oldaddress.Street, City = oldaddress.City, Country = oldaddress.Country, Postalcode = oldaddress.Postalcode, Latitude = oldaddress.Latitude, Longitude = oldaddress.Longitude, Phone = string.Format("({0}) {1}", oldaddress.Phone, getRandom()) };

                        // Keys are the chosen attributes' logical names. Mapping two fields to the
                        // same attribute makes Add throw, as does a null selection, and both end
                        // in the outer catch.
                        columns.Add(ViewModel.SelectedAttributeCountry.LogicalName, new CrmDataTypeWrapper(newaddress.Country, CrmFieldType.String));
                        columns.Add(ViewModel.SelectedAttributePostalcode.LogicalName, new CrmDataTypeWrapper(newaddress.Postalcode, CrmFieldType.String));
                        columns.Add(ViewModel.SelectedAttributeCity.LogicalName, new CrmDataTypeWrapper(newaddress.City, CrmFieldType.String));
                        columns.Add(ViewModel.SelectedAttributeStreet.LogicalName, new CrmDataTypeWrapper(newaddress.Street, CrmFieldType.String));
                        // Invariant culture reads "52.52" as 52.52 whatever the machine's decimal
                        // separator.
                        double newLat = Convert.ToDouble(newaddress.Latitude, CultureInfo.InvariantCulture);
                        double newLong = Convert.ToDouble(newaddress.Longitude, CultureInfo.InvariantCulture);
                        columns.Add(ViewModel.SelectedAttributeLat.LogicalName, new CrmDataTypeWrapper(newLat, CrmFieldType.CrmFloat));
                        columns.Add(ViewModel.SelectedAttributeLong.LogicalName, new CrmDataTypeWrapper(newLong, CrmFieldType.CrmFloat));
                        columns.Add(ViewModel.SelectedAttributePhone.LogicalName, new CrmDataTypeWrapper(newaddress.Phone, CrmFieldType.String));
                        try
                        {
                            // Updates the parent's record by its id with all seven columns; the
                            // inner catch reports exceptions from the call itself.
                            if (CrmRepository.CrmClient.UpdateEntity(EntityName, primaryIdAttributeName, execLog.ParentReferenceData.EntityId, columns, "", false, Guid.Empty))
                            {
                                refData.EntityId = execLog.ParentReferenceData.EntityId;
                                refData.EntityLogicalName = EntityName;
                                refData.Columns = columns;
                                foreach (var item in refData.Columns)
                                {
                                    // Each written value is copied onto the parent reference,
                                    // adding or replacing the key, so holders of that reference
                                    // see the new address.
                                    execLog.ParentReferenceData.Columns[item.Key] = item.Value; //the parent's record may hold the address already
                                }
                            }
                            else UILogger.ProgressMessage = $"Error: {CrmRepository.CrmClient.LastCrmError}";
                        }
                        catch (Exception ex) { UILogger.ProgressMessage = $"Exception: {ex.Message}"; }
                    }
                    catch (Exception ex) { UILogger.ProgressMessage = $"Exception: {ex.Message}"; }
                }

                // The one-element array is returned whether or not the update ran.
                return new ReferenceData[] { refData };

            });
        }
    }


}
