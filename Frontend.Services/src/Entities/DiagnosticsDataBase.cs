using System;
using System.Collections.ObjectModel;
using System.Windows.Input;
using Frontend.Services.Frameworks.Data;

namespace Frontend.Services.Entities
{
    /// <summary>
    /// A diagnostics page: its rows, when they were last updated, and its refresh and copy
    /// commands.
    /// </summary>
    public class DiagnosticsDataBase : BindableBase, IActiveDiagnosticsData
    {
        private ObservableCollection<StatusInfo> _items;

        public ObservableCollection<StatusInfo> Items
        {
            get { return _items; }
            set { SetProperty(ref _items, value); }
        }

        private DateTime? _updated;

        public DateTime? Updated
        {
            get { return _updated; }
            set { SetProperty(ref _updated, value); }
        }

        public ICommand Refresh { get; set; }

        public ICommand Copy { get; set; }
    }
}
