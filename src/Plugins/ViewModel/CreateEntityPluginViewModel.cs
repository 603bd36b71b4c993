/*
 * The configuration model for a step that creates CRM records, or updates the parent step's record
 * when UpdateEntity is set. The user picks an entity and then adds lines, each pairing one of that
 * entity's attributes with a data provider. The constructor blocks until the repository lists
 * every entity, sorted by schema name. It then fills LazyDataProviders from a second MEF container
 * of its own. Choosing an entity starts a background reload of that entity's metadata, after which
 * the attribute list and CanAddConfigLine are announced again. Each line reports its attribute
 * choice back, and that choice narrows the line's providers to those whose metadata lists the
 * attribute's type.
 */
namespace Plugins.ViewModel
{
    using Caliburn.Micro;
    using Microsoft.Xrm.Sdk.Metadata;
    using PluginContract;
    using Services.Interfaces;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.Composition;
    using System.ComponentModel.Composition.Hosting;
    using System.Linq;
    using System.Reflection;
    using System.Threading.Tasks;

    [Export(typeof(CreateEntityPluginViewModel))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class CreateEntityPluginViewModel : PropertyChangedBase, IViewModel
    {
        /// <summary>
        /// SetIPlugin stores a function of this type, which returns the plug-in.
        /// </summary>
        public delegate IPlugin IPluginDelegateType();

        private IPluginDelegateType IPluginDelegate;

        private BindableCollection<EntityMetadata> entityMetaDataName;

        private EntityMetadata selectedEntityMetaDataName;

        private bool updateEntity;

        private BindableCollection<CRMAttributeConfigLine> crmAttributeConfigLines;

        private CRMAttributeConfigLine selectedCRMAttributeConfigLine;

        private CompositionContainer CompositionContainer { get; set; }
        private ICrmRepository CrmRepository { get; set; }

        /// <summary>
        /// Filled by ComposeParts at the end of the constructor, not by the container that creates
        /// this model. Until then the property is null. Through Lazy, a provider's metadata can be
        /// read before any provider instance exists.
        /// </summary>
        [ImportMany(typeof(IDataProvider))]
        public IEnumerable<Lazy<IDataProvider, IDataProviderMetadata>> LazyDataProviders { get; set; }

        [ImportingConstructor]
        public CreateEntityPluginViewModel(CompositionContainer compositionContainer, ICrmRepository crmRepository)
        {
            CompositionContainer = compositionContainer;
            CrmRepository = crmRepository;

            // .Result blocks the constructing thread; if the repository call fails, the
            // constructor throws an AggregateException and no model is created.
            EntityMetaDataName = new BindableCollection<EntityMetadata>(CrmRepository.GetCrmServicesAllEntitiesAsync().Result.Select(s => s.EntityMetadata).OrderBy(o => o.SchemaName));
            CRMAttributeConfigLines = new BindableCollection<CRMAttributeConfigLine>();

            // A separate container that sees only this assembly and the DLLs in the current
            // directory. Providers are found there, not in the injected CompositionContainer.
            var catalog = new AggregateCatalog();
            catalog.Catalogs.Add(new AssemblyCatalog(Assembly.GetExecutingAssembly()));
            catalog.Catalogs.Add(new DirectoryCatalog("."));
            var container = new CompositionContainer(catalog);

            container.ComposeParts(this);
        }

        /// <summary>
        /// A later call replaces the stored function.
        /// </summary>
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
        /// As async void, this method is not awaited by the setter that calls it. A repository
        /// failure is swallowed inside Task.Run. The worker writes the field directly, so it raises
        /// no notification from the pool thread. The three notifications after the await resume on
        /// the caller's synchronization context, if it has one.
        /// </summary>
        private async void updateEntityMetaData(string logicalName)
        {
            await Task.Run(() =>
            {
                try
                {
                    // the entity list holds some entities without their attributes: load them
                    var entityMetadata = (CrmRepository.GetCrmServicesEntityMetadataAsync(logicalName).Result).EntityMetadata;
                    if (this.selectedEntityMetaDataName?.LogicalName == logicalName) //an entity chosen since keeps its own metadata
                        this.selectedEntityMetaDataName = entityMetadata;
                }
                catch (Exception)
                {
                }
            });

            // These are raised even when the load failed or the selection changed meanwhile, so
            // the view re-reads whatever is selected now.
            this.NotifyOfPropertyChange(() => SelectedEntityMetaDataName);
            this.NotifyOfPropertyChange(() => OrderedAttributeMetadata);
            this.NotifyOfPropertyChange(() => CanAddConfigLine);
        }

        /// <summary>
        /// Update the parent step's record instead of creating a new one
        /// </summary>
        public bool UpdateEntity
        {
            get => updateEntity;

            set
            {
                this.updateEntity = value;
                this.NotifyOfPropertyChange(() => UpdateEntity);
            }
        }

        public BindableCollection<AttributeMetadata> OrderedAttributeMetadata
        {
            get
            {
                // Built anew on every read, so the view only refreshes it when
                // OrderedAttributeMetadata is announced. Virtual attributes are dropped and the
                // rest are sorted by logical name. With no entity selected, the list is empty.
                return new BindableCollection<AttributeMetadata>((SelectedEntityMetaDataName?.Attributes ?? new AttributeMetadata[0]).Where(w => w.AttributeType != AttributeTypeCode.Virtual).OrderBy(s => s.LogicalName));
            }
        }

        public BindableCollection<IDataProvider> DataProviders
        {
            get
            {
                // Reading this creates every provider through Lazy.Value and returns a new
                // collection each time.
                return new BindableCollection<IDataProvider>(LazyDataProviders.Select(s => s.Value));
            }
        }

        public BindableCollection<CRMAttributeConfigLine> CRMAttributeConfigLines
        {
            get => crmAttributeConfigLines;

            set
            {
                this.crmAttributeConfigLines = value;
                this.NotifyOfPropertyChange(() => CRMAttributeConfigLines);
            }
        }

        public CRMAttributeConfigLine SelectedCRMAttributeConfigLine
        {
            get => this.selectedCRMAttributeConfigLine;

            set
            {
                this.selectedCRMAttributeConfigLine = value;
                this.NotifyOfPropertyChange(() => SelectedCRMAttributeConfigLine);
                this.NotifyOfPropertyChange(() => CanRemoveConfigLine);
            }
        }

        /// <summary>
        /// The SelectedEntityMetaDataName setter does not announce this property; only
        /// updateEntityMetaData does, once the reload finishes.
        /// </summary>
        public bool CanAddConfigLine => SelectedEntityMetaDataName != null;

        public void AddConfigLine()
        {
            CRMAttributeConfigLine newConfigLine = new CRMAttributeConfigLine();
            // The handler is attached before the line is added, so the line's very first attribute
            // choice already narrows its providers.
            newConfigLine.OnSelectedAttributeChange += NewLine_OnSelectedAttributeChange;
            CRMAttributeConfigLines.Add(newConfigLine);
        }

        /// <summary>
        /// Offer the line the data providers whose CrmTypeCodes fit its attribute
        /// </summary>
        public void NewLine_OnSelectedAttributeChange(CRMAttributeConfigLine m)
        {
            var attribute = m.SelectedAttribute;

            // A cleared attribute keeps the line's previous provider list. For example, a String
            // attribute is offered only providers whose CrmTypeCodes contain String.
            if (attribute != null)
            {
                m.AvailableDataProvider = new BindableCollection<IDataProvider>(this.LazyDataProviders.Where(w => w.Metadata.CrmTypeCodes.Contains(attribute.AttributeType.Value)).Select(s => s.Value));
            }
        }

        public bool CanRemoveConfigLine => SelectedCRMAttributeConfigLine != null;

        public void RemoveConfigLine()
        {
            // This mirrors CanRemoveConfigLine, so a call made with no selection does nothing.
            if (SelectedCRMAttributeConfigLine != null)
            {
                CRMAttributeConfigLines.Remove(SelectedCRMAttributeConfigLine);
            }
        }
    }
}
