/*
 * Code-behind with no logic of its own; the constructor only loads the XAML.
 */
using System.Windows.Controls;

namespace Plugins.Views
{
    public partial class GetExistingEntitiesView : UserControl
    {
        public GetExistingEntitiesView()
        {
            InitializeComponent();
        }
    }
}
