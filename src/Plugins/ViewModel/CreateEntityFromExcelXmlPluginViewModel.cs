/*
 * Lets a user choose a CRM entity, load an Excel XML file, and map the column names in the file's
 * first row onto that entity's attributes as config lines. Each line is offered the data providers
 * whose metadata lists the chosen attribute's type. The constructor loads entity metadata from the
 * repository and composes the data providers into LazyDataProviders. Setting Path makes the
 * PropertyChanged handler parse the file and rebuild the lines against SelectedEntityMetaData, so
 * the entity must be picked first for any match to be found. Plugin only works after SetIPlugin
 * has stored a delegate.
 */
using Caliburn.Micro;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Metadata;
using PluginContract;
using Services.Interfaces;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using XMLReader;
using IPlugin = PluginContract.IPlugin;

namespace Plugins.ViewModel
{
    /// <summary>
    /// Non-shared, so each resolution gets a fresh instance with its own config lines and
    /// selections.
    /// </summary>
    [Export(typeof(CreateEntityFromExcelXmlPluginViewModel))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class CreateEntityFromExcelXmlPluginViewModel : PropertyChangedBase, IViewModel
    {
        public delegate IPlugin IPluginDelegateType();
        /// <summary>
        /// Null until SetIPlugin is called; reading Plugin before that throws a
        /// NullReferenceException.
        /// </summary>
        private IPluginDelegateType IPluginDelegate;

        /// <summary>
        /// The composition container.
        /// </summary>
        private CompositionContainer CompositionContainer { get; set; }

        /// <summary>
        /// The CRM repository.
        /// </summary>
        private ICrmRepository CrmRepository { get; set; }

        /// <summary>
        /// Filled by ComposeParts in the constructor rather than by the injected container; each
        /// item's metadata carries the CrmTypeCodes used to filter providers per attribute.
        /// </summary>
        [ImportMany(typeof(IDataProvider))]
        public IEnumerable<Lazy<IDataProvider, IDataProviderMetadata>> LazyDataProviders { get; set; }

        [ImportingConstructor]
        public CreateEntityFromExcelXmlPluginViewModel(CompositionContainer compositionContainer, ICrmRepository crmRepository)
        {
            this.CompositionContainer = compositionContainer;
            this.CrmRepository = crmRepository;

            // Blocks on the repository task, then lists the entities sorted by schema name.
            var entities = from s in crmRepository.GetCrmServicesAsync().Result orderby s.EntityMetadata.SchemaName select s.EntityMetadata;
            this.EntityMetaData = new BindableCollection<EntityMetadata>(entities);

            this.CRMAttributeConfigLines = new BindableCollection<CRMAttributeConfigLine>();

            // A second container built here from the executing assembly plus every assembly in the
            // working directory, separate from the injected CompositionContainer.
            var container = new CompositionContainer(
                new AggregateCatalog(
                    new AssemblyCatalog(Assembly.GetExecutingAssembly()), 
                    new DirectoryCatalog(".")));

            // Satisfies the LazyDataProviders import; DataProviders and
            // NewLine_OnSelectedAttributeChange enumerate it, so both depend on this call.
            container.ComposeParts(this);

            // The view model listens to its own notifications so that the Path setter triggers the
            // file load below.
            this.PropertyChanged += CreateEntityFromExcelXmlPluginViewModel_PropertyChanged;
        }

        private void CreateEntityFromExcelXmlPluginViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Any other property name is ignored.
            if (e.PropertyName == "Path")
            {
                try
                {
                    // If parsing throws, the outer catch leaves XmlData and the existing lines
                    // untouched.
                    this.XmlData = XMLReader.XmlParser.GetDataFromExcelXML(this.Path);

                    // Cleared only after a successful parse, so a failed load keeps the previous
                    // mapping.
                    this.CRMAttributeConfigLines.Clear();

                    try
                    {
                        // Pairs each attribute's display label with its metadata; attributes
                        // without a label for language code 1033 are left out and can never match
                        // a column.
                        List<Tuple<string, AttributeMetadata>> tuples = new List<Tuple<string, AttributeMetadata>>();

                        foreach (var attr in OrderedAttributeMetadata)
                        {
                            // SingleOrDefault throws if an attribute has two labels with this
                            // code; the middle catch then ends the rebuild with the list empty.
                            var label = attr.DisplayName?.LocalizedLabels?.Where(w => w.LanguageCode == 1033).SingleOrDefault();

                            if (label != null)
                            {
                                tuples.Add(new Tuple<string, AttributeMetadata>(label.Label, attr));
                            }
                        }

                        // Only the first Data entry's cells are used as column names; an empty
                        // XmlData makes this null and the middle catch ends the rebuild.
                        var row = XmlData.FirstOrDefault().CellRows;

                        foreach (var cell in row)
                        {
                            try
                            {
                                var line = new CRMAttributeConfigLine();
                                // Hooked before SelectedAttribute is assigned, so the handler
                                // fills this line's AvailableDataProvider from the attribute's
                                // type.
                                line.OnSelectedAttributeChange += NewLine_OnSelectedAttributeChange;

                                string dataName = cell.Name;
                                // Strips the prefix so, for example, a cell named "(Do Not Modify)
                                // Name" is matched against the label "Name".
                                if (dataName.StartsWith("(Do Not Modify) "))
                                {
                                    dataName = dataName.Substring("(Do Not Modify) ".Length);
                                }
                                line.Configuration = dataName;
                                try
                                {
                                    // Columns with no matching label get no line at all.
                                    if (tuples.Any(t => t.Item1 == dataName))
                                    {
                                        // SingleOrDefault throws when two attributes share the
                                        // label; the catch below then adds the line carrying the
                                        // message.
                                        line.SelectedAttribute = tuples.Where(t => t.Item1 == dataName).SingleOrDefault().Item2;
                                        this.CRMAttributeConfigLines.Add(line);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    line.Configuration = ex.Message + " error for:  " + dataName;
                                    this.CRMAttributeConfigLines.Add(line); //shows the error, the user picks the attribute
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
        }

        /// <summary>
        /// Gets the <see cref="IPlugin"/>.
        /// </summary>
        public IPlugin Plugin
        {
            get
            {
                // Invokes the delegate on every read rather than caching the result.
                return this.IPluginDelegate();
            }
        }

        public void SetIPlugin(IPluginDelegateType myDelegate)
        {
            this.IPluginDelegate = myDelegate;
        }

        #region Propeties

        private BindableCollection<EntityMetadata> entityMetaData;
        public BindableCollection<EntityMetadata> EntityMetaData
        {
            get
            {
                return this.entityMetaData;
            }

            set
            {
                this.entityMetaData = value;
                NotifyOfPropertyChange(() => this.EntityMetaData);
            }
        }

        private EntityMetadata selectedEntityMetaData;

        public EntityMetadata SelectedEntityMetaData
        {
            get
            {
                return this.selectedEntityMetaData;
            }

            // A null value clears the selection without calling the repository.
            set
            {
                // the entity list holds only the common entities with their attributes: load the chosen one's
                this.selectedEntityMetaData = value == null ? null : Task.Run(() => CrmRepository.GetCrmServicesEntityMetadataAsync(value.LogicalName)).Result.EntityMetadata;
                NotifyOfPropertyChange(() => this.SelectedEntityMetaData);
                // OrderedAttributeMetadata is computed from this field, so bindings must be told
                // it changed too.
                NotifyOfPropertyChange(() => this.OrderedAttributeMetadata);
                NotifyOfPropertyChange(() => this.CanAddConfigLine);
            }
        }

        private List<Data> xmlData;
        /// <summary>
        /// Raises no notification; it is only read by the load logic.
        /// </summary>
        public List<Data> XmlData
        {
            get
            {
                return this.xmlData;
            }

            set
            {
                this.xmlData = value;
            }
        }

        public BindableCollection<AttributeMetadata> OrderedAttributeMetadata
        {
            get
            {
                // Builds a new collection on each read: non-virtual attributes sorted by logical
                // name, or empty when no entity is selected.
                return new BindableCollection<AttributeMetadata>((SelectedEntityMetaData?.Attributes ?? new AttributeMetadata[0]).Where(w => w.AttributeType != AttributeTypeCode.Virtual).OrderBy(s => s.LogicalName));
            }
        }

        public BindableCollection<IDataProvider> DataProviders
        {
            get
            {
                // Reading Value creates each provider on first access; later reads reuse the same
                // instances.
                return new BindableCollection<IDataProvider>(this.LazyDataProviders.Select(s => s.Value));
            }
        }

        private BindableCollection<CRMAttributeConfigLine> crmAttributeConfigLines;
        public BindableCollection<CRMAttributeConfigLine> CRMAttributeConfigLines
        {
            get
            {
                return this.crmAttributeConfigLines;
            }

            set
            {
                this.crmAttributeConfigLines = value;
                NotifyOfPropertyChange(() => this.CRMAttributeConfigLines);
            }
        }

        private CRMAttributeConfigLine selectedCRMAttributeConfigLine;

        public CRMAttributeConfigLine SelectedCRMAttributeConfigLine
        {
            get
            {
                return this.selectedCRMAttributeConfigLine;
            }

            set
            {
                this.selectedCRMAttributeConfigLine = value;
                NotifyOfPropertyChange(() => this.SelectedCRMAttributeConfigLine);
                NotifyOfPropertyChange(() => this.CanRemoveConfigLine);
            }
        }

        private string path;
        public string Path
        {
            get
            {
                return path;
            }

            set
            {
                this.path = value;
                // This notification drives the reload in the PropertyChanged handler, and it fires
                // even when the value is unchanged.
                NotifyOfPropertyChange(() => this.Path);
            }
        }

        #endregion

        #region Can

        public bool CanAddConfigLine
        {
            get
            {
                // Lines can only be added once an entity is chosen, since their attributes come
                // from it.
                return this.SelectedEntityMetaData != null;
            }
        }

        public bool CanBrowseFiles
        {
            get
            {
                return true;
            }
        }

        #endregion

        #region Events

        public void AddConfigLine()
        {
            // Blank line with no attribute; its provider list is filled once the user picks an
            // attribute.
            var newLine = new CRMAttributeConfigLine();
            newLine.OnSelectedAttributeChange += NewLine_OnSelectedAttributeChange;

            this.CRMAttributeConfigLines.Add(newLine);
        }

        public void BrowseFiles()
        {
            string startingDirectory = "";
            // Opens in the current file's folder when that file exists, otherwise uses the
            // dialog's default location.
            if (File.Exists(this.Path))
            {
                startingDirectory = System.IO.Path.GetDirectoryName(this.Path);
            }
            OpenFileDialog file = new OpenFileDialog()
            {
                InitialDirectory = startingDirectory
            };

            if (file.ShowDialog() == DialogResult.OK) //a cancelled dialog keeps the chosen file
                this.Path = file.FileName;
        }

        /// <summary>
        /// Replaces the line's provider list with the providers whose CrmTypeCodes contain the
        /// selected attribute's type; for example, a String attribute gets only providers listing
        /// String.
        /// </summary>
        public void NewLine_OnSelectedAttributeChange(CRMAttributeConfigLine m)
        {
            var selectedAttr = m.SelectedAttribute;
            var dataProviders = this.DataProviders;

            BindableCollection<IDataProvider> bindableCollection = new BindableCollection<IDataProvider>();
            // AttributeType.Value throws when the attribute has no type set.
            var availableDataProviders = this.LazyDataProviders.Where(w => w.Metadata.CrmTypeCodes.Contains(selectedAttr.AttributeType.Value)).Select(s => s.Value);
            foreach (var dp in availableDataProviders)
            {
                bindableCollection.Add(dp);
            }

            m.AvailableDataProvider = bindableCollection;
        }

        #endregion

        #region Remove configline

        public bool CanRemoveConfigLine
        {
            get
            {
                return this.SelectedCRMAttributeConfigLine != null;
            }
        }

        public void RemoveConfigLine()
        {
            // Does nothing when no line is selected, matching CanRemoveConfigLine.
            if (this.SelectedCRMAttributeConfigLine != null)
            {
                this.CRMAttributeConfigLines.Remove(this.SelectedCRMAttributeConfigLine);
            }
        }

        #endregion
    }
}
