/*
 * Code-behind with no logic of its own: the constructor only loads this view's XAML.
 */
using System.Windows.Controls;

namespace DataProvider.Configuration
{
    public partial class RandomAccountConfigurationView : UserControl
    {
        public RandomAccountConfigurationView()
        {
            InitializeComponent();
        }
    }
}
