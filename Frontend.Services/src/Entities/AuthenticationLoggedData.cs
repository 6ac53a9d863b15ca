/*
 * Holds the logged-in authentication step: a Logout command plus an Exception text whose setter
 * goes through the inherited SetProperty.
 */
using System.Windows.Input;
using Frontend.Services.Frameworks.Data;

namespace Frontend.Services.Entities
{
    public class AuthenticationLoggedData : BindableBase, IActiveAuthenticationData
    {
        /// <summary>
        /// Command that supports logging out.
        /// </summary>
        public ICommand Logout { get; set; }

        private string _exception;
        public string Exception
        {
            get { return _exception; }
            set { SetProperty(ref _exception, value); }
        }
    }
}
