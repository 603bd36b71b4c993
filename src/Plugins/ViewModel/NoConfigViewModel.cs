/*
 * Minimal view model for plugins that need no configuration: it keeps the injected container and
 * repository and hands out the plugin through a delegate stored by SetIPlugin. That call must come
 * before Plugin is read.
 */
using Caliburn.Micro;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Query;
using PluginContract;
using Services.Interfaces;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition.Primitives;
using System.ServiceModel;
using System.ServiceModel.Description;
using IPlugin = PluginContract.IPlugin;

namespace Plugins.ViewModel
{
    /// <summary>
    /// Non-shared, so each resolution yields a new instance.
    /// </summary>
    [Export(typeof(NoConfigViewModel))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class NoConfigViewModel : PropertyChangedBase, IViewModel
    {
        public delegate IPlugin IPluginDelegateType();
        private IPluginDelegateType IPluginDelegate;

        /// <summary>
        /// The composition container.
        /// </summary>
        private CompositionContainer CompositionContainer { get; set; }

        /// <summary>
        /// The CRM repository.
        /// </summary>
        private ICrmRepository CrmRepository { get; set; }

        [ImportingConstructor]
        public NoConfigViewModel(CompositionContainer compositionContainer, ICrmRepository crmRepository)
        {
            this.CompositionContainer = compositionContainer;
            this.CrmRepository = crmRepository;
        }

        /// <summary>
        /// Gets the <see cref="IPlugin"/>.
        /// </summary>
        public IPlugin Plugin
        {
            get
            {
                // Invokes the stored delegate on every read; null until SetIPlugin runs, so an
                // earlier read throws.
                return this.IPluginDelegate();
            }
        }

        public void SetIPlugin(IPluginDelegateType myDelegate)
        {
            this.IPluginDelegate = myDelegate;
        }
    }
}
