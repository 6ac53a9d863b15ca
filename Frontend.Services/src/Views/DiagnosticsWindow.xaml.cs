/*
 * Code-behind for the diagnostics window; it only loads its XAML.
 */
using System.Windows;

namespace Frontend.Services.Views
{
    public partial class DiagnosticsWindow : Window
    {
        public DiagnosticsWindow()
        {
            InitializeComponent();
        }
    }
}
