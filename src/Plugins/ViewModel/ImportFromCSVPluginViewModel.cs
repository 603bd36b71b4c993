/*
 * Maps the columns of a CSV file to the attributes of a chosen CRM entity and offers data
 * providers for each mapping. Choosing an entity fetches its full metadata on a background task
 * and then refreshes the attribute-dependent properties. Setting Path to an existing file reads
 * the text into CSV, and changing CSV triggers LoadData through the PropertyChanged handler.
 * LoadData rebuilds GenericTable and adds a config line for each header that equals an attribute
 * logical name. When a line's attribute changes, the line gets the providers registered for that
 * attribute type.
 */
namespace Plugins.ViewModel
{
    using Caliburn.Micro;
    using CsvHelper;
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Metadata;
    using PluginContract;
    using Services.Interfaces;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.Composition;
    using System.ComponentModel.Composition.Hosting;
    using System.ComponentModel.Composition.Primitives;
    using System.Data;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Text;
    using System.Threading.Tasks;
    using System.Windows.Controls;
    using System.Windows.Forms;
    using IPlugin = PluginContract.IPlugin;

    [Export(typeof(ImportFromCSVPluginViewModel))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class ImportFromCSVPluginViewModel : PropertyChangedBase, IViewModel
    {
        public delegate IPlugin IPluginDelegateType();

        private IPluginDelegateType IPluginDelegate;

        private BindableCollection<EntityMetadata> entityMetaDataName;

        private EntityMetadata selectedEntityMetaDataName;

        private BindableCollection<CRMAttributeConfigLine> crmAttributeConfigLines;

        private DataTable genericTable;

        private BindableCollection<DataGridColumn> customColumns = new BindableCollection<DataGridColumn>();

        private CRMAttributeConfigLine selectedCRMAttributeConfigLine;

        private string path;
        private string csv;

        private CompositionContainer CompositionContainer { get; set; }
        private ICrmRepository CrmRepository { get; set; }

        /// <summary>
        /// Filled by ComposeParts in the constructor; metadata lets providers be filtered by CRM
        /// type before their instances are created.
        /// </summary>
        [ImportMany(typeof(IDataProvider))]
        public IEnumerable<Lazy<IDataProvider, IDataProviderMetadata>> LazyDataProviders { get; set; }

        [ImportingConstructor]
        public ImportFromCSVPluginViewModel(CompositionContainer compositionContainer, ICrmRepository crmRepository)
        {
            CompositionContainer = compositionContainer;
            CrmRepository = crmRepository;

            // Blocks on the repository call and lists entities sorted by schema name, so
            // construction waits for the entity list.
            EntityMetaDataName = new BindableCollection<EntityMetadata>(CrmRepository.GetCrmServicesAllEntitiesAsync().Result.Select(s => s.EntityMetadata).OrderBy(o => o.SchemaName));
            CRMAttributeConfigLines = new BindableCollection<CRMAttributeConfigLine>();

            // Composes provider imports from this assembly plus assemblies found in the current
            // working directory, using a separate container rather than the one injected.
            var catalog = new AggregateCatalog();
            catalog.Catalogs.Add(new AssemblyCatalog(Assembly.GetExecutingAssembly()));
            catalog.Catalogs.Add(new DirectoryCatalog("."));
            var container = new CompositionContainer(catalog);

            container.ComposeParts(this);
            // Subscribing to its own notifications lets property setters drive loading without the
            // view calling the load methods.
            this.PropertyChanged += ImportFromCSVPluginViewModel_PropertyChanged;
            
        }

        private void ImportFromCSVPluginViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(Path) && System.IO.File.Exists(Path))
            {
                LoadCSVContent();
            }

            if (e.PropertyName == nameof(CSV))
            {
                LoadData();
            }
        }

