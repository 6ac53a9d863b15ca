using System.Windows;
using System.Windows.Controls;
using Frontend.Services.Entities;

namespace Frontend.Services.Views
{
    public partial class MainUserControl : UserControl
    {
        public MainUserControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// A password box's secret cannot be bound, so it is handed to the page it belongs to.
        /// </summary>
        private void OnPasswordChanged(object sender, RoutedEventArgs e)
        {
            var box = (PasswordBox)sender;
            if (box.DataContext is AuthenticationBasicData basic)
            {
                basic.Password = box.SecurePassword;
            }
            else if (box.DataContext is ProtectionData protection)
            {
                protection.Password = box.SecurePassword;
            }
        }
    }
}
