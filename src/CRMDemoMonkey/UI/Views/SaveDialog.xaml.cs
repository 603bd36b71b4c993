using System.Windows;

namespace UI.Views
{
    /// <summary>
    /// Asks whether to save the model; the answer is the DialogResult.
    /// </summary>
    public partial class SaveDialog : Window
    {
        public SaveDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Setting DialogResult closes the window, and ShowDialog returns true.
        /// </summary>
        private void OnYes(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        /// <summary>
        /// ShowDialog returns false. Closing the window any other way returns null.
        /// </summary>
        private void OnNo(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
