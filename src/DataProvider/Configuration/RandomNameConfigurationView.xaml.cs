/*
 * Code-behind with no logic of its own; the constructor only loads the XAML.
 */
using System.Windows.Controls;

namespace DataProvider.Configuration
{
    public partial class RandomNameConfigurationView : UserControl
    {
        public RandomNameConfigurationView()
        {
            InitializeComponent();
        }
    }
}
