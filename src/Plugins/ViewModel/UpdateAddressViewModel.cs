/*
 * A view model that lists CRM entities, lets the user pick one and map its attributes to address
 * fields, and builds a country filter from stored addresses. The constructor waits synchronously
 * for two loads: all entity metadata, sorted by schema name, and the addresses, whose distinct
 * non-empty countries fill FilteredCountries. Choosing an entity starts a background fetch that
 * replaces the selection with freshly loaded metadata and then re-notifies
 * OrderedAttributeMetadata. AddFilter and RemoveFilter edit the FilteredCountry list, and
 * FilteredCountryString mirrors it. SetIPlugin must run before Plugin is read.
 */
using Caliburn.Micro;
using Microsoft.Xrm.Sdk.Metadata;
using PluginContract;
using Services;
using Services.Interfaces;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using System.Threading.Tasks;

namespace Plugins.ViewModel
{
    [Export(typeof(UpdateAddressViewModel))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class UpdateAddressViewModel : PropertyChangedBase, IViewModel
    {
        #region MEF


        /// <summary>
        /// Composition Container
        /// </summary>
        private CompositionContainer CompositionContainer { get; set; }


        /// <summary>
        /// CRM Repository
        /// </summary>
        private ICrmRepository CrmRepository { get; set; }


        /// <summary>
        /// DataRepository
        /// </summary>
        private IDataRepository DataRepository { get; set; }


        /// <summary>
        /// Importiing Constructor for ViewModel
        /// </summary>
        /// <param name="compositionContainer"></param>
        /// <param name="crmRepository"></param>
        [ImportingConstructor]
        public UpdateAddressViewModel(CompositionContainer compositionContainer, ICrmRepository crmRepository, IDataRepository dataRepository)
        {
            // Dependencies are stored first because the loads below go through CrmRepository and
            // DataRepository.
            CompositionContainer = compositionContainer;
            CrmRepository = crmRepository;
            DataRepository = dataRepository;


            /// Load All Entity Meta Data for Dropdown list
            EntityMetaDataName = new BindableCollection<EntityMetadata>(CrmRepository.GetCrmServicesAllEntitiesAsync()
                                                                                    .Result.Select(s => s.EntityMetadata)
                                                                                    .OrderBy(o => o.SchemaName));

            //// Load Filtered Countries
            var addresses = LoadAddresses().Result;
            if (addresses != null)
            {
                // Distinct runs before ordering, so countries "DE", "AT", "DE" and "" become "",
                // "AT", "DE".
                var countries = addresses.Select(a => a.Country).Distinct().OrderBy(o => o);

                FilteredCountries = new BindableCollection<string>();
                foreach (var country in countries)
                {
                    // Drops the empty entry, which would otherwise sort first; the example above
                    // leaves "AT" and "DE".
                    if (country != string.Empty)
                        FilteredCountries.Add(country);
                }
            }

        }
        #endregion


        #region Helper methodes

        /// <summary>
        /// ConfigureAwait(false) lets the continuation run off the captured context, so the
        /// constructor's blocking .Result does not have to wait for that context to be free; the
        /// result is copied into a List.
        /// </summary>
        public async Task<List<Address>> LoadAddresses()
        {
            return (await DataRepository.LoadAddressesAsync().ConfigureAwait(false)).ToList();
        }

        #endregion

        /// <summary>
        /// IPlugin is the delegate for the viewmodel
        /// </summary>
        public IPlugin Plugin => IPluginDelegate.Invoke();

        /// <summary>
        /// Plugin calls this delegate on every read, so the plugin is resolved afresh each time;
        /// until SetIPlugin runs, IPluginDelegate is null and reading Plugin throws
        /// NullReferenceException.
        /// </summary>
        public delegate IPlugin IPluginDelegateType();

        /// <summary>
        /// Set IPlugin for the delegate
        /// </summary>
        /// <param name="myDelegate"></param>
        public void SetIPlugin(IPluginDelegateType myDelegate)
        {
            // Replaces any delegate set earlier; only the latest one is used.
            IPluginDelegate = myDelegate;
        }
        private IPluginDelegateType IPluginDelegate;


        #region properties
        /// <summary>
        /// Entity name Metadata
        /// </summary>
        private BindableCollection<EntityMetadata> entityMetaDataName;

        /// <summary>
        /// Source for the entity dropdown, filled once in the constructor; assigning a new
        /// collection raises change notification.
        /// </summary>
        public BindableCollection<EntityMetadata> EntityMetaDataName
        {
            get { return entityMetaDataName; }
            set
            {
                entityMetaDataName = value;
                NotifyOfPropertyChange(() => EntityMetaDataName);
            }
        }

        /// <summary>
        /// Selected Entity name Metadata
        /// </summary>
        private EntityMetadata selectedEntityMetaDataName;

        public EntityMetadata SelectedEntityMetaDataName
        {
            get { return selectedEntityMetaDataName; }
            set
            {
                selectedEntityMetaDataName = value;
                NotifyOfPropertyChange(() => SelectedEntityMetaDataName);
                // The dropdown item is shown at once and later swapped for metadata fetched by
                // logical name; the call is not awaited, so the setter returns before loading
                // finishes.
                if (value != null) updateEntityMetaData(value.LogicalName); //a cleared selection has no metadata to load
            }
        }

        /// <summary>
        /// Declared async void, so callers cannot await it or see its errors; any exception inside
        /// Task.Run is swallowed and the selection keeps the dropdown item.
        /// </summary>
        private async void updateEntityMetaData(string logicalName)
        {
            // The repository call blocks, so it runs on a pool thread rather than the caller's
            // thread.
            await Task.Run(() =>
            {
                try
                {
                    //// Load Selected EntityMetadata by comparing the logical name 
                    var entity = EntityMetaDataName.SingleOrDefault(e => e.LogicalName == logicalName);
                    // .Result blocks this worker thread; a failure surfaces as an exception here
                    // and goes to the empty catch.
                    var schema = CrmRepository.GetCrmServicesEntityMetadataAsync(logicalName).Result.EntityMetadata;

                    // Guards against out-of-order loads: if entity "a" is chosen and then "b"
                    // before a's fetch returns, the field holds "b", so a's result is discarded.
                    // The field is written instead of the property so that no notification fires
                    // from the worker thread.
                    if (selectedEntityMetaDataName?.LogicalName == logicalName) //an entity chosen since keeps its own metadata
                        selectedEntityMetaDataName = schema;

                }
                catch (Exception)
                {

                }

            });

            //// Get all Attributes of EntityMetaData for Dropdown list
            NotifyOfPropertyChange(() => SelectedEntityMetaDataName);
            // OrderedAttributeMetadata is computed and has no setter, so this notification is the
            // only thing that makes the view read the new entity's attributes.
            NotifyOfPropertyChange(() => OrderedAttributeMetadata);
        }


        /// <summary>
        /// Ordered AttributeMetadata of SelectedEntityMetaDataName
        /// </summary>
        public BindableCollection<AttributeMetadata> OrderedAttributeMetadata
        {
            // A new collection is built on every read, so edits to a returned collection are not
            // kept.
            get
            {
                // Starts empty so that a missing selection or attribute list yields an empty
                // dropdown.
                var orderedAttributeMetadata = new BindableCollection<AttributeMetadata>();

                // With no entity selected, the null reference is caught and the empty collection
                // is returned. With attributes "name", "city" and one Virtual attribute, the
                // result is "city", "name".
                try
                {
                    //// filtered AttributeMetadata by NOT AttributeType.Virtual
                    orderedAttributeMetadata = new BindableCollection<AttributeMetadata>(SelectedEntityMetaDataName.Attributes
                                                                                                                    .Where(w => w.AttributeType != AttributeTypeCode.Virtual)
                                                                                                                    .OrderBy(s => s.LogicalName));
                }
                catch (Exception)
                {
                }

                return orderedAttributeMetadata;
            }
        }

        /// <summary>
        /// FilteredCountries on FilterAddress
        /// </summary>
        private BindableCollection<string> filteredCountries;


        /// <summary>
        /// Country choices for the filter dropdown, built only in the constructor from distinct
        /// address countries.
        /// </summary>
        public BindableCollection<string> FilteredCountries
        {
            get { return filteredCountries; }
            set
            {
                filteredCountries = value;
                NotifyOfPropertyChange(() => FilteredCountries);
            }
        }

        #region FilteredCountry
        /// <summary>
        // SelectedFilteredCountrie on FilterAddress
        /// </summary>
        private string selectedFilteredCountrie;

        /// <summary>
        /// The country currently chosen in the dropdown; AddFilter reads it.
        /// </summary>
        public string SelectedFilteredCountrie
        {
            get { return selectedFilteredCountrie; }
            set
            {
                selectedFilteredCountrie = value;
                NotifyOfPropertyChange(() => SelectedFilteredCountrie);
            }
        }


        /// <summary>
        // FilteredCountry on FilterAddress
        /// </summary>
        private List<string> filteredCountry;

        /// <summary>
        /// The setter also notifies FilteredCountryString because that string is derived from this
        /// list; in-place edits skip the setter, so AddFilter and RemoveFilter raise the
        /// notifications themselves.
        /// </summary>
        public List<string> FilteredCountry
        {
            get { return filteredCountry; }
            set
            {
                filteredCountry = value;
                NotifyOfPropertyChange(() => FilteredCountry);
                NotifyOfPropertyChange(() => FilteredCountryString);
            }
        }


        /// <summary>
        /// Comma separated list of FilteredCountry
        /// </summary>
        public string FilteredCountryString
        {
            get
            {
                // Joins without spaces, so a list of "AT" and "DE" gives "AT,DE"; a null list
                // gives the empty string.
                if (filteredCountry != null)
                    return string.Join(",", filteredCountry.ToArray());

                return string.Empty;
            }
        }

        /// <summary>
        /// Method for Button Add Filter
        /// </summary>
        public void AddFilter()
        {
            // Creating the list through the property raises both notifications, so the view sees
            // an empty filter before the first country is added.
            if (FilteredCountry == null)
                FilteredCountry = new List<string>();

            // Ignores a null selection and duplicates: adding "AT" twice keeps one entry.
            if (SelectedFilteredCountrie != null && !FilteredCountry.Contains(SelectedFilteredCountrie))
            {
                // Add changes the list in place, so the setter does not run and the joined string
                // must be re-notified explicitly.
                FilteredCountry.Add(SelectedFilteredCountrie);
                NotifyOfPropertyChange(() => FilteredCountryString);
            }
        }


        /// <summary>
        /// Method for Button Remove Filter
        /// </summary>
        public void RemoveFilter()
        {
            // Clears every country, not only the selected one; a null list, where nothing was ever
            // added, is left as is.
            if (FilteredCountry != null)
            {
                FilteredCountry.Clear();
                // The list instance is unchanged after Clear, so both notifications are raised by
                // hand.
                NotifyOfPropertyChange(() => FilteredCountry);
                NotifyOfPropertyChange(() => FilteredCountryString);
            }
        }
        #endregion

        #region field mapping

        /// <summary>
        /// Each of the seven mapping properties holds the entity attribute the user chose for one
        /// address part; they are expected to come from OrderedAttributeMetadata, and here they
        /// only store the value and notify.
        /// </summary>
        private AttributeMetadata selectedAttributeCountry;
        /// <summary>
        /// CRM Field for Attribute Country
        /// </summary>
        public AttributeMetadata SelectedAttributeCountry
        {
            get { return selectedAttributeCountry; }
            set
            {
                selectedAttributeCountry = value;
                NotifyOfPropertyChange(() => SelectedAttributeCountry);
            }
        }


        private AttributeMetadata selectedAttributeCity;
        /// <summary>
        /// CRM Field for Attribute City
        /// </summary>
        public AttributeMetadata SelectedAttributeCity
        {
            get { return selectedAttributeCity; }
            set
            {
                selectedAttributeCity = value;
                NotifyOfPropertyChange(() => SelectedAttributeCity);
            }
        }

        private AttributeMetadata selectedAttributePostalcode;
        /// <summary>
        /// CRM Field for Attribute Postalcode
        /// </summary>
        public AttributeMetadata SelectedAttributePostalcode
        {
            get { return selectedAttributePostalcode; }
            set
            {
                selectedAttributePostalcode = value;
                NotifyOfPropertyChange(() => SelectedAttributePostalcode);
            }
        }


        private AttributeMetadata selectedAttributeStreet;
        /// <summary>
        /// CRM Field for Attribute Street
        /// </summary>
        public AttributeMetadata SelectedAttributeStreet
        {
            get { return selectedAttributeStreet; }
            set
            {
                selectedAttributeStreet = value;
                NotifyOfPropertyChange(() => SelectedAttributeStreet);
            }
        }



        private AttributeMetadata selectedAttributeLat;
        /// <summary>
        /// CRM Field for Attribute Latitude
        /// </summary>
        public AttributeMetadata SelectedAttributeLat
        {
            get { return selectedAttributeLat; }
            set
            {
                selectedAttributeLat = value;
                NotifyOfPropertyChange(() => SelectedAttributeLat);
            }
        }


        private AttributeMetadata selectedAttributeLong;
        /// <summary>
        /// CRM Field for Attribute Longitude
        /// </summary>
        public AttributeMetadata SelectedAttributeLong
        {
            get { return selectedAttributeLong; }
            set
            {
                selectedAttributeLong = value;
                NotifyOfPropertyChange(() => SelectedAttributeLong);
            }
        }


        private AttributeMetadata selectedAttributePhone;
        /// <summary>
        /// CRM Field for Attribute Phone
        /// </summary>
        public AttributeMetadata SelectedAttributePhone
        {
            get { return selectedAttributePhone; }
            set
            {
                selectedAttributePhone = value;
                NotifyOfPropertyChange(() => SelectedAttributePhone);
            }
        }


        #endregion


        #endregion

    }
}
