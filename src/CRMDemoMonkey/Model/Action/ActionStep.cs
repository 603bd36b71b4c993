using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using Caliburn.Micro;
using Model.ViewModel;
using Newtonsoft.Json;
using PluginContract;

namespace Model.Action
{
    /// <summary>
    /// A step of the data model's tree: its title and the plug-in that runs it. Saved as the Node of its TreeNode.
    /// </summary>
    [Export]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    [JsonObject(MemberSerialization.OptIn)]
    public class ActionStep : PropertyChangedBase
    {
        private string title;
        private IPlugin plugin;
        private ViewModelPlugin actionItemType;

        public event System.Action TitleChangedEvent;

        [ImportingConstructor]
        public ActionStep(CompositionContainer compositionContainer)
        {
            CompositionContainer = compositionContainer;
        }

        private CompositionContainer CompositionContainer { get; set; }

        [JsonProperty]
        public string Title
        {
            get { return title; }
            set
            {
                title = value;
                NotifyOfPropertyChange(() => Title);
                // Raised on every assignment, even when the value is unchanged, so the shell
                // rebuilds its breadcrumb.
                TitleChangedEvent?.Invoke();
            }
        }

        /// <summary>
        /// Only Title and Plugin are serialised; ActionItemType is rebuilt from the saved
        /// PluginType on load.
        /// </summary>
        [JsonProperty]
        public IPlugin Plugin
        {
            get { return plugin; }
            private set
            {
                plugin = value;
                NotifyOfPropertyChange(() => Plugin);
            }
        }

        /// <summary>
        /// The chosen plug-in type: a new plug-in of that type, initialised without configuration, becomes the step's Plugin.
        /// </summary>
        public ViewModelPlugin ActionItemType
        {
            get { return actionItemType; }
            set
            {
                actionItemType = value;
                // If no export declares value.Type, First throws after actionItemType is already
                // set, and Plugin keeps its old value.
                var newPlugin = CompositionContainer.GetExports<IPlugin, IPluginMetadata>().First(p => p.Metadata.DeclaredType == value.Type).Value;
                newPlugin.InitConfiguration(string.Empty);
                Plugin = newPlugin;
                NotifyOfPropertyChange(() => ActionItemType);
            }
        }

        /// <summary>
        /// A saved configuration, handed to the plug-in.
        /// </summary>
        public string Configuration
        {
            // Needs a Plugin. Set ActionItemType first, as the loader does, or this throws.
            set { Plugin.InitConfiguration(value); }
        }
    }
}
