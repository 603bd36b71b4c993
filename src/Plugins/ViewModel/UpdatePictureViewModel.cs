using Caliburn.Micro;
using PluginContract;
using System.ComponentModel.Composition;

namespace Plugins.ViewModel
{
    /// <summary>
    /// NonShared: MEF creates a new instance for each import, so every view gets its own Path and
    /// plugin delegate.
    /// </summary>
    [Export(typeof(UpdatePictureViewModel))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class UpdatePictureViewModel : PropertyChangedBase, IViewModel
    {
        #region PROPERTIES

        /// <summary>
        /// Folder with the .png and .jpg pictures
        /// </summary>
        private string path;
        /// <summary>
        /// Folder with the .png and .jpg pictures
        /// </summary>
        public string Path
        {
            get { return path; }
            set
            {
                path = value;
                NotifyOfPropertyChange(() => Path);
            }
        }

        #endregion

        /// <summary>
        /// IPlugin is the delegate for the viewmodel
        /// </summary>
        public IPlugin Plugin => IPluginDelegate.Invoke();
        public delegate IPlugin IPluginDelegateType();

        /// <summary>
        /// Set IPlugin for the delegate
        /// </summary>
        /// <param name="myDelegate"></param>
        public void SetIPlugin(IPluginDelegateType myDelegate)
        {
            IPluginDelegate = myDelegate;
        }
        private IPluginDelegateType IPluginDelegate;
    }
}
