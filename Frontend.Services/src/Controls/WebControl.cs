/*
 * Hosts a WebBrowser from the template that shows either a localised HTML status page chosen by
 * State or the page at Url. Each completed load is reported by executing Command with a
 * FederationParameter holding the loaded address and the document title. A change to State or Url
 * that comes before the browser part is known calls ApplyTemplate first. OnApplyTemplate replays
 * State and then Url, so when Url is set, its page replaces the status page. Dispose releases the
 * browser and drops the reference, after which property changes try to apply the template again.
 */
namespace Frontend.Services.Controls
{
    using System;
    using System.ComponentModel;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Navigation;
    using NServiceBus.Logging;
    using Frontend.Services.Localisations;

    [TemplatePart(Name = WebBrowserPartName, Type = typeof (WebBrowser))]
    public class WebControl : Control, IDisposable
    {
        internal const string WebBrowserPartName = "PART_WebBrowser";

        public static readonly DependencyProperty StateProperty =
            DependencyProperty.Register(nameof(State), typeof(FederationStates), typeof(WebControl),
                new FrameworkPropertyMetadata(FederationStates.Unknown, OnStatePropertyChanged));

        public static readonly DependencyProperty UrlProperty =
            DependencyProperty.Register(nameof(Url), typeof(string), typeof(WebControl),
                new FrameworkPropertyMetadata(null, OnUrlPropertyChanged));

        public static readonly DependencyProperty CommandProperty =
            DependencyProperty.Register(nameof(Command), typeof(ICommand), typeof(WebControl),
                new FrameworkPropertyMetadata());

        public static readonly DependencyProperty CommandParameterProperty =
            DependencyProperty.Register(nameof(CommandParameter), typeof(object), typeof(WebControl),
                new FrameworkPropertyMetadata());

        static WebControl()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(WebControl),
                new FrameworkPropertyMetadata(typeof(WebControl)));
        }

        #region Properties

        /// <summary>
        /// A logger is fetched for this type on every access.
        /// </summary>
        private ILog Log => LogManager.GetLogger(typeof(WebControl));

        private WebBrowser WebBrowserPart { get; set; }

        [Bindable(true), Category("Content"), Localizability(LocalizationCategory.Label)]
        public FederationStates State
        {
            get => (FederationStates)GetValue(StateProperty);
            set => SetValue(StateProperty, value);
        }

        private static void OnStatePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((WebControl)d).OnStateChanged(e.OldValue, e.NewValue);
        }

        [Bindable(true), Category("Content"), Localizability(LocalizationCategory.Label)]
        public string Url
        {
            get => (string)GetValue(UrlProperty);
            set => SetValue(UrlProperty, value);
        }

        private static void OnUrlPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((WebControl)d).OnUrlChanged(e.OldValue, e.NewValue);
        }

        [Bindable(true), Category("Action"), Localizability(LocalizationCategory.NeverLocalize)]
        public ICommand Command
        {
            get => (ICommand)GetValue(CommandProperty);
            set => SetValue(CommandProperty, value);
        }

        [Bindable(true), Category("Content"), Localizability(LocalizationCategory.Label)]
        public object CommandParameter
        {
            get => GetValue(CommandParameterProperty);
            set => SetValue(CommandParameterProperty, value);
        }

        #endregion

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // Nothing is wired when the template has no WebBrowser with this name, and later State
            // or Url changes are then dropped.
            WebBrowserPart = GetTemplateChild(WebBrowserPartName) as WebBrowser;
            if (WebBrowserPart != null)
            {
                // With drops disabled, items dragged onto the control are not taken in by the
                // browser.
                WebBrowserPart.AllowDrop = false;
                WebBrowserPart.LoadCompleted += WebBrowserPart_LoadCompleted;
                // State is replayed before Url, so a set Url's navigation is the one that shows.
                OnStateChanged(null, State);
                OnUrlChanged(null, Url);
            }
        }

        private void WebBrowserPart_LoadCompleted(object sender, NavigationEventArgs e)
        {
            if (sender == null)
                throw new ArgumentNullException(nameof(sender));

            // Runs for every completed load, including status pages shown through
            // NavigateToString, so Command receives those loads too.
            var title = GetTitle();
            Log.Info($"WebBrowserPart_LoadCompleted - Navigated to: {e.Uri}, title: {title}");
            Command.Execute(new FederationParameter(e.Uri, title));
        }

        public void Dispose()
        {
            WebBrowserPart?.Dispose();
            WebBrowserPart = null;
        }

        #region Protected Methods

        protected virtual void OnStateChanged(object oldValue, object newValue)
        {
            // A change can arrive before the control is loaded, for example when it is set in
            // markup. ApplyTemplate builds the template now, which runs OnApplyTemplate and its
            // replay. If there is still no browser part, the change is dropped.
            if (WebBrowserPart == null)
                ApplyTemplate();
            if (WebBrowserPart == null)
                return;

            // Each state change reloads the browser with the HTML for that state.
            var html = GetHtmlContent((FederationStates)newValue);
            WebBrowserPart.NavigateToString(html);
        }

        protected virtual void OnUrlChanged(object oldUrl, object newUrl)
        {
            // A null Url is ignored, so clearing Url leaves the current page in place.
            if (newUrl == null)
                return;

            if (WebBrowserPart == null)
                ApplyTemplate();

            if (WebBrowserPart == null)
                return;

            // The value is converted to text before it is passed to Navigate.
            WebBrowserPart.Navigate(newUrl.ToString());
        }

        #endregion

        #region Private methods

        private string GetTitle()
        {
            string title = null;
            try
            {
                // Document is reached through late binding so that Title can be read without a
                // compile-time type. Before a page is loaded the null-conditionals give a null
                // title, and any exception is logged while null is returned.
                dynamic document = WebBrowserPart?.Document;
                dynamic documentTitle = document?.Title;
                title = documentTitle?.ToString();
            }
            catch (Exception ex)
            {
                Log.Error("GetTitle - " + ex.Message);
            }
            return title;
        }

        private string GetHtmlContent(FederationStates state)
        {
            // Returns localised HTML for NavigateToString. Three failure states share
            // CredentialsError and two share CommunicationError; for example, InvalidSamlKey
            // yields CredentialsError. Unknown and any other state not listed get the Startup
            // page.
            switch (state)
            {
                case FederationStates.AuthenticationCompleted:
                    return Localisations.Resources.Success;
                case FederationStates.CertificateError:
                    return Localisations.Resources.CertificateError;
                case FederationStates.InvalidCredentials:
                case FederationStates.InvalidSamlKey:
                case FederationStates.Failed:
                    return Localisations.Resources.CredentialsError;
                case FederationStates.InternalServerError:
                case FederationStates.PageError:
                    return Localisations.Resources.CommunicationError;
                default:
                    return Localisations.Resources.Startup;
            }
        }

        #endregion
    }
}
