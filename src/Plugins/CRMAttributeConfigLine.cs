/*
 * Represents one row of an attribute-to-data-provider mapping for a bound view. It holds the
 * chosen attribute metadata, the chosen data provider, the list of providers on offer and a
 * free-text configuration string. Each setter raises property change notifications so bound
 * controls refresh. Setting the attribute also fires OnSelectedAttributeChange with this line as
 * its argument.
 */
using Caliburn.Micro;
using Microsoft.Xrm.Sdk.Metadata;
using PluginContract;

namespace Plugins
{
    public class CRMAttributeConfigLine : PropertyChangedBase
    {
        private AttributeMetadata selectedAttribute;
        private IDataProvider selectedDataProvider;
        private BindableCollection<IDataProvider> availableDataProvider;
        private string configuration;

        public AttributeMetadata SelectedAttribute
        {
            get
            {
                return selectedAttribute;
            }
            set
            {
                selectedAttribute = value;
                // The event is raised after the notification, so handlers read the new value. It
                // is raised on every set, even when the value is unchanged.
                NotifyOfPropertyChange(() => SelectedAttribute);
                if (OnSelectedAttributeChange != null)
                    OnSelectedAttributeChange(this);
            }
        }

        public System.Windows.Visibility ConfigLineVisibility
        {
            get
            {
                // Visible only when a provider is set and implements IUIConfiguration.
                // ConfigLineTextboxVisibility gives the opposite result, so exactly one of the two
                // is Visible at any time.
                if (SelectedDataProvider != null && SelectedDataProvider is IUIConfiguration)
                    return System.Windows.Visibility.Visible;
                else
                    return System.Windows.Visibility.Collapsed;
            }
        }

        public System.Windows.Visibility ConfigLineTextboxVisibility
        {
            get
            {
                if (SelectedDataProvider != null && SelectedDataProvider is IUIConfiguration)
                    return System.Windows.Visibility.Collapsed;
                else
                    return System.Windows.Visibility.Visible;
            }
        }

        public IDataProvider SelectedDataProvider
        {
            get
            {
                return selectedDataProvider;
            }
            set
            {
                selectedDataProvider = value;
                NotifyOfPropertyChange(() => SelectedDataProvider);
                // The two visibility properties have no setters and depend only on the provider.
                // Their change is announced here, or bound controls would keep the old state.
                NotifyOfPropertyChange(() => ConfigLineVisibility);
                NotifyOfPropertyChange(() => ConfigLineTextboxVisibility);
            }
        }

        public BindableCollection<IDataProvider> AvailableDataProvider
        {
            get
            {
                return availableDataProvider;
            }
            set
            {
                availableDataProvider = value;
                NotifyOfPropertyChange(() => AvailableDataProvider);
            }
        }

        public string Configuration
        {
            get
            {
                return configuration;
            }
            set
            {
                configuration = value;
                NotifyOfPropertyChange(() => Configuration);
            }
        }

        public delegate void OnSelectedAttributeChangeHandler(CRMAttributeConfigLine m);
        public event OnSelectedAttributeChangeHandler OnSelectedAttributeChange;
    }
}
