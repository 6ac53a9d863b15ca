/*
 * Describes one navigation entry: title, tooltip, image, category, enabled, visible and selected
 * flags, and the command it runs. Title, Category and the three flags are data members. ToolTip,
 * Image and Command are not, so after data-contract deserialization they stay null until set
 * again. PrimaryData finds its authentication and protection entries by Category.
 */
using System.Runtime.Serialization;
using System.Windows.Input;
using Frontend.Services.Frameworks.Data;

namespace Frontend.Services.Entities
{
    [DataContract]
    public class NavigationItem : BindableBase
    {
        [DataMember]
        private string _title;
        private string _toolTip;
        private string _image;
        [DataMember]
        private NavigationItemCategories _category;
        /// <summary>
        /// IsEnabled and IsVisible default to true, so a new item is shown and usable unless turned
        /// off; IsSelected starts false.
        /// </summary>
        [DataMember]
        private bool _isEnabled = true;
        [DataMember]
        private bool _isVisible = true;
        [DataMember]
        private bool _isSelected;
        private ICommand _command;

        public string Title
        {
            get { return _title; }
            set { SetProperty(ref _title, value); }
        }

        public string ToolTip
        {
            get { return _toolTip; }
            set { SetProperty(ref _toolTip, value); }
        }

        public string Image
        {
            get { return _image; }
            set { SetProperty(ref _image, value); }
        }

        public NavigationItemCategories Category
        {
            get { return _category; }
            set { SetProperty(ref _category, value); }
        }

        public bool IsEnabled
        {
            get { return _isEnabled; }
            set { SetProperty(ref _isEnabled, value); }
        }

        public bool IsVisible
        {
            get { return _isVisible; }
            set { SetProperty(ref _isVisible, value); }
        }

        public bool IsSelected
        {
            get { return _isSelected; }
            set { SetProperty(ref _isSelected, value); }
        }

        public ICommand Command
        {
            get { return _command; }
            set { SetProperty(ref _command, value); }
        }
    }
}
