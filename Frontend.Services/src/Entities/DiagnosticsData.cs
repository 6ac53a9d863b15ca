/*
 * Holds diagnostics state: the active diagnostics panel, basic and advanced panels, a navigation
 * list and an IntPtr handle. Only Active and NavigationItems go through SetProperty; Basic,
 * Advanced and Handle are plain auto-properties.
 */
using System;
using System.Collections.ObjectModel;
using Frontend.Services.Frameworks.Data;

namespace Frontend.Services.Entities
{
    public class DiagnosticsData : BindableBase
    {
        private ObservableCollection<NavigationItem> _navigationItems;
        private IActiveDiagnosticsData _active;

        public IActiveDiagnosticsData Active
        {
            get { return _active; }
            set { SetProperty(ref _active, value); }
        }

        public DiagnosticsBasicData Basic { get; set; }

        public DiagnosticsAdvancedData Advanced { get; set; }

        public ObservableCollection<NavigationItem> NavigationItems
        {
            get { return _navigationItems; }
            set { SetProperty(ref _navigationItems, value); }
        }

        public IntPtr Handle { get; set; }
    }
}
