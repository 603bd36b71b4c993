/*
 * Code-behind with no logic of its own: the constructor only loads this view's XAML.
 */
using System.Windows.Controls;

namespace Plugins.Views
{
    public partial class CreateEntityFromExcelXmlPluginView : UserControl
    {
        public CreateEntityFromExcelXmlPluginView()
        {
            InitializeComponent();
        }
    }
}
