/*
 * Code-behind for the federation window; it only loads its XAML.
 */
using System.Windows;

namespace Frontend.Services.Views
{
    public partial class FederationWindow : Window
    {
        public FederationWindow()
        {
            InitializeComponent();
        }
    }
}
