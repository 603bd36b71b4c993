/*
 * Exposes a fetch XML string to the view through a bound property that raises a change
 * notification on every set, and hands out a plugin obtained from a delegate. MEF creates a new
 * instance for each import. SetIPlugin must run before Plugin is read, because Plugin invokes the
 * stored delegate on each read.
 */
namespace Plugins.ViewModel
{
    using Caliburn.Micro;
    using PluginContract;
    using Services.Interfaces;
    using System.Windows;
    using System.Windows.Forms;
    using System.ComponentModel.Composition;
    using System.ComponentModel.Composition.Hosting;
    using Microsoft.Xrm.Sdk.Client;
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Query;
    using IPlugin = PluginContract.IPlugin;

    [Export(typeof(GetExistingEntitiesViewModel))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class GetExistingEntitiesViewModel : PropertyChangedBase, IViewModel
    {
        public delegate IPlugin IPluginDelegateType();

        private IPluginDelegateType IPluginDelegate;
        private string fetchXml;

        private CompositionContainer CompositionContainer { get; set; }
        private ICrmRepository CrmRepository { get; set; }

        [ImportingConstructor]
        public GetExistingEntitiesViewModel(CompositionContainer compositionContainer, ICrmRepository crmRepository)
        {
            CompositionContainer = compositionContainer;
            CrmRepository = crmRepository;
        }

        /// <summary>
        /// Invokes the delegate on every read, so each access yields whatever the delegate returns
        /// at that moment.
        /// </summary>
        public IPlugin Plugin => IPluginDelegate();

        public void SetIPlugin(IPluginDelegateType myDelegate)
        {
            IPluginDelegate = myDelegate;
        }

        public string FetchXML
        {
            get => fetchXml;

            set
            {
                this.fetchXml = value;
                this.NotifyOfPropertyChange(() => FetchXML);
            }
        }
    }
}
