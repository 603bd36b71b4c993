using System.Windows;
using System.Windows.Controls;
using UI.ViewModels;

namespace UI.Views
{
    /// <summary>
    /// Sign-in and CRM connection; a PasswordBox can't be bound, so its password is handed to the StepsViewModel here.
    /// </summary>
    public partial class StepsView : UserControl
    {
        public StepsView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Pushed on every keystroke, so NotCrmConnected re-checks the password rules live.
        /// </summary>
        private void OnPasswordChanged(object sender, RoutedEventArgs e)
        {
            ((StepsViewModel)DataContext).Password = ((PasswordBox)sender).Password;
        }

        /// <summary>
        /// Same as above for the confirmation box, so a mismatch shows at once.
        /// </summary>
        private void OnPassword2Changed(object sender, RoutedEventArgs e)
        {
            ((StepsViewModel)DataContext).Password2 = ((PasswordBox)sender).Password;
        }
    }
}
