/*
 * Code-behind with no logic of its own; the constructor only loads the XAML.
 */
using System.Windows.Controls;

namespace UI.Views
{
    public partial class DataLoaderView : UserControl
    {
        public DataLoaderView()
        {
            InitializeComponent();
        }
    }
}
