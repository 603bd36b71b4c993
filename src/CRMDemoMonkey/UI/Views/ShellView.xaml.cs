using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using UI.ViewModels;

namespace UI.Views
{
    /// <summary>
    /// The model editor; the window's Closing and the step grid's selection go to the ShellViewModel.
    /// </summary>
    public partial class ShellView : Window
    {
        public ShellView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The view model may set e.Cancel to keep the window open.
        /// </summary>
        private void OnClosing(object sender, CancelEventArgs e)
        {
            ((ShellViewModel)DataContext).OnClose(e);
        }

        /// <summary>
        /// The cast assumes DataContext is a ShellViewModel. Any other context throws
        /// InvalidCastException.
        /// </summary>
        private void OnFlatListSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ((ShellViewModel)DataContext).FlatListOnSelectionChanged(e);
        }
    }
}
