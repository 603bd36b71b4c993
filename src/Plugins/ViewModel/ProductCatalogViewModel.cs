using Caliburn.Micro;
using PluginContract;
using Services.Interfaces;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;

namespace Plugins.ViewModel
{
    /// <summary>
    /// NonShared means each import or container request builds a new instance, so the properties
    /// and the plugin delegate are never shared between consumers.
    /// </summary>
    [Export(typeof(ProductCatalogViewModel))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class ProductCatalogViewModel : PropertyChangedBase, IViewModel
    {
        #region Mef


        /// <summary>
        /// Composition Container
        /// </summary>
        private CompositionContainer CompositionContainer { get; set; }


        /// <summary>
        /// CRM Repository
        /// </summary>
        private ICrmRepository CrmRepository { get; set; }


        /// <summary>
        /// Importiing Constructor for ViewModel
        /// </summary>
        /// <param name="compositionContainer"></param>
        /// <param name="crmRepository"></param>
        [ImportingConstructor]
        public ProductCatalogViewModel(CompositionContainer compositionContainer, ICrmRepository crmRepository)
        {
            // Both are supplied by MEF through the importing constructor and are stored without a
            // null check.
            CompositionContainer = compositionContainer;
            CrmRepository = crmRepository;
        }
        #endregion

        #region PROPERTIES

        /// <summary>
        ///Units
        /// </summary>
        private string units;
        /// <summary>
        /// Units
        /// </summary>
        public string Units
        {
            get { return units; }
            set
            {
                units = value;
                // Raised on every assignment, even when the value is unchanged. Families, Products
                // and Pricelists follow the same pattern.
                NotifyOfPropertyChange(() => Units);
            }
        }

        /// <summary>
        /// Families
        /// </summary>
        private string families;
        /// <summary>
        /// Families
        /// </summary>
        public string Families
        {
            get { return families; }
            set
            {
                families = value;
                NotifyOfPropertyChange(() => Families);
            }
        }

        /// <summary>
        /// Products
        /// </summary>
        private string products;
        /// <summary>
        /// Products
        /// </summary>
        public string Products
        {
            get { return products; }
            set
            {
                products = value;
                NotifyOfPropertyChange(() => Products);
            }
        }

        /// <summary>
        /// Pricelists
        /// </summary>
        private string pricelists;
        /// <summary>
        /// Pricelists
        /// </summary>
        public string Pricelists
        {
            get { return pricelists; }
            set
            {
                pricelists = value;
                NotifyOfPropertyChange(() => Pricelists);
            }
        }


        #endregion

        /// <summary>
        /// IPlugin is the delegate for the viewmodel
        /// </summary>
        public IPlugin Plugin => IPluginDelegate.Invoke();
        /// <summary>
        /// Plugin is not cached, so the result depends on what the delegate returns at each call.
        /// </summary>
        public delegate IPlugin IPluginDelegateType();

        /// <summary>
        /// Set IPlugin for the delegate
        /// </summary>
        /// <param name="myDelegate"></param>
        public void SetIPlugin(IPluginDelegateType myDelegate)
        {
            // Replaces any earlier delegate. Plugin invokes it on every read, so SetIPlugin must
            // run before Plugin is first read; until then the field is null and the read throws.
            IPluginDelegate = myDelegate;
        }
        private IPluginDelegateType IPluginDelegate;
    }
}