        /// <summary>
        /// Reads the whole file as UTF-8, and the CSV setter's notification runs LoadData; a
        /// missing file leaves CSV as it was before LoadData runs.
        /// </summary>
        public void LoadCSVContent()
        {
            if (System.IO.File.Exists(Path))
            {
                using (var sr = new System.IO.StreamReader(Path, Encoding.UTF8))
                {
                    CSV = sr.ReadToEnd();
                }
            }
            LoadData();
        }

        /// <summary>
        /// Rebuilds the table, keeps only config lines that already have a chosen data provider,
        /// then adds a line per header matching an attribute; failures are swallowed so the view
        /// keeps whatever state was reached.
        /// </summary>
        public void LoadData()
        {
            try
            {
                GenericTable = new System.Data.DataTable();
                using (var reader = new CsvReader(new StringReader(CSV)))
                {
                    // The first record is taken as the header; every later record becomes a row
                    // whose fields are read by header name.
                    reader.Read();
                    reader.ReadHeader();

                    foreach (string val in reader.Context.HeaderRecord)
                    {
                        // Columns get the DataTable default type of string, so GetField below
                        // returns text.
                        GenericTable.Columns.Add(val);
                    }

                    while (reader.Read())
                    {
                        DataRow oDataRow = GenericTable.NewRow();
                        foreach (DataColumn c in GenericTable.Columns)
                        {
                            oDataRow[c.ColumnName] = reader.GetField(c.DataType, c.ColumnName);
                        }

                        GenericTable.Rows.Add(oDataRow);
                    }
                }
            }
            catch (Exception)
            {
            }

            try
            {
                // Lines with a provider survive a reload and block new lines for the same
                // attribute; lines without one are dropped and rebuilt from the headers.
                var toRemove = new List<CRMAttributeConfigLine>();
                foreach (CRMAttributeConfigLine oDataConfigTemp in this.CRMAttributeConfigLines)
                {
                    if (oDataConfigTemp.SelectedDataProvider == null)
                    {
                        toRemove.Add(oDataConfigTemp);
                    }
                }

                foreach (CRMAttributeConfigLine item in toRemove)
                {
                    CRMAttributeConfigLines.Remove(item);
                }

                try
                {
                    List<Tuple<string, AttributeMetadata>> attributeTuple = new List<Tuple<string, AttributeMetadata>>();

                    foreach (AttributeMetadata attr in OrderedAttributeMetadata)
                    {
                        var labels = attr.DisplayName?.LocalizedLabels;
                        if (labels != null)
                        {
                            LocalizedLabel label = labels.Where(w => w.LanguageCode == 1033).SingleOrDefault();
                            if (label != null)
                            {
                                attributeTuple.Add(new Tuple<string, AttributeMetadata>(label.Label, attr));
                            }
                        }
                    }

                    // Example: headers "name,foo" against attributes "accountid" and "name" give
                    // one new line for "name"; "foo" matches nothing and gets no line.
                    foreach (var column in GenericTable.Columns)
                    {
                        try
                        {
                            CRMAttributeConfigLine newDataConfig = new CRMAttributeConfigLine();
                            // Subscribing before SelectedAttribute is assigned lets a change event
                            // raised by that assignment reach NewLine_OnSelectedAttributeChange.
                            newDataConfig.OnSelectedAttributeChange += NewLine_OnSelectedAttributeChange;

                            string dataName = column.ToString();
                            newDataConfig.Configuration = dataName;

                            try
                            {
                                // Matching is exact and case-sensitive on logical name, not on
                                // display label.
                                if (OrderedAttributeMetadata.Any(t => t.LogicalName == dataName))
                                {
                                    newDataConfig.SelectedAttribute = OrderedAttributeMetadata.Where(t => t.LogicalName == dataName).SingleOrDefault();

                                    // Skips the new line when an existing line already maps to the
                                    // same logical name.
                                    if (CRMAttributeConfigLines.Where(w => w.SelectedAttribute.LogicalName == newDataConfig.SelectedAttribute.LogicalName).Count() == 0)
                                    {
                                        CRMAttributeConfigLines.Add(newDataConfig);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // The message lands on the new line's Configuration text.
                                newDataConfig.Configuration = ex.Message + " error for:  " + dataName;
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
            catch (Exception)
            {
            }
        }

        public IPlugin Plugin => IPluginDelegate();

        public void SetIPlugin(IPluginDelegateType myDelegate)
        {
            IPluginDelegate = myDelegate;
        }

        public BindableCollection<EntityMetadata> EntityMetaDataName
        {
            get => entityMetaDataName;

            set
            {
                this.entityMetaDataName = value;
                this.NotifyOfPropertyChange(() => EntityMetaDataName);
            }
        }

        public EntityMetadata SelectedEntityMetaDataName
        {
            get => this.selectedEntityMetaDataName;

            set
            {
                this.selectedEntityMetaDataName = value;
                this.NotifyOfPropertyChange(() => SelectedEntityMetaDataName);
                if (value != null) updateEntityMetaData(value.LogicalName); //a cleared selection has no metadata to load
            }
        }

        /// <summary>
        /// Runs as async void, so callers cannot await it and exceptions inside the task are
        /// swallowed; notifications still follow.
        /// </summary>
        private async void updateEntityMetaData(string logicalName)
        {
            await Task.Run(() =>
            {
                try
                {
                    // This is made a different way because the EntityMetadata is attached in some entities, and not others. No real logic to that
                    var logicalNameEntity = EntityMetaDataName.Where(e => e.LogicalName == logicalName).SingleOrDefault();
                    // Blocks the background thread on the repository call, which keeps the UI
                    // thread free.
                    var entityMetadata = (CrmRepository.GetCrmServicesEntityMetadataAsync(logicalName).Result).EntityMetadata;
                    if (this.selectedEntityMetaDataName?.LogicalName == logicalName) //an entity chosen since keeps its own metadata
                        this.selectedEntityMetaDataName = entityMetadata;
                }
                catch (Exception ex)
                {
                }
            });

            // Raised after the await on the context captured at the call, so bindings and the
            // add-line guard see the replaced metadata.
            this.NotifyOfPropertyChange(() => SelectedEntityMetaDataName);
            this.NotifyOfPropertyChange(() => OrderedAttributeMetadata);
            this.NotifyOfPropertyChange(() => CanAddConfigLine);
        }

        /// <summary>
        /// Builds a new collection on every read: non-virtual attributes of the selected entity
        /// sorted by logical name, or empty when no entity is selected.
        /// </summary>
        public BindableCollection<AttributeMetadata> OrderedAttributeMetadata
        {
            get
            {
                return new BindableCollection<AttributeMetadata>((SelectedEntityMetaDataName?.Attributes ?? new AttributeMetadata[0]).Where(w => w.AttributeType != Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.Virtual).OrderBy(s => s.LogicalName));
            }
        }

        /// <summary>
        /// Reading Value creates each provider instance on first access.
        /// </summary>
        public BindableCollection<IDataProvider> DataProviders
        {
            get
            {
                return new BindableCollection<IDataProvider>(LazyDataProviders.Select(s => s.Value));
            }
        }

        /// <summary>
        /// Replacing the whole collection notifies the view; edits to its contents notify through
        /// BindableCollection itself.
        /// </summary>
        public BindableCollection<CRMAttributeConfigLine> CRMAttributeConfigLines
        {
            get => crmAttributeConfigLines;

            set
            {
                this.crmAttributeConfigLines = value;
                this.NotifyOfPropertyChange(() => CRMAttributeConfigLines);
            }
        }

        public DataTable GenericTable
        {
            get => genericTable;

            set
            {
                this.genericTable = value;
                NotifyOfPropertyChange(() => GenericTable);
            }
        }

        public BindableCollection<DataGridColumn> CustomColumns
        {
            get => this.customColumns;

            set
            {
                this.customColumns = value;
                this.NotifyOfPropertyChange(() => CustomColumns);
            }
        }

        public CRMAttributeConfigLine SelectedCRMAttributeConfigLine
        {
            get => this.selectedCRMAttributeConfigLine;

            set
            {
                this.selectedCRMAttributeConfigLine = value;
                this.NotifyOfPropertyChange(() => SelectedCRMAttributeConfigLine);
                // Notifying CanRemoveConfigLine lets Caliburn.Micro re-evaluate the guard of the
                // RemoveConfigLine action.
                this.NotifyOfPropertyChange(() => CanRemoveConfigLine);
            }
        }

        public string Path { get => path; set
            {
                this.path = value;
                this.NotifyOfPropertyChange(() => Path);
            } }
        public string CSV { get => csv; set
            {
                this.csv = value;
                this.NotifyOfPropertyChange(() => CSV);
            }
        }

        /// <summary>
        /// Caliburn.Micro uses this as the guard for AddConfigLine; updateEntityMetaData re-raises
        /// it once metadata arrives.
        /// </summary>
        public bool CanAddConfigLine => SelectedEntityMetaDataName != null;

        /// <summary>
        /// Adds an empty line with no attribute; its handler fills providers once an attribute is
        /// chosen.
        /// </summary>
        public void AddConfigLine()
        {
            CRMAttributeConfigLine newConfigLine = new CRMAttributeConfigLine();
            newConfigLine.OnSelectedAttributeChange += NewLine_OnSelectedAttributeChange;
            CRMAttributeConfigLines.Add(newConfigLine);
        }

        public bool CanBrowseFiles => true;

        public void BrowseFiles()
        {
            // An empty string lets the dialog choose its own starting folder when Path does not
            // name an existing file.
            string initDirPath = "";
            if (System.IO.File.Exists(Path))
            {
                initDirPath = System.IO.Path.GetDirectoryName(Path);
            }

            var dialog = new OpenFileDialog()
            {
                InitialDirectory = initDirPath,
            };

            if (dialog.ShowDialog() != DialogResult.OK) return; //a cancelled dialog keeps the chosen file
            // The Path setter already triggers loading through the PropertyChanged handler when
            // the file exists.
            Path = dialog.FileName;

            if (System.IO.File.Exists(Path))
            {
                LoadCSVContent();
            }
        }

        /// <summary>
        /// Re-reads the file at Path so edits made outside the application show up; an absent file
        /// leaves everything unchanged.
        /// </summary>
        public void Reload()
        {
            if (System.IO.File.Exists(Path))
            {
                LoadCSVContent();
            }
        }

        /// <summary>
        /// Replaces the line's provider list with the providers whose declared CRM type codes
        /// include the attribute's type; a null attribute leaves the old list in place.
        /// </summary>
        public void NewLine_OnSelectedAttributeChange(CRMAttributeConfigLine m)
        {
            var attribute = m.SelectedAttribute;
            var l = this.DataProviders;

            if (attribute != null)
            {
                var dataProviders = new BindableCollection<IDataProvider>();
                // Filtering on Metadata before Select means only providers that match the
                // attribute type are instantiated through Lazy.Value.
                var availableDataProviders = this.LazyDataProviders.Where(w => w.Metadata.CrmTypeCodes.Contains(attribute.AttributeType.Value)).Select(s => s.Value);
                foreach (var dataProvider in availableDataProviders)
                {
                    dataProviders.Add(dataProvider);
                }

                m.AvailableDataProvider = dataProviders;
            }
        }

        public bool CanRemoveConfigLine => SelectedCRMAttributeConfigLine != null;

        /// <summary>
        /// Removes only the selected line; the selection itself is not cleared here.
        /// </summary>
        public void RemoveConfigLine()
        {
            if (SelectedCRMAttributeConfigLine != null)
            {
                CRMAttributeConfigLines.Remove(SelectedCRMAttributeConfigLine);
            }
        }
    }
}
