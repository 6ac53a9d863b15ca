/*
 * Holds the one PresentationData object that the tray popup, the diagnostics window and the
 * federation window bind to, and turns results that arrive from the message bus into changes on
 * it. Commands wired in InitialiseData send requests on the bus. The matching responses come back
 * through the Display methods, which clear IsAwaiting flags, set error text and switch views by
 * assigning Active properties. Most changes go through UpdateData, which writes the whole object
 * to the cache so that InitialiseData can restore parts of it on the next start. Initialise must
 * run before any other member, because every other member reads Data and most also read the tray
 * icon. A ReaderWriterLockSlim guards several of the writes, and changes to the tray icon are
 * marshalled to the UI dispatcher.
 */
namespace Frontend.Services.Providers
{
    using Frameworks.Commands;
    using Hardcodet.Wpf.TaskbarNotification;
    using Microsoft.Win32;
    using Ookii.Dialogs.Wpf;
    using Frameworks.Security;
    using System;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Linq;
    using Controls;
    using Entities;
    using Views;
    using System.Text;
    using System.Windows;
    using System.Windows.Data;
    using System.Windows.Input;
    using System.Windows.Interop;
    using System.Drawing;
    using System.Net.Mail;
    using System.Collections.Generic;
    using System.Threading;
    using System.Security.Cryptography.X509Certificates;
    using System.Collections.ObjectModel;
    using Extensions;
    using System.Windows.Controls.Primitives;
    using Localisations;
    using NServiceBus;
    using Api.Messages.Requests;
    using Api.Messages.Actions;
    using Dns.Messages.Actions;
    using Interfaces;
    using Frameworks.Data;
    using Diagnostics.Messages.Requests;
    using System.Threading.Tasks;
    using System.IO;
    using System.Security.Principal;
    using Infrastructure.Services.Extensions.Process;
    using FederationStates = Entities.FederationStates;

    /// <summary>
    /// Presentation state for the tray companion. Data is the single object the tray popup and
    /// windows bind to, and every change that goes through UpdateData is written to the cache under
    /// "PresentationData" so that InitialiseData can restore it after a restart.
    /// </summary>
    public class PresentationProvider : BindableBase, IProvidePresentation
    {
        /// <summary>
        /// Backing field for Data. It is replaced only in InitialiseData, through the Data setter.
        /// Every other method changes the objects inside it rather than the reference, so bindings
        /// to Data keep pointing at the same tree for the life of the process.
        /// </summary>
        private PresentationData _data;

        /// <summary>
        /// Composite format string for the tray icon, used by DisplayProtection and
        /// InitialiseTaskbar. The {0} placeholder takes the name of the ProtectionStates value, so
        /// Initializing gives system-tray-Initializing.ico. The URI is absolute and uses the pack
        /// scheme, so Application.GetResourceStream reads the icon from this assembly's resources.
        /// </summary>
        private const string iconUrl = "pack://application:,,,/Frontend.Services;component/Assets/system-tray-{0}.ico";

        /// <summary>
        /// Used only by InitialiseTaskbar, to create the TaskbarIcon once. It is separate from
        /// _dataSync, so creating the icon never contends with readers or writers of the
        /// presentation data.
        /// </summary>
        private readonly object _systemTraySync = new object();

        /// <summary>
        /// Guards groups of writes to Data. DisplayPrincipal, DisplaySettings,
        /// DisplayProductVersion, InitialiseData and the navigation methods take the write lock.
        /// ExecuteNavigationToDiagnosticsAsync takes an upgradeable read lock and ExecuteUpdate
        /// takes a read lock. The default constructor gives a lock without recursion, so a thread
        /// that already holds it and tries to enter it again gets a LockRecursionException. A
        /// method that holds the lock must therefore not call another method here that takes it.
        /// </summary>
        private readonly ReaderWriterLockSlim _dataSync = new ReaderWriterLockSlim();

        /// <summary>
        /// Only stores the two dependencies. No state exists until Initialise runs.
        /// </summary>
        public PresentationProvider(Infrastructure.Services.Interfaces.IDefineEnvironment environment, IProvideApplication applicationProvider)
        {
            Environment = environment;
            ApplicationProvider = applicationProvider;
        }

        /// <summary>
        /// Supplies the message bus, the cache, the log, the endpoint name and the encoded
        /// encryption keys used throughout the class. Because this property is named Environment,
        /// the machine name and new-line calls are written as System.Environment to reach the
        /// framework class.
        /// </summary>
        private Infrastructure.Services.Interfaces.IDefineEnvironment Environment { get; set; }

        private IProvideApplication ApplicationProvider { get; set; }

        public PresentationData Data
        {
            get { return _data; }
            set { SetProperty(ref _data, value); }
        }

        /// <summary>
        /// The order is required. InitialiseData creates Data and restores the cached state.
        /// InitialiseTaskbar then reads Data.Taskbar and the restored ProtectionState to pick the
        /// icon, and it would fail on a null Data if it ran first.
        /// </summary>
        public void Initialise()
        {
            InitialiseData();

            InitialiseTaskbar();
        }
        
        /// <summary>
        /// Because this method is async void, callers do not wait for it, and an exception from the
        /// send is not passed back to them. The product version is shown under the write lock
        /// before the refresh request goes out.
        /// </summary>
        public async void OnStarted()
        {
            // ProductVersion comes from the file's version resource and may contain text that
            // Version.TryParse rejects. For example, "1.2.3-beta" fails to parse, and
            // DisplayProductVersion then stores a null CurrentVersion.
            var fileVersionInfo = FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetEntryAssembly().Location);

            DisplayProductVersion(fileVersionInfo.ProductVersion);

            // The refresh request has no fields to fill in, so the configuration lambda is empty.
            await Environment.MessageBus.Send<RefreshContainerDataRequest>("Evrania.Api", e => { });
        }

        /// <summary>
        /// The dispose runs on the dispatcher, because the taskbar icon belongs to the UI thread.
        /// The null-conditional operator makes this a no-op when no icon exists. Nothing is written
        /// to the cache here.
        /// </summary>
        public void Stop()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                Data.Taskbar?.Dispose();
            });
        }

        /// <summary>
        /// Under the write lock, this pushes the principal's name, disposition and count into the
        /// primary view and sets the login or logout title. Only an Explicit disposition moves the
        /// authentication page to its Logged view. Every other disposition leaves the current
        /// sub-view as it is, so a discovery or login screen already in progress stays in place.
        /// </summary>
        public void DisplayPrincipal(string name, DispositionStates disposition, int count)
        {
            _dataSync.EnterWriteLock();

            try
            {
                UpdateData(() =>
                {
                    Data.Primary.SetData(name, disposition, count);

                    // The title reads Logout for an Explicit disposition and Login for any other.
                    Data.Secondary.Authentication.Title = disposition == DispositionStates.Explicit ? Resources.Infrastructure_Logout.ToUpper() : Resources.Infrastructure_Login.ToUpper();

                    if (disposition == DispositionStates.Explicit)
                    {
                        // This matches the LOGOUT title set just above, the same pairing that
                        // InitialiseData restores for a cached signed-in user.
                        Data.Secondary.Authentication.Active = Data.Secondary.Authentication.Logged;
                    }
                });
            }
            finally
            {
                _dataSync.ExitWriteLock();
            }
        }

        /// <summary>
        /// Applies five server settings in one write-locked UpdateData. On the first enforce it
        /// calls DisplayEnforceAuth. That method takes no lock, so calling it under the write lock
        /// does not re-enter _dataSync, but its own UpdateData means the cache is written twice in
        /// that case.
        /// </summary>
        public void DisplaySettings(bool enableAutoUpdate, bool enableUserAuthentication, bool enforceUserAuthentication, bool enableUserAuthorisation, bool enableDeviceEnrollment)
        {
            _dataSync.EnterWriteLock();

            try
            {
                UpdateData(() =>
                {
                    // AddRemoveDeviceEnrollmentDiagnostics reads this flag during the next
                    // DisplayDiagnostics. Changing it here does not add or remove the browser rows
                    // until a diagnostics report arrives.
                    Data.DeviceEnrollmentEnabled = enableDeviceEnrollment;
                    // This branch only hides the update button and the progress bar. Enabling auto
                    // update does not show them again. The button becomes visible only through
                    // DisplayUpdate, or through a cached visibility restored at start.
                    if (!enableAutoUpdate)
                    {
                        Data.Secondary.About.UpdateVisibility = Visibility.Collapsed;
                        Data.Secondary.About.UpdateProgressVisibility = Visibility.Collapsed;
                    }

                    // First() throws if a category is missing. Both items are always created in
                    // InitialiseData.
                    Data.Primary.NavigationItems.First(n => n.Category == NavigationItemCategories.Authentication).IsEnabled = enableUserAuthentication;
                    Data.Primary.NavigationItems.First(n => n.Category == NavigationItemCategories.Protection).IsEnabled = enableUserAuthorisation;

                    if (enforceUserAuthentication)
                    {
                        // The enable time is set only on the first enforce. Later settings
                        // messages keep the existing timestamp, so the daily limit on reminders is
                        // not reset.
                        if (!Data.Primary.EnforceAuthEnableTime.HasValue)
                        {
                            // Setting the time back one day makes DisplayEnforceAuth's one-day
                            // check pass at once, so the first notification is shown straight
                            // away.
                            Data.Primary.EnforceAuthEnableTime = DateTime.Now.AddDays(-1);
                            DisplayEnforceAuth();
                        }
                    }
                    else
                    {
                        // Clearing the time makes DisplayEnforceAuth return at once. If
                        // enforcement is switched on again later, the time is unset, so the
                        // back-dated start applies again and the reminder appears immediately.
                        Data.Primary.EnforceAuthEnableTime = null;
                    }
                });
            }
            finally
            {
                _dataSync.ExitWriteLock();
            }
        }

        /// <summary>
        /// Only the time-of-day part survives, formatted by the current culture, and the date is
        /// dropped. ToLocalTime treats a value of unspecified kind as UTC. For example, a value of
        /// 14:05:09 that is UTC or unspecified shows as 15:05:09 on a machine at UTC+1.
        /// </summary>
        public void DisplayPolicy(DateTime updated)
        {
            UpdateData(() => { Data.Primary.PolicyUpdated = updated.ToLocalTime().ToLongTimeString(); });
        }

        public void DisplayProtection(ProtectionStates protection)
        {
            // NOTE: This is simply to allow showing the states appropriately to the user in the UI; these are effectively "modifiers" to the
            // core state we have received and not real states exactly
            switch (protection)
            {
                // Both protections are off. The two flags are raised, and the state collapses to
                // Disabled, so the tray icon and ProtectionState use the Disabled entry while the
                // flags remember which kinds are off. ExecuteNavigationToSecondary later reads
                // these flags to choose between the enable and disable options and their labels.
                case ProtectionStates.SystemAndUserDisabled:
                    Data.Primary.IsSystemDisabled = true;
                    Data.Primary.IsUserDisabled = true;
                    protection = ProtectionStates.Disabled;
                    break;

                // Only the user-level protection is off. The icon still shows Disabled, and
                // IsUserDisabled makes the per-user page and the protection menu offer the enable
                // option.
                case ProtectionStates.UserDisabled:
                    Data.Primary.IsSystemDisabled = false;
                    Data.Primary.IsUserDisabled = true;
                    protection = ProtectionStates.Disabled;
                    break;

                // A plain Disabled state is read as a system-wide disable, so the Protection page
                // offers enabling rather than a password to disable.
                case ProtectionStates.Disabled:
                    Data.Primary.IsSystemDisabled = true;
                    Data.Primary.IsUserDisabled = false;
                    break;

                // Every other state clears both flags and passes through unchanged. For example,
                // Initializing keeps its own icon name.
                default:
                    Data.Primary.IsSystemDisabled = false;
                    Data.Primary.IsUserDisabled = false;
                    break;
            }

            // The flags were set directly on the live PrimaryData above, and this cache write
            // stores the whole of Data, so they are saved together with the state.
            UpdateData(() => { Data.Primary.ProtectionState = protection; });

            // The tray icon resource is picked by the name of the protection state, for example
            // system-tray-Disabled.ico. Every state that reaches this line needs a matching asset.
            // The icon is created on the dispatcher because the taskbar icon belongs to the UI
            // thread.
            Application.Current.Dispatcher.Invoke(() => { Data.Taskbar.Icon = new Icon(Application.GetResourceStream(new Uri(string.Format(iconUrl, Data.Primary.ProtectionState), UriKind.Absolute)).Stream); });
        }

        /// <summary>
        /// The IsAwaiting and verification flags are cleared first, for every outcome. The method
        /// then picks one of three paths. An exception shows the no-response message, a null or
        /// empty method list shows the no-methods message, and any methods run DisplayMethods. In
        /// both error paths the Discovery view stays active, and it takes focus so the address can
        /// be corrected.
        /// </summary>
        public void DisplayDiscoveryResponse(string emailAddress, List<LoginMethods> methods, Exception exception)
        {
            // This local function runs inside UpdateData. Because it is async void, the cache
            // write in UpdateData happens before the federation request is sent, and any exception
            // from the send is not seen by the caller.
            async void DisplayMethods()
            {
                // Single sign-on takes priority. If it is offered, the other methods are ignored
                // and the federated view is shown.
                if (methods.Contains(LoginMethods.SingleSignOn))
                {
                    // Every federated field is reset before the new attempt. ProviderUrl and
                    // RedirectUrl become null until DisplayFederationResponse accepts new ones, so
                    // URLs left from an earlier attempt cannot be matched in
                    // ExecuteFederatedLoginAsync. State Ready marks the start of a fresh attempt.
                    Data.Secondary.Authentication.Federated.EmailAddress = emailAddress;
                    Data.Secondary.Authentication.Federated.State = FederationStates.Ready;
                    Data.Secondary.Authentication.Federated.ProviderUrl = null;
                    Data.Secondary.Authentication.Federated.RedirectUrl = null;
                    Data.Secondary.Authentication.Federated.Exception = null; 

                    Data.Secondary.Authentication.Active = Data.Secondary.Authentication.Federated;
                    
                    // The request uses the address stored just above. No IsAwaiting flag is set
                    // for this request, and its reply is handled by DisplayFederationResponse.
                    await Environment.MessageBus.Send<FederationRequest>("Evrania.Api", r => r.EmailAddress = Data.Secondary.Authentication.Federated.EmailAddress);
                    Environment.Log.Info("DisplayDiscoveryResponse - FederationRequest message sent.");
                }
                else
                {
                    Data.Secondary.Authentication.Basic.EmailAddress = emailAddress;
                    // The ObservableCollection constructor copies the list, so later changes to
                    // the caller's list do not reach the bound view.
                    Data.Secondary.Authentication.Basic.Methods = new ObservableCollection<LoginMethods>(methods);
                    // The first method returned becomes the default choice.
                    Data.Secondary.Authentication.Basic.ActiveMethod = Data.Secondary.Authentication.Basic.Methods.FirstOrDefault();
                    Data.Secondary.Authentication.Basic.Exception = null;
                    Data.Secondary.Authentication.Basic.IsFocused = true;

                    Data.Secondary.Authentication.Active = Data.Secondary.Authentication.Basic;
                }
            }

            // These flags are cleared outside UpdateData. They still reach the cache, because each
            // branch below calls UpdateData and that stores the whole object.
            Data.Secondary.Authentication.IsAwaiting = false;
            Data.Secondary.Authentication.Basic.IsVerificationActive = false;

            if (exception == null)
            {
                // A null or empty method list counts as "no methods". It is handled differently
                // from a failed request.
                if (methods != null && methods.Any())
                {
                    // The local function is passed as the Action. UpdateData invokes it, and on
                    // the single sign-on path control returns at its first await, so the cache
                    // write happens while the send is still pending.
                    UpdateData(DisplayMethods);
                }
                else
                {
                    UpdateData(() =>
                    {
                        Data.Secondary.Authentication.Discovery.Exception = Resources.Authentication_Discovery_NoMethods_Exception;
                        Data.Secondary.Authentication.Discovery.IsFocused = true;
                    });
                }
            }
            else
            {
                UpdateData(() =>
                {
                    Data.Secondary.Authentication.Discovery.Exception = Resources.Authentication_Discovery_NoResponse_Exception;
                    Data.Secondary.Authentication.Discovery.IsFocused = true;
                });
            }
        }

        /// <summary>
        /// On success, both URLs are stored for the federation window and for
        /// ExecuteFederatedLoginAsync, where RedirectUrl is the prefix that ends the flow. A failed
        /// request shows the NoData message, and the exception's own text is not shown.
        /// </summary>
        public void DisplayFederationResponse(string providerUrl, string redirectUrl, Exception exception)
        {
            if (exception == null)
            {
                // A blank provider or redirect URL leaves federation unusable. This path shows an
                // error without writing to the cache.
                if (string.IsNullOrWhiteSpace(providerUrl) || string.IsNullOrWhiteSpace(redirectUrl))
                {
                    Data.Secondary.Authentication.Federated.Exception = Resources.Authentication_Federated_MissingData_Exception;
                }
                else
                {
                    UpdateData(() =>
                    {
                        Data.Secondary.Authentication.Federated.ProviderUrl = providerUrl;
                        Data.Secondary.Authentication.Federated.RedirectUrl = redirectUrl;
                    });
                }
            }
            else
            {
                UpdateData(() => { Data.Secondary.Authentication.Federated.Exception = Resources.Authentication_Federated_NoData_Exception; });
            }
        }

        /// <summary>
        /// There are three outcomes, in this order. A required verification wins even when an
        /// exception is also present, then plain success, then failure. The code, the binding and
        /// the verification flag are reset at the top for all three, and only the verification
        /// branch puts a binding back.
        /// </summary>
        public void DisplayLoginResponse(string emailAddress, Exception exception, bool verificationRequired, VerificationInfo verificationInfo)
        {
            // Clearing VerificationCode means a code that has been used is never sent again.
            // Clearing the binding means a success or a failure carries no binding into the next
            // login.
            Data.Secondary.Authentication.IsAwaiting = false;
            Data.Secondary.Authentication.Basic.VerificationCode = null;
            Data.Secondary.Authentication.Basic.VerificationBinding = null;
            Data.Secondary.Authentication.Basic.IsVerificationActive = false;

            if (verificationRequired)
            {
                // The binding is kept even when the code was wrong, so the next login sends it
                // back along with the new code.
                if (!verificationInfo.ValidCode)
                {
                    Data.Secondary.Authentication.Basic.Exception = Resources.Authentication_Basic_Exception;
                }

                Data.Secondary.Authentication.Basic.VerificationBinding = verificationInfo.Binding;

                UpdateData(() =>
                {
                    // Setting this flag switches the Basic view to code entry. The next
                    // ExecuteBasicLoginAsync then sends the code the user enters, together with
                    // the binding stored above.
                    Data.Secondary.Authentication.Basic.IsVerificationActive = true;

                    // For Email and Sms, the Recipient is formatted into the type message. Each
                    // case also sets a duration message from a fixed number.
                    switch (verificationInfo.Method)
                    {
                        case VerificationMethods.Email:
                            Data.Secondary.Authentication.Basic.VerificationTypeMessage = string.Format(Resources.Authentication_Basic_VerificationTypeMessageEmail, verificationInfo.Recipient);
                            // Email and SMS codes are shown as lasting 15 minutes. Third-party
                            // codes are shown as lasting 30 seconds.
                            Data.Secondary.Authentication.Basic.VerificationDurationMessage = string.Format(Resources.Authentication_Basic_VerificationDurationMessageMinutes, 15);
                            break;
                        case VerificationMethods.Sms:
                            Data.Secondary.Authentication.Basic.VerificationTypeMessage = string.Format(Resources.Authentication_Basic_VerificationTypeMessageSms, verificationInfo.Recipient);
                            Data.Secondary.Authentication.Basic.VerificationDurationMessage = string.Format(Resources.Authentication_Basic_VerificationDurationMessageMinutes, 15);
                            break;
                        case VerificationMethods.ThirdParty:
                            Data.Secondary.Authentication.Basic.VerificationTypeMessage = Resources.Authentication_Basic_VerificationTypeMessageThirdParty;
                            Data.Secondary.Authentication.Basic.VerificationDurationMessage = string.Format(Resources.Authentication_Basic_VerificationDurationMessageSeconds, 30);
                            break;
                        default:
                            Data.Secondary.Authentication.Basic.VerificationTypeMessage = Resources.Authentication_Basic_VerificationTypeMessageDefault;
                            // The unknown method has no fixed duration, so the placeholder
                            // character 'X' is formatted into the message in place of a number.
                            Data.Secondary.Authentication.Basic.VerificationDurationMessage = string.Format(Resources.Authentication_Basic_VerificationDurationMessageSeconds, 'X');
                            break;
                    }
                });
            }
            else if (exception == null)
            {
                // Clearing the password disables Login through CanExecuteBasicLogin, which needs a
                // non-empty password.
                Data.Secondary.Authentication.Basic.Password = null;

                UpdateData(() =>
                {
                    Data.Secondary.Authentication.Title = Resources.Infrastructure_Logout.ToUpper();
                    Data.Secondary.Authentication.Active = Data.Secondary.Authentication.Logged;
                    Data.Secondary.Authentication.Basic.IsVerificationActive = false;
                });

                // After a successful login, the popup goes back to the primary view.
                ExecuteNavigationToPrimary();
            }
            else
            {
                // After a failure the password must be typed again. Until it is, Login stays
                // disabled.
                Data.Secondary.Authentication.Basic.Password = null;

                UpdateData(() =>
                {
                    Data.Secondary.Authentication.Basic.Exception = Resources.Authentication_Basic_Exception;
                    Data.Secondary.Authentication.Basic.IsFocused = true;
                    Data.Secondary.Authentication.Basic.IsVerificationActive = false;
                });
            }
        }

        /// <summary>
        /// Whatever the result, authentication goes back to an empty Discovery view, the Basic
        /// address and error are cleared, and the popup returns to the primary view. The reason is
        /// then checked to decide whether a warning balloon follows.
        /// </summary>
        public void DisplayLogoutResponse(bool result, LogoutReasons reason)
        {
            Data.Secondary.Authentication.IsAwaiting = false;

            UpdateData(() =>
            {
                // With no user signed in, the title goes back to LOGIN. DisplayPrincipal sets it
                // again when the next principal arrives.
                Data.Secondary.Authentication.Title = Resources.Infrastructure_Login.ToUpper();
                Data.Secondary.Authentication.Active = Data.Secondary.Authentication.Discovery;
                Data.Secondary.Authentication.Discovery.EmailAddress = null;
                Data.Secondary.Authentication.Discovery.Exception = null;
                Data.Secondary.Authentication.Discovery.IsFocused = true;
                Data.Secondary.Authentication.Basic.EmailAddress = null;
                Data.Secondary.Authentication.Basic.Exception = null;
            });

            ExecuteNavigationToPrimary();

            // Only the Unknown and DateTooSkewed reasons get a balloon after logout.
            if (reason == LogoutReasons.Unknown)
            {
                DisplayNotification(Resources.Authentication_InvalidUser_Exception);
            }
            else if (reason == LogoutReasons.DateTooSkewed)
            {
                DisplayNotification(Resources.Authentication_InvalidTime_Exception);
            }
        }

        /// <summary>
        /// Both outcomes stop the spinner and clear the password, which disables Authorise again
        /// through CanExecuteAuthorisation. A refusal keeps the Protection page open with an error
        /// and focus. An acceptance returns to the primary view. The displayed protection state
        /// changes only when DisplayProtection is called.
        /// </summary>
        public void DisplayAuthorisationResponse(bool result)
        {
            Data.Secondary.Protection.IsAwaiting = false;
            Data.Secondary.Protection.Password = null;

            if (!result)
            {
                UpdateData(() =>
                {
                    Data.Secondary.Protection.Exception = Resources.Protection_Disable_Exception;
                    Data.Secondary.Protection.IsFocused = true;
                });
            }
            else
            {
                ExecuteNavigationToPrimary();
            }
        }

        /// <summary>
        /// This is the per-user twin of DisplayAuthorisationResponse. It works on ProtectionUser,
        /// whose Authorise is gated by CanExecuteUserAuthorisation.
        /// </summary>
        public void DisplayAuthorisationUserResponse(bool result)
        {
            Data.Secondary.ProtectionUser.IsAwaiting = false;
            Data.Secondary.ProtectionUser.Password = null;

            if (!result)
            {
                UpdateData(() =>
                {
                    Data.Secondary.ProtectionUser.Exception = Resources.Protection_Disable_Exception;
                    Data.Secondary.ProtectionUser.IsFocused = true;
                });
            }
            else
            {
                ExecuteNavigationToPrimary();
            }
        }

        /// <summary>
        /// IsAwaiting is cleared before MessageBox.Show, because that call is modal and blocks this
        /// thread until the user dismisses it. The flag is not written to the cache here.
        /// </summary>
        public void DisplayUploadLogResponse(Exception exception)
        {
            var message = exception == null ? Resources.Support_Upload_Success : Resources.Support_Upload_Exception;
            Data.Secondary.Support.IsAwaiting = false;

            MessageBox.Show(message, Resources.Infrastructure_Application, MessageBoxButton.OK, exception == null ? MessageBoxImage.Information : MessageBoxImage.Error);
        }

        /// <summary>
        /// On success, the format receives two new lines and then the path, as arguments 0, 1 and
        /// 2. The export folder is then opened through ExecuteOpenExportedLogs. On failure, the
        /// exception's Message fills the third argument.
        /// </summary>
        public void DisplayExportLogResponse(string path, Exception exception)
        {
            if (exception == null)
            {
                MessageBox.Show(string.Format(Resources.Support_Export_Success, System.Environment.NewLine, System.Environment.NewLine, path), Resources.Infrastructure_Application, MessageBoxButton.OK, MessageBoxImage.Asterisk);

                ExecuteOpenExportedLogs();
            }
            else
            {
                MessageBox.Show(string.Format(Resources.Support_Export_Exception, System.Environment.NewLine, System.Environment.NewLine, exception.Message), Resources.Infrastructure_Application, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Shows a warning balloon titled with the application name. It calls the taskbar icon
        /// directly, not through the dispatcher, unlike the icon changes. It is used for logout
        /// reasons, update events and the sign-in reminder.
        /// </summary>
        public void DisplayNotification(string content)
        {
            Data.Taskbar.ShowBalloonTip(Resources.Infrastructure_Application, content, BalloonIcon.Warning);
        }

        /// <summary>
        /// iconName must name a file under Assets in this assembly, because it is appended to the
        /// pack URI as it is.
        /// </summary>
        public void DisplayRemediationToastNotification(string content, string iconName)
        {
            Icon icon = new Icon(Application.GetResourceStream(new Uri("pack://application:,,,/Frontend.Services;component/Assets/" + iconName)).Stream);

            // A number in content means several files, and the multiple-files message is used. Any
            // other value is treated as a single file name.
            if (int.TryParse(content, out int _))
            {
                // For example, content "3" uses the multiple-files message with 3 formatted in,
                // while "report.docx" uses the single-file message. Any text that int.TryParse
                // accepts, including "-1", takes this branch.
                Data.Taskbar.ShowBalloonTip(Resources.Infrastructure_Application, string.Format(Resources.Remediation_MultipleFilesToast, content), icon, true);
            }
            else
            {
                Data.Taskbar.ShowBalloonTip(Resources.Infrastructure_Application, string.Format(Resources.Remediation_SingleFileToast, content), icon, true);
            }
        }

        /// <summary>
        /// The content is shown as it is, with an icon loaded the same way as in the remediation
        /// toast.
        /// </summary>
        public void DisplayDeviceEnrollmentToastNotification(string content, string iconName)
        {
            Icon icon = new Icon(Application.GetResourceStream(new Uri("pack://application:,,,/Frontend.Services;component/Assets/" + iconName)).Stream);
            Data.Taskbar.ShowBalloonTip(Resources.Infrastructure_Application, content, icon, true);
        }

        public void DisplayUpdate(Version version, string sha256, string updateUrl)
        {
            if (IsNewerVersion(Data.Secondary.About.CurrentVersion, version))
            {
                UpdateData(() =>
                {
                    DisplayNotification(string.Format(Resources.About_Update_NewVersion, version));

                    Data.Secondary.About.UpdateVersion = version;
                    Data.Secondary.About.UpdateHashSha256 = sha256;
                    Data.Secondary.About.UpdateUrl = updateUrl;
                    Data.Secondary.About.UpdateVisibility = Visibility.Visible;
                });
            }
        }

        /// <summary>
        /// An offered version is newer when there is no current one, or when it is above it
        /// (compared part by part, in order).
        /// </summary>
        private static bool IsNewerVersion(Version current, Version offered)
        {
            // Parts that are not given count as -1 and sort lower, so an offered 2.1.0 is newer
            // than a current 2.1.
            return current == null || offered > current;
        }

        /// <summary>
        /// Also called by DisplayUpdateTimeOut. A failure clears the timestamp and hides only the
        /// progress bar, so the update button stays visible, and raising CanExecuteChanged lets
        /// Update run again. A success hides both, and IsAwaiting is set outside UpdateData but
        /// saved by the UpdateData call that follows.
        /// </summary>
        public void DisplayUpdateFinished(bool success)
        {
            if (!success)
            {
                UpdateData(() =>
                {
                    Data.Secondary.About.LastDownloadReceived = null;
                    Data.Secondary.About.UpdateProgressVisibility = Visibility.Collapsed;
                    ((DelegateCommand)Data.Secondary.About.Update).RaiseCanExecuteChanged();
                });

                DisplayNotification(Resources.About_Update_Download_Exception);
            }
            else
            {
                // After a successful download, the view stays awaiting while the elevated updater
                // carries on.
                Data.Secondary.About.IsAwaiting = true;
                UpdateData(() =>
                {
                    Data.Secondary.About.LastDownloadReceived = null;
                    Data.Secondary.About.UpdateVisibility = Visibility.Collapsed;
                    Data.Secondary.About.UpdateProgressVisibility = Visibility.Collapsed;
                });
            }
        }

        /// <summary>
        /// Each progress message refreshes the timestamp that DisplayUpdateTimeOut measures from,
        /// and it writes the whole Data to the cache every time. The percentage is stored as it
        /// arrives, with no clamping to a range.
        /// </summary>
        public void DisplayUpdateProgress(int percentage)
        {
            UpdateData(() =>
            {
                Data.Secondary.About.LastDownloadReceived = DateTime.UtcNow;
                Data.Secondary.About.UpdateProgress = percentage;
            });
        }

        /// <summary>
        /// Acts only when a progress timestamp exists or the progress bar is visible. With neither,
        /// as when no download is running, nothing happens. The writes in this method go straight
        /// to Data, not through UpdateData.
        /// </summary>
        public void DisplayUpdateTimeOut()
        {
            // With a timestamp present, the download counts as stalled once no progress has
            // arrived for more than 60 seconds.
            if (this.Data.Secondary.About.LastDownloadReceived != null)
            {
                // Seconds since the last progress message, minus a 60 second allowance. For
                // example, 75 seconds of silence gives 15, which is positive and ends the download
                // as failed; 40 seconds gives -20, so the log says 20 seconds remain before the
                // timeout.
                double diff = DateTime.UtcNow.Subtract(Data.Secondary.About.LastDownloadReceived ?? DateTime.UtcNow).TotalSeconds - 60;
                if (diff > 0)
                {
                    // A stall shows its own time-out balloon. DisplayUpdateFinished(false) then
                    // adds the download-failed balloon and clears the timestamp and the progress
                    // bar, so later checks fall through and do nothing.
                    DisplayNotification(Resources.About_Update_TimeOut_Exception);
                    DisplayUpdateFinished(false);
                }
                else
                {
                    // Here -diff is the time left before a stall, for example 20 seconds in the
                    // 40-second case. It is logged at info level on every check.
                    Environment.Log.Info($"DisplayUpdateTimeOut - If no update received in {-diff} seconds then timeout.");
                }
            }
            else
            {
                // The progress bar is showing but there is no timestamp, which can happen with
                // restored cache state. The clock starts now, so the next check can time the
                // download out instead of waiting forever.
                if (this.Data.Secondary.About.UpdateProgressVisibility == Visibility.Visible)
                {
                    Environment.Log.Warn("DisplayUpdateTimeOut - Detected Update going on without a date");
                    Data.Secondary.About.LastDownloadReceived = DateTime.UtcNow;
                }
            }
        }
        /// <summary>
        /// Takes the write lock, so the caller must not already hold _dataSync. OnStarted reaches
        /// it with the entry assembly's ProductVersion.
        /// </summary>
        public void DisplayProductVersion(string version)
        {
            _dataSync.EnterWriteLock();
            try
            {
                // A version string that cannot be parsed gives a null CurrentVersion.
                // DisplayUpdate then treats any offered version as newer.
                var appVersion = Version.TryParse(version, out var v) ? v : null;
                UpdateData(() =>
                {
                    Data.Secondary.About.CurrentVersion = appVersion;
                    // When showing latest version we hide the Update button if needed
                    if (Data.Secondary.About.UpdateVersion != null
                        && appVersion >= Data.Secondary.About.UpdateVersion
                        && Data.Secondary.About.UpdateVisibility == Visibility.Visible)
                    {
                        Data.Secondary.About.UpdateVisibility = Visibility.Collapsed;
                        Data.Secondary.About.UpdateProgressVisibility = Visibility.Collapsed;
                    }
                });
            }
            finally
            {
                _dataSync.ExitWriteLock();
            }
        }

        /// <summary>
        /// A null list is ignored. Otherwise the Advanced tab is replaced with every non-Frontend
        /// section, and the Basic rows are updated in place by matching names. Every status must
        /// have a non-null Section, because Contains is called on it. None of these writes go
        /// through UpdateData, so diagnostics are not cached.
        /// </summary>
        public void DisplayDiagnostics(List<StatusInfo> statuses)
        {
            if (statuses == null)
            {
                return;
            }

            // Advanced tab
            var advancedStatus = statuses.Where(s => !s.Section.Contains("Frontend")).ToList();
            // A new collection replaces the old one each time, so the Advanced tab shows only the
            // latest report. It is taken before RemoveAll below, and it already excludes every
            // Frontend section.
            Data.Secondary.Diagnostics.Advanced.Items = new ObservableCollection<StatusInfo>(advancedStatus);

            // Complete basic tab's information
            AddRemoveDeviceEnrollmentDiagnostics();

            // This removes every Frontend section except this endpoint's own, before the values
            // are matched to basic items. It changes the caller's list.
            statuses.RemoveAll(s => s.Section.Contains("Frontend") && s.Section != Environment.EndpointName); // To filter advanced items
            // Each status is matched to the first Basic row with the same Name, and statuses
            // without a row are skipped. Text is taken only from a StatusInfoObjectValue. Any
            // other value type gives null. The row's own value type then decides how that text is
            // converted. For example, "True" for Dns.Profile.IsEnabled becomes true, because
            // bool.TryParse ignores case.
            statuses.ForEach(status =>
            {
                var item = Data.Secondary.Diagnostics.Basic.Items.FirstOrDefault(p => p.Name == status.Name);

                if (item != null)
                {
                    string content = (status.Value as StatusInfoObjectValue)?.Content?.ToString();

                    if (item.Value is StatusInfoDefaultValue currentValue)
                    {
                        currentValue.Content = content;

                        // The status says "is not captive", but the row shows whether the network
                        // is captive, so the meaning is flipped. A value of true shows No.
                        if (status.Name == "Dns.Profile.Network.IsNotCaptive" && bool.TryParse(content, out var isCaptiveNetwork))
                        {
                            // For example, content "True" means the network is not captive, so the
                            // row shows No, and "False" shows Yes. Text that is not a boolean
                            // stays as the raw content set just above.
                            currentValue.Content = isCaptiveNetwork ? Resources.Infrastructure_No : Resources.Infrastructure_Yes;
                        }

                        // Only the presence of a redirected query matters here. Any value shows
                        // Yes, and a null content clears the row.
                        if (status.Name == "Redirected Query 1")
                        {
                            currentValue.Content = content != null ? Resources.Infrastructure_Yes : null;
                        }
                    }
                    else if (item.Value is StatusInfoBooleanValue booleanValue && bool.TryParse(content, out bool booleanContent))
                    {
                        // Only a parseable value replaces the old one. For example, "yes" or null
                        // leaves the previous true or false on screen, because none of the later
                        // branches matches a boolean row.
                        booleanValue.Content = booleanContent;
                    }
                    else if (item.Value is StatusInfoDateTimeValue dateValue && DateTime.TryParse(content, out DateTime dateContent))
                    {
                        // The parse uses the current culture, and the result is converted to local
                        // time for display. Text that does not parse leaves the previous date in
                        // place.
                        dateValue.Content = dateContent.ToLocalTime();
                    }
                    else if (item.Value is StatusInfoCertificateValue certificateValue)
                    {
                        // The certificate text is stored as it arrives. Raising CanExecuteChanged
                        // updates the Display button, which CanExecuteCertification enables only
                        // while Content is non-null.
                        certificateValue.Content = content;
                        ((DelegateCommand)certificateValue.Display).RaiseCanExecuteChanged();
                    }
                }
            });

            // Both tabs get the same time, even though Basic rows that were missing from this
            // report keep their older values.
            Data.Secondary.Diagnostics.Basic.Updated = DateTime.Now;
            Data.Secondary.Diagnostics.Advanced.Updated = DateTime.Now;

            ((DelegateCommand)Data.Secondary.Diagnostics.Basic.Copy).RaiseCanExecuteChanged();
            ((DelegateCommand)Data.Secondary.Diagnostics.Advanced.Copy).RaiseCanExecuteChanged();
        }

        /// <summary>
        /// The names in this list must equal the Name of the enrollment rows created in
        /// InitialiseData, because removal and the duplicate check both match by name. Removal
        /// matches by Name alone, in any section, while the add also checks the enrollment Section.
        /// </summary>
        private void AddRemoveDeviceEnrollmentDiagnostics()
        {
            var browsers = new List<string>
            {
                "Google Chrome", "Firefox", "Microsoft Edge", "Internet Explorer 11"
            };

            // When enrollment is off the browser rows are removed, and when it is on they are
            // added back. The add is skipped where a row with the same name and section already
            // exists, so repeated calls do not make duplicates.
            if (!Data.DeviceEnrollmentEnabled)
            {
                foreach (var browser in browsers)
                {
                    // ToList takes a snapshot first, because removing items from a collection
                    // while enumerating it throws InvalidOperationException.
                    var itemsToRemove = Data.Secondary.Diagnostics.Basic.Items.Where(i => i.Name == browser).ToList();

                    if (itemsToRemove != null && itemsToRemove.Count > 0)
                    {
                        foreach (var itemToRemove in itemsToRemove)
                        {
                            Data.Secondary.Diagnostics.Basic.Items.Remove(itemToRemove);
                        }
                    }
                }
            }
            else
            {
                foreach (var browser in browsers)
                {
                    if (Data.Secondary.Diagnostics.Basic.Items.FirstOrDefault(i => i.Name == browser && i.Section == Resources.Diagnostics_Device_Enrollment_Title) == null)
                    {
                        // Re-added rows go to the end of the collection, after the
                        // additional-information rows, and they are created without a Value.
                        Data.Secondary.Diagnostics.Basic.Items.Add(new StatusInfo
                        {
                            Name = browser,
                            Description = browser,
                            Section = Resources.Diagnostics_Device_Enrollment_Title
                        });
                    }
                }
            }
            
        }

        /// <summary>
        /// A null value means the cookie state is not known. The value is cached through
        /// UpdateData, and InitialiseData restores it only when it is non-null.
        /// </summary>
        public void UpdateIECookieFoundState(bool? cookieFound)
        {
            UpdateData(() =>
            {
                Data.IECookiePresent = cookieFound;
            });
        }

        /// <summary>
        /// Reads the live value without a lock. It returns null until UpdateIECookieFoundState or a
        /// cache restore has set it.
        /// </summary>
        public bool? GetIECookieFoundState()
        {
            return Data.IECookiePresent;
        }

        public void DisplayEnforceAuth()
        {
            // Notifies at most once per day. It does nothing when enforcement is off or when a
            // user is already signed in. After each notification the time is reset to now.
            if (Data.Primary.EnforceAuthEnableTime == null || Data.Primary.EnforceAuthEnableTime > DateTime.Now.AddDays(-1) || Data.Primary.AuthenticationState == AuthenticationStates.User)
                return;

            DisplayNotification(Resources.Infrastructure_Enforce);
            // For example, DisplaySettings sets the time to now minus one day, so the check above
            // fails and this notification is shown, and the time becomes now. A call twelve hours
            // later finds the time still within the last day and returns early.
            UpdateData(() => { Data.Primary.EnforceAuthEnableTime = DateTime.Now; });
            Environment.Log.Info("DisplayEnforceAuth - Notified User");
        }

        /// <summary>
        /// Builds the whole default tree under the write lock and then lays cached parts over it.
        /// Only the Primary data, the About update fields and IECookiePresent are restored. The
        /// authentication sub-views, the protection pages, the privacy consent and the diagnostics
        /// start fresh on each start. The tree must be complete before the cache is read, because
        /// the restore writes into Data.Primary and Data.Secondary.About.
        /// </summary>
        private void InitialiseData()
        {
            _dataSync.EnterWriteLock();

            try
            {
                // Primary starts with the machine name, the Initializing state and a placeholder
                // for the policy time. The navigation items are in display order: Authentication,
                // Protection, Support, About. The first two start disabled until DisplaySettings
                // enables them. The Protection command picks its target when clicked. On a
                // multi-user server, administrators get ProtectionMenu and other users get
                // ProtectionUser. Elsewhere it opens the Protection page.
                Data = new PresentationData
                {
                    Primary = new PrimaryData
                    {
                        Device = System.Environment.MachineName,
                        ProtectionState = ProtectionStates.Initializing,
                        PolicyUpdated = Resources.Infrastructure_Null,
                        NavigationItems = new ObservableCollection<NavigationItem>
                        {
                            new NavigationItem
                            {
                                // DisplaySettings finds the Authentication and Protection items
                                // with First on this Category. Each category appears only once in
                                // this list.
                                Category = NavigationItemCategories.Authentication,
                                Title = Resources.Infrastructure_Login,
                                ToolTip = Resources.Infrastructure_Login,
                                IsEnabled = false,
                                Image = null,
                                Command = new DelegateCommand(() => ExecuteNavigationToSecondary(NavigationItemCategories.Authentication), () => CanExecuteNavigationToSecondary(NavigationItemCategories.Authentication))
                            },
                            new NavigationItem
                            {
                                Category = NavigationItemCategories.Protection,
                                Title = Resources.Infrastructure_Protection,
                                ToolTip = Resources.Infrastructure_Protection,
                                IsEnabled = false,
                                Image = null,
                                Command = new DelegateCommand(() => ExecuteNavigationToSecondary(ProcessExtensionsStatics.IsMultiUserServer() ? ProcessExtensionsStatics.IsAdministrator() ? NavigationItemCategories.ProtectionMenu : NavigationItemCategories.ProtectionUser : NavigationItemCategories.Protection), () => CanExecuteNavigationToSecondary(NavigationItemCategories.Protection))
                            },
                            new NavigationItem
                            {
                                Category = NavigationItemCategories.Support,
                                Title = Resources.Infrastructure_Diagnostics,
                                ToolTip = Resources.Infrastructure_Diagnostics,
                                Image = null,
                                Command = new DelegateCommand(() => ExecuteNavigationToSecondary(NavigationItemCategories.Support), () => CanExecuteNavigationToSecondary(NavigationItemCategories.Support))
                            },
                            new NavigationItem
                            {
                                Category = NavigationItemCategories.About,
                                Title = Resources.Infrastructure_About,
                                ToolTip = Resources.Infrastructure_About,
                                Image = null,
                                Command = new DelegateCommand(() => ExecuteNavigationToSecondary(NavigationItemCategories.About), () => CanExecuteNavigationToSecondary(NavigationItemCategories.About))
                            }
                        }
                    }
                };

                // The primary view starts anonymous, with no name and a count of zero, before any
                // cached Primary is copied over it.
                Data.Primary.SetData(null, DispositionStates.Anonymous, 0);

                // The popup opens on the primary view.
                Data.Active = Data.Primary;

                // Each secondary page gets its commands here. Their CanExecute functions re-read
                // state whenever they are queried. For example, Login is enabled only while a
                // password is present. The Close buttons on Protection and ProtectionUser return
                // to ProtectionMenu. Outside a multi-user server administrator session,
                // ExecuteNavigationToSecondary turns that into a return to the primary view.
                // Protection's Authorise passes IsMultiUserServer, read at click time, as
                // DisableViaUsers.
                Data.Secondary = new SecondaryData
                {
                    Authentication = new AuthenticationData
                    {
                        Title = Resources.Infrastructure_Login.ToUpper(),
                        Close = new DelegateCommand(() => ExecuteNavigationToPrimary(), () => CanExecuteNavigationToPrimary()),
                        Discovery = new AuthenticationDiscoveryData { Discover = new DelegateCommand(async () => await ExecuteDiscoverAsync(), () => CanExecuteDiscover()) },
                        Basic = new AuthenticationBasicData { Back = new DelegateCommand(() => ExecuteNavigationToDiscovery(), () => CanExecuteNavigationToDiscovery()), Login = new DelegateCommand(async () => await ExecuteBasicLoginAsync(), () => CanExecuteBasicLogin()) },
                        Federated = new AuthenticationFederatedData
                        {
                            Back = new DelegateCommand(() => ExecuteNavigationToDiscovery(), () => CanExecuteNavigationToDiscovery()),
                            Federate = new DelegateCommand(() => ExecuteFederation(), () => CanExecuteFederation()),
                            Login = new DelegateCommand<FederationParameter>(async p => await ExecuteFederatedLoginAsync(p), p => CanExecuteFederatedLogin(p))
                        },
                        Logged = new AuthenticationLoggedData { Logout = new DelegateCommand(async () => await ExecuteLogoutAsync(), () => CanExecuteLogout()) }
                    },
                    Protection = new ProtectionData
                    {
                        Title = Resources.Infrastructure_Protection.ToUpper(),
                        Protect = new DelegateCommand(async () => await ExecuteProtectionAsync(), () => CanExecuteProtection()),
                        Authorise = new DelegateCommand(async () => await ExecuteAuthorisationAsync(ProcessExtensionsStatics.IsMultiUserServer()), () => CanExecuteAuthorisation()),
                        Close = new DelegateCommand(() => ExecuteNavigationToSecondary(NavigationItemCategories.ProtectionMenu), () => CanExecuteNavigationToPrimary())
                    },

                    ProtectionUser = new ProtectionData
                    {
                        Title = Resources.Infrastructure_Protection.ToUpper(),
                        Protect = new DelegateCommand(async () => await ExecuteUserProtectionAsync(), () => CanExecuteUserProtection()),
                        Authorise = new DelegateCommand(async () => await ExecuteUserAuthorisationAsync(), () => CanExecuteUserAuthorisation()),
                        Close = new DelegateCommand(() => ExecuteNavigationToSecondary(NavigationItemCategories.ProtectionMenu), () => CanExecuteNavigationToPrimary())
                    },

                    ProtectionMenu = new ProtectionMenuData
                    {
                        Title = Resources.Infrastructure_Protection.ToUpper(),
                        UserDescription = WindowsIdentity.GetCurrent().Name,
                        SystemProtection = new DelegateCommand(() => ExecuteNavigationToSecondary(NavigationItemCategories.Protection)),
                        UserProtection = new DelegateCommand(() => ExecuteNavigationToSecondary(NavigationItemCategories.ProtectionUser)),
                        EnableAllUsers = new DelegateCommand(async () => await ExecuteEnableAllUserProtectionAsync(), () => CanExecuteUserProtection()),
                        Close = new DelegateCommand(() => ExecuteNavigationToPrimary(), () => CanExecuteNavigationToPrimary())
                    },
                    Support = new SupportData
                    {
                        Title = Resources.Infrastructure_Diagnostics.ToUpper(),
                        Upload = new DelegateCommand(async () => await ExecuteUploadLogAsync(), () => CanExecuteUploadLog()),
                        Export = new DelegateCommand(async () => await ExecuteExportLogAsync(), () => CanExecuteExportLog()),
                        Open = new DelegateCommand(() => ExecuteOpenExportedLogs(), () => CanExecuteExportLog()),
                        Diagnose = new DelegateCommand(async () => await ExecuteNavigationToDiagnosticsAsync(), () => CanExecuteNavigationToDiagnostics()),
                        Close = new DelegateCommand(() => ExecuteNavigationToPrimary(), () => CanExecuteNavigationToPrimary())
                    }
                };

                // Non-administrator sessions on a multi-user server get only the Basic tab, and
                // all others get Basic and Advanced. Each Basic row's Name is the key that
                // DisplayDiagnostics matches incoming statuses against, Section groups the rows,
                // and the Value type, when set, decides how text is converted. The two certificate
                // rows wire Display to ExecuteCertification with their own names.
                Data.Secondary.Diagnostics = new DiagnosticsData
                {
                    NavigationItems = ProcessExtensionsStatics.IsNonAdminMultiUser() ? new ObservableCollection<NavigationItem>
                    {
                        new NavigationItem
                        {
                            // IsSelected matches the Basic tab, which is made active further down.
                            Category = NavigationItemCategories.BasicDiagnostics,
                            Title = Resources.Diagnostics_Infrastructure_Basic,
                            ToolTip = Resources.Diagnostics_Infrastructure_Basic,
                            IsSelected = true,
                            Image = "M4.6339284,9.0321047 L12,9.0321047 12,11.172414 4.6339284,11.172414 z M2.9598215,8.5612366 L3.8973215,9.5743162 1.6205357,12 0,10.287753 0.95089279,9.274673 1.6205357,9.9881094 z M4.6339284,4.7514863 L12,4.7514863 12,6.8917955 4.6339284,6.8917955 z M2.9598215,4.2806182 L3.8973215,5.2936978 1.6205357,7.7193815 0,6.0071342 0.95089279,4.9940546 1.6205357,5.707491 z M4.6339284,0.47086792 L12,0.47086792 12,2.6111771 4.6339284,2.6111771 z M2.9598215,0 L3.8973215,1.0130796 1.6205357,3.4387634 0,1.7265162 0.95089279,0.71343631 1.6205357,1.4268727 z",
                            Command = new DelegateCommand(() => ExecuteNavigationToSecondaryDiagnostics(NavigationItemCategories.BasicDiagnostics), () => CanExecuteNavigationToSecondaryDiagnostics(NavigationItemCategories.BasicDiagnostics))
                        }
                     } : new System.Collections.ObjectModel.ObservableCollection<NavigationItem>() {
                        new NavigationItem
                        {
                            Category = NavigationItemCategories.BasicDiagnostics,
                            Title = Resources.Diagnostics_Infrastructure_Basic,
                            ToolTip = Resources.Diagnostics_Infrastructure_Basic,
                            IsSelected = true,
                            Image = "M4.6339284,9.0321047 L12,9.0321047 12,11.172414 4.6339284,11.172414 z M2.9598215,8.5612366 L3.8973215,9.5743162 1.6205357,12 0,10.287753 0.95089279,9.274673 1.6205357,9.9881094 z M4.6339284,4.7514863 L12,4.7514863 12,6.8917955 4.6339284,6.8917955 z M2.9598215,4.2806182 L3.8973215,5.2936978 1.6205357,7.7193815 0,6.0071342 0.95089279,4.9940546 1.6205357,5.707491 z M4.6339284,0.47086792 L12,0.47086792 12,2.6111771 4.6339284,2.6111771 z M2.9598215,0 L3.8973215,1.0130796 1.6205357,3.4387634 0,1.7265162 0.95089279,0.71343631 1.6205357,1.4268727 z",
                            Command = new DelegateCommand(() => ExecuteNavigationToSecondaryDiagnostics(NavigationItemCategories.BasicDiagnostics), () => CanExecuteNavigationToSecondaryDiagnostics(NavigationItemCategories.BasicDiagnostics))
                        },
                        new NavigationItem
                        {
                            Category = NavigationItemCategories.AdvancedDiagnostics,
                            Title = Resources.Diagnostics_Infrastructure_Advanced,
                            ToolTip = Resources.Diagnostics_Infrastructure_Advanced,
                            Image = "M4.7863249,9.8329766 C4.0341881,9.8329766 3.4188035,10.449679 3.4188035,11.203426 3.4188035,11.957174 4.0341881,12.573876 4.7863249,12.573876 5.538462,12.573876 6.1538463,11.957174 6.1538463,11.203426 6.1538463,10.449679 5.538462,9.8329766 4.7863249,9.8329766 z M3.965812,6.4068525 L5.6410257,6.4068525 5.8461539,7.7773021 C6.0170941,7.8458243 6.2222227,7.9143471 6.3931628,8.0171305 L7.5555557,7.1948607 8.7521369,8.3940041 7.9316244,9.5588864 C8.0341882,9.7644538 8.1025646,9.93576 8.1709403,10.141328 L9.5726497,10.346895 9.5726497,12.025695 8.2051283,12.265524 C8.1367519,12.471093 8.0683762,12.676659 7.9658118,12.847966 L8.7863253,14.012848 7.5897441,15.211992 6.4273502,14.389721 C6.2222227,14.492505 6.0512825,14.561028 5.8461539,14.62955 L5.6068377,16 3.931624,16 3.7264958,14.62955 C3.5213676,14.561028 3.3162393,14.492505 3.1452991,14.389721 L1.9829061,15.17773 0.7863247,13.978586 1.6068376,12.847966 C1.5042736,12.642399 1.4358974,12.471093 1.3675213,12.265524 L0,12.025695 0,10.346895 1.3675213,10.107066 C1.4358974,9.93576 1.5042736,9.7301926 1.6068376,9.5588864 L0.8205128,8.3940041 2.0170941,7.1948607 3.1794873,8.0171305 C3.3846153,7.9143471 3.5555556,7.8458243 3.7606838,7.7773021 z M11.555555,3.0492505 C10.803419,3.0492505 10.188034,3.6659528 10.188034,4.4197001 10.188034,5.1734478 10.803419,5.7901498 11.555555,5.7901498 12.307693,5.7901498 12.923077,5.1734478 12.923077,4.4197001 12.923077,3.6659528 12.307693,3.0492505 11.555555,3.0492505 z M10.598291,0 L11.282051,1.0963599 C11.452992,1.0620986 11.658119,1.0620986 11.829059,1.0963599 L12.51282,2.389291E-07 13.982907,0.65096376 13.709401,1.9186296 C13.846154,2.0214134 13.982907,2.1584584 14.085471,2.2955032 L15.384616,2.0214134 15.965813,3.5289079 14.837608,4.2141327 C14.837608,4.3854389 14.837608,4.5567451 14.837608,4.7280513 L16,5.4475374 15.350428,6.955032 14.051282,6.6466808 C13.948718,6.7837258 13.811967,6.9207711 13.675214,7.0235545 L13.948718,8.3940041 12.444445,8.9764456 11.760685,7.8458243 C11.555555,7.8458243 11.384615,7.8458243 11.213675,7.8458243 L10.495727,8.9421844 9.0256412,8.2912208 9.2991458,7.0235545 C9.162393,6.9207711 9.0256412,6.7837258 8.9230771,6.6466808 L7.6581198,6.8865099 7.0769235,5.3790149 8.2051283,4.6937901 C8.2051283,4.488223 8.2051283,4.3169168 8.2051283,4.1456106 L7.1111109,3.4261241 7.7606842,1.9186296 9.0256412,2.2269808 C9.162393,2.0899358 9.2649574,1.9871522 9.3675215,1.8843684 L9.0940172,0.58244131 z",
                            Command = new DelegateCommand(() => ExecuteNavigationToSecondaryDiagnostics(NavigationItemCategories.AdvancedDiagnostics), () => CanExecuteNavigationToSecondaryDiagnostics(NavigationItemCategories.AdvancedDiagnostics))
                        }
                    },
                    Basic = new DiagnosticsBasicData
                    {
                        Items = new ObservableCollection<StatusInfo>
                        {
                            new StatusInfo {Name = "Dns.Profile.IsEnabled", Description = Resources.Diagnostics_Basic_IsEnable, Section = Resources.Diagnostics_Basic_Checklist, Value = new StatusInfoBooleanValue()},
                            new StatusInfo {Name = "Dns.Profile.Certificate.IsValid", Description = Resources.Diagnostics_Basic_IsCertificateValid, Section = Resources.Diagnostics_Basic_Checklist, Value = new StatusInfoBooleanValue()},
                            new StatusInfo {Name = "Dns.Profile.Certificate.IsAuthorityValid", Description = Resources.Diagnostics_Basic_IsAuthorityValid, Section = Resources.Diagnostics_Basic_Checklist, Value = new StatusInfoBooleanValue()},
                            new StatusInfo {Name = "Dns.Profile.Policy.IsValid", Description = Resources.Diagnostics_Basic_IsPolicyValid, Section = Resources.Diagnostics_Basic_Checklist, Value = new StatusInfoBooleanValue()},
                            new StatusInfo {Name = "Dns.Profile.Authorisation.IsValid", Description = Resources.Diagnostics_Basic_IsAuthorisationValid, Section = Resources.Diagnostics_Basic_Checklist, Value = new StatusInfoBooleanValue()},
                            new StatusInfo {Name = "Dns.Profile.Context.IsValid", Description = Resources.Diagnostics_Basic_IsContextValid, Section = Resources.Diagnostics_Basic_Checklist, Value = new StatusInfoBooleanValue()},
                            new StatusInfo {Name = "Dns.Profile.Server.IsAvailable", Description = Resources.Diagnostics_Basic_IsServerAvailable, Section = Resources.Diagnostics_Basic_Checklist, Value = new StatusInfoBooleanValue()},
                            new StatusInfo {Name = "Dns.Profile.Network.IsOnline", Description = Resources.Diagnostics_Basic_IsNetworkOnline, Section = Resources.Diagnostics_Basic_Checklist, Value = new StatusInfoBooleanValue()},
                            new StatusInfo {Name = "Dns.Profile.Driver.IsLoaded", Description = Resources.Diagnostics_Basic_IsDriverLoaded, Section = Resources.Diagnostics_Basic_Checklist, Value = new StatusInfoBooleanValue()},
                            new StatusInfo {Name = "Dns.Profile.Health", Description = Resources.Diagnostics_Basic_Health, Section = Resources.Diagnostics_Basic_Checklist, Value = new StatusInfoBooleanValue()},
                            new StatusInfo {Name = "Redirected Query 1", Description = Resources.Diagnostics_Basic_RedirectedQuery, Section = Resources.Diagnostics_Basic_AdditionalInformation},
                            new StatusInfo {Name = "Dns.Profile.Network.IsNotCaptive", Description = Resources.Diagnostics_Basic_IsNotCaptiveNetwork, Section = Resources.Diagnostics_Basic_AdditionalInformation},
                            new StatusInfo {Name = "Dns.Profile.Addresses", Description = Resources.Diagnostics_Basic_Addresses, Section = Resources.Diagnostics_Basic_AdditionalInformation},
                            new StatusInfo {Name = "Dns.Profile.Bypass", Description = Resources.Diagnostics_Basic_Bypass, Section = Resources.Diagnostics_Basic_AdditionalInformation},
                            new StatusInfo {Name = "Dns.Profile.Certificate.Value", Description = Resources.Diagnostics_Basic_IsCertificateValid, Section = Resources.Diagnostics_Basic_AdditionalInformation, Value = new StatusInfoCertificateValue {Display = new DelegateCommand(() => ExecuteCertification("Dns.Profile.Certificate.Value"), () => CanExecuteCertification("Dns.Profile.Certificate.Value"))}},
                            new StatusInfo {Name = "Dns.Profile.Certificate.Authority", Description = Resources.Diagnostics_Basic_IsAuthorityValid, Section = Resources.Diagnostics_Basic_AdditionalInformation, Value = new StatusInfoCertificateValue{Display = new DelegateCommand(() => ExecuteCertification("Dns.Profile.Certificate.Authority"), () => CanExecuteCertification("Dns.Profile.Certificate.Authority"))}},
                            new StatusInfo {Name = "Dns.Profile.DomainBypassList", Description = Resources.Diagnostics_Basic_Bypasses, Section = Resources.Diagnostics_Basic_AdditionalInformation},
                            new StatusInfo {Name = "Dns.Profile.IPBypassList", Description = Resources.Diagnostics_Basic_IP_Bypasses, Section = Resources.Diagnostics_Basic_AdditionalInformation},
                            new StatusInfo {Name = "Api.Profile.Context.Value", Description = Resources.Diagnostics_Basic_Context, Section = Resources.Diagnostics_Basic_AdditionalInformation},
                            new StatusInfo {Name = "Api.Profile.Account", Description = Resources.Diagnostics_Basic_Account, Section = Resources.Diagnostics_Basic_AdditionalInformation},
                            new StatusInfo {Name = "Api.Profile.Device.Identifier", Description = Resources.Diagnostics_Basic_Device_Identifier, Section = Resources.Diagnostics_Basic_AdditionalInformation},
                            new StatusInfo {Name = "Api.Profile.Device.Name", Description = Resources.Diagnostics_Basic_Device_Name, Section = Resources.Diagnostics_Basic_AdditionalInformation},
                            new StatusInfo {Name = "Api.Profile.Dispositions", Description = Resources.Diagnostics_Basic_Disposition_Name, Section = Resources.Diagnostics_Basic_AdditionalInformation},
                            new StatusInfo {Name = "Api.Profile.Updated", Description = Resources.Diagnostics_Basic_Updated, Section = Resources.Diagnostics_Basic_AdditionalInformation, Value = new StatusInfoDateTimeValue()},
                            new StatusInfo {Name = "Direct IP", Description = Resources.Diagnostics_Direct_IP, Section = Resources.Diagnostics_Basic_AdditionalInformation},
                            new StatusInfo {Name = "Google Chrome", Description = "Google Chrome", Section = Resources.Diagnostics_Device_Enrollment_Title},
                            new StatusInfo {Name = "Firefox", Description = "Firefox", Section = Resources.Diagnostics_Device_Enrollment_Title},
                            new StatusInfo {Name = "Microsoft Edge", Description = "Microsoft Edge", Section = Resources.Diagnostics_Device_Enrollment_Title},
                            new StatusInfo {Name = "Internet Explorer 11", Description = "Internet Explorer 11", Section = Resources.Diagnostics_Device_Enrollment_Title }
                        },
                        Refresh = new DelegateCommand(async () => await ExecuteDiagnoseAsync(), () => CanExecuteDiagnose()),
                        Copy = new DelegateCommand(() => ExecuteCopyDiagnostics(), () => CanExecuteExportDiagnostics())
                    },
                    Advanced = new DiagnosticsAdvancedData
                    {
                        Refresh = new DelegateCommand(async () => await ExecuteDiagnoseAsync(), () => CanExecuteDiagnose()),
                        Copy = new DelegateCommand(() => ExecuteCopyDiagnostics(), () => CanExecuteExportDiagnostics())
                    }
                };

                // The About data starts empty. Its update fields are filled from the cache below,
                // or later by DisplayProductVersion and DisplayUpdate.
                Data.Secondary.About = new AboutData
                {
                    Title = Resources.Infrastructure_About.ToUpper(),
                    Update = new DelegateCommand(() => ExecuteUpdate(), () => CanExecuteUpdate()),
                    Close = new DelegateCommand(() => ExecuteNavigationToPrimary(), () => CanExecuteNavigationToPrimary())
                };

                // Allows the basic items to be changed from threads other than the UI thread while
                // they are bound.
                BindingOperations.EnableCollectionSynchronization(Data.Secondary.Diagnostics.Basic.Items, new object());

                // Authentication starts on Discovery, so the user is first asked for an email
                // address.
                Data.Secondary.Authentication.Active = Data.Secondary.Authentication.Discovery;
                Data.Secondary.Diagnostics.Active = Data.Secondary.Diagnostics.Basic;

                // Restores the state that UpdateData cached. The primary state and the update and
                // download progress are carried over, so an update interrupted by a restart is
                // still tracked by DisplayUpdateTimeOut.
                PresentationData cachedData = Environment.Cache.Get<PresentationData>("PresentationData");

                if (cachedData != null)
                {
                    if (cachedData.Primary != null)
                    {
                        Data.Primary.Clone(cachedData.Primary);

                        // A cached signed-in user gets the Logged view and the LOGOUT title back,
                        // matching what DisplayPrincipal does for an Explicit disposition.
                        if (Data.Primary.AuthenticationState == AuthenticationStates.User)
                        {
                            Data.Secondary.Authentication.Title = Resources.Infrastructure_Logout.ToUpper();
                            Data.Secondary.Authentication.Active = Data.Secondary.Authentication.Logged;
                        }
                    }

                    // This is logged whenever a cache entry exists. If the entry held no Primary,
                    // the logged values are the defaults.
                    Environment.Log.Info($"InitialiseData CACHE - User: {Data.Primary.User}, Protection State: {Data.Primary.ProtectionState}");

                    if (cachedData.Secondary != null
                        && cachedData.Secondary.About != null)
                    {
                        // Restoring LastDownloadReceived together with the progress visibility
                        // lets DisplayUpdateTimeOut measure from the last cached progress. For
                        // example, a cached timestamp ten minutes old ends the download as failed
                        // on the first check after the restart.
                        Data.Secondary.About.CurrentVersion = cachedData.Secondary.About.CurrentVersion;
                        Data.Secondary.About.UpdateVersion = cachedData.Secondary.About.UpdateVersion;
                        Data.Secondary.About.UpdateProgress = cachedData.Secondary.About.UpdateProgress;
                        Data.Secondary.About.UpdateProgressVisibility = cachedData.Secondary.About.UpdateProgressVisibility;
                        Data.Secondary.About.UpdateVisibility = cachedData.Secondary.About.UpdateVisibility;
                        Data.Secondary.About.LastDownloadReceived = cachedData.Secondary.About.LastDownloadReceived;
                    }

                    if (cachedData.IECookiePresent != null)
                    {
                        Data.IECookiePresent = cachedData.IECookiePresent;
                    }
                }
            }
            finally
            {
                _dataSync.ExitWriteLock();
            }
        }

        private void InitialiseTaskbar()
        {
            // The null check is done twice around the lock, so only one TaskbarIcon is ever
            // created. The icon is created on the dispatcher thread.
            if (Data.Taskbar == null)
            {
                lock (_systemTraySync)
                {
                    if (Data.Taskbar == null)
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            Data.Taskbar = new TaskbarIcon();
                        });
                    }
                }
            }

            if (Data.Taskbar != null)
            {
                Data.Taskbar.ToolTipText = Resources.Infrastructure_Application;
                Data.Taskbar.TrayPopup = new MainUserControl();
                // Pressing Escape closes the tray popup.
                Data.Taskbar.TrayPopupResolved.PreviewKeyDown += (o, e) =>
                {
                    if (e.Key == Key.Escape)
                    {
                        Data.Taskbar.TrayPopupResolved.IsOpen = false;
                    }
                };
                // A left click always sends the popup to the primary view, so reopening from the
                // tray does not land on an older secondary page.
                Data.Taskbar.LeftClickCommand = new DelegateCommand(() => ExecuteNavigationToPrimary(), () => CanExecuteNavigationToPrimary());
            }

            // This uses the same icon rule as DisplayProtection. It runs here so the restored
            // ProtectionState is shown at start. For example, a cached Disabled state shows
            // system-tray-Disabled.ico.
            Application.Current.Dispatcher.Invoke(() => { Data.Taskbar.Icon = new Icon(Application.GetResourceStream(new Uri(string.Format(iconUrl, Data.Primary.ProtectionState), UriKind.Absolute)).Stream); });
        }

        /// <summary>
        /// Takes no lock, so it can be called from ExecuteNavigationToSecondary while that method
        /// holds the write lock. Clearing Secondary.Active leaves no secondary page selected.
        /// </summary>
        private void ExecuteNavigationToPrimary()
        {
            Data.Active = Data.Primary;
            Data.Secondary.Active = null;
        }

        private bool CanExecuteNavigationToPrimary()
        {
            return true;
        }

        /// <summary>
        /// The whole switch runs under the write lock. Each case prepares its page before making it
        /// active, so the page is already reset when it appears.
        /// </summary>
        private void ExecuteNavigationToSecondary(NavigationItemCategories category)
        {
            _dataSync.EnterWriteLock();

            try
            {
                Data.Active = Data.Secondary;

                switch (category)
                {
                    case NavigationItemCategories.Authentication:
                        // The focus flags follow whichever authentication sub-view is current, so
                        // only that view's input field takes focus.
                        Data.Secondary.Authentication.Discovery.IsFocused = Data.Secondary.Authentication.Active == Data.Secondary.Authentication.Discovery;
                        Data.Secondary.Authentication.Basic.IsFocused = Data.Secondary.Authentication.Active == Data.Secondary.Authentication.Basic;
                        Data.Secondary.Active = Data.Secondary.Authentication;
                        break;
                    case NavigationItemCategories.Support:
                        Data.Secondary.Active = Data.Secondary.Support;
                        break;
                    case NavigationItemCategories.Protection:
                        // When the system is disabled, the enable option is shown. Otherwise the
                        // disable-with-password option is shown.
                        Data.Secondary.Protection.AuthorisationVisibility = Data.Primary.IsSystemDisabled ? Visibility.Collapsed : Visibility.Visible;
                        Data.Secondary.Protection.ProtectionVisibility = Data.Primary.IsSystemDisabled ? Visibility.Visible : Visibility.Collapsed;
                        // The password and the error are reset each time the page opens, so an
                        // earlier attempt leaves nothing behind, and Authorise stays disabled
                        // until a new password is typed.
                        Data.Secondary.Protection.Password = null;
                        Data.Secondary.Protection.Exception = null;
                        Data.Secondary.Protection.IsFocused = true;
                        Data.Secondary.Active = Data.Secondary.Protection;
                        break;
                    case NavigationItemCategories.ProtectionUser:
                        // This follows the same pattern as the Protection case, but is driven by
                        // IsUserDisabled. After a UserDisabled state, this page offers the enable
                        // option.
                        Data.Secondary.ProtectionUser.AuthorisationVisibility = Data.Primary.IsUserDisabled ? Visibility.Collapsed : Visibility.Visible;
                        Data.Secondary.ProtectionUser.ProtectionVisibility = Data.Primary.IsUserDisabled ? Visibility.Visible : Visibility.Collapsed;
                        Data.Secondary.ProtectionUser.Password = null;
                        Data.Secondary.ProtectionUser.Exception = null;
                        Data.Secondary.ProtectionUser.IsFocused = true;
                        Data.Secondary.Active = Data.Secondary.ProtectionUser;
                        break;
                    case NavigationItemCategories.ProtectionMenu:

                        // The protection menu is only for administrators on a multi-user server.
                        // Anyone else is sent back to the primary view.
                        if (ProcessExtensionsStatics.IsMultiUserServer() && ProcessExtensionsStatics.IsAdministrator())
                        {
                            // The titles of the two password pages are set here, so each page
                            // matches the menu button that opens it. Each label and text takes its
                            // enable variant while that protection is off. The user labels format
                            // in UserDescription, the current Windows account name.
                            Data.Secondary.Protection.Title = Data.Primary.IsSystemDisabled ? Resources.Protection_Menu_Enable_System_Button : Resources.Protection_Menu_Disable_System_Button;
                            Data.Secondary.ProtectionUser.Title = Data.Primary.IsUserDisabled ? Resources.Protection_Menu_Enable_User_Button : Resources.Protection_Menu_Disable_User_Button;
                            Data.Secondary.ProtectionMenu.SystemProtectionButtonLabel = Data.Primary.IsSystemDisabled ? Resources.Protection_Menu_Enable_System_Description : Resources.Protection_Menu_Disable_System_Description;
                            Data.Secondary.ProtectionMenu.SystemProtectionButtonText = Data.Primary.IsSystemDisabled ? Resources.Protection_Menu_Enable_System_Button : Resources.Protection_Menu_Disable_System_Button;
                            Data.Secondary.ProtectionMenu.UserProtectionButtonLabel = Data.Primary.IsUserDisabled ? string.Format(Resources.Protection_Menu_Enable_User_Description, Data.Secondary.ProtectionMenu.UserDescription) : string.Format(Resources.Protection_Menu_Disable_User_Description, Data.Secondary.ProtectionMenu.UserDescription);
                            Data.Secondary.ProtectionMenu.UserProtectionButtonText = Data.Primary.IsUserDisabled ? Resources.Protection_Menu_Enable_User_Button : Resources.Protection_Menu_Disable_User_Button;

                            // After a system-wide disable, the per-user options are hidden.
                            Data.Secondary.ProtectionMenu.VisibilityAfterSystemwideDisable = Data.Primary.IsSystemDisabled ? Visibility.Collapsed : Visibility.Visible;
                            Data.Secondary.Active = Data.Secondary.ProtectionMenu;
                        }
                        else
                        {
                            ExecuteNavigationToPrimary();
                        }

                        break;
                    case NavigationItemCategories.About:
                        Data.Secondary.Active = Data.Secondary.About;
                        break;
                }
            }
            finally
            {
                _dataSync.ExitWriteLock();
            }
        }

        private bool CanExecuteNavigationToSecondary(NavigationItemCategories category)
        {
            return true;
        }

        /// <summary>
        /// Used by Back on the Basic and Federated views. The discovery address and error are
        /// cleared, so the user starts again. The Basic and Federated fields keep their values
        /// until the next DisplayDiscoveryResponse overwrites them.
        /// </summary>
        private void ExecuteNavigationToDiscovery()
        {
            _dataSync.EnterWriteLock();

            try
            {
                Data.Secondary.Authentication.Discovery.EmailAddress = null;
                Data.Secondary.Authentication.Discovery.Exception = null;
                Data.Secondary.Authentication.Discovery.IsFocused = true;
                Data.Secondary.Authentication.Active = Data.Secondary.Authentication.Discovery;
            }
            finally
            {
                _dataSync.ExitWriteLock();
            }
        }

        private bool CanExecuteNavigationToDiscovery()
        {
            return true;
        }

        private async Task ExecuteNavigationToDiagnosticsAsync()
        {
            // The upgradeable read lock allows the write lock to be taken inside when the window
            // handle is stored. Only one thread can hold an upgradeable lock at a time, so
            // concurrent openings run one after another.
            _dataSync.EnterUpgradeableReadLock();

            try
            {
                // A zero handle means no window has been created yet. If the handle is stale,
                // FromHwnd returns null, and the window is created again.
                var window = Data.Secondary.Diagnostics.Handle != IntPtr.Zero ? HwndSource.FromHwnd(Data.Secondary.Diagnostics.Handle)?.RootVisual as Window : null;

                if (window == null)
                {
                    window = new DiagnosticsWindow();
                    // Closing is cancelled and the window is hidden instead. This keeps the stored
                    // handle valid for reuse, so the next opening shows the same window.
                    window.Closing += (obj, args) =>
                    {
                        window.Hide();
                        args.Cancel = true;
                    };
                    // Showing the window creates its native window, so the handle read below is
                    // non-zero.
                    window.Show();

                    // This is the write lock taken from the upgradeable read lock held above. It
                    // must be released before that lock is released.
                    _dataSync.EnterWriteLock();
                    try
                    {
                        Data.Secondary.Diagnostics.Handle = new WindowInteropHelper(window).Handle;
                    }
                    finally
                    {
                        _dataSync.ExitWriteLock();
                    }
                }

                if (window != null)
                {
                    // A window hidden by the cancelled close is shown again, a minimized one is
                    // restored, and Activate brings it to the front.
                    if (!window.IsVisible)
                    {
                        window.Show();
                    }

                    if (window.WindowState == WindowState.Minimized)
                    {
                        window.WindowState = WindowState.Normal;
                    }

                    window.Activate();

                    // When opening the window we make sure we have fresh information
                    await ExecuteDiagnoseAsync();
                }
            }
            catch (Exception e)
            {
                // Any failure, including one from the diagnostics sends, is logged and not
                // rethrown. The finally block still releases the upgradeable lock.
                Environment.Log.Error($"ExecuteNavigationToDiagnostics - {e.Message}");
            }
            finally
            {
                _dataSync.ExitUpgradeableReadLock();
            }
        }

        private bool CanExecuteNavigationToDiagnostics()
        {
            return true;
        }

        /// <summary>
        /// Under the write lock, this makes the chosen tab active and marks only the matching
        /// navigation item as selected. A category that is neither Basic nor Advanced deselects
        /// every item and leaves the active tab unchanged.
        /// </summary>
        private void ExecuteNavigationToSecondaryDiagnostics(NavigationItemCategories category)
        {
            _dataSync.EnterWriteLock();

            try
            {
                switch (category)
                {
                    case NavigationItemCategories.BasicDiagnostics:
                        Data.Secondary.Diagnostics.Active = Data.Secondary.Diagnostics.Basic;
                        break;
                    case NavigationItemCategories.AdvancedDiagnostics:
                        Data.Secondary.Diagnostics.Active = Data.Secondary.Diagnostics.Advanced;
                        break;
                }

                foreach (NavigationItem item in Data.Secondary.Diagnostics.NavigationItems)
                {
                    item.IsSelected = item.Category == category;
                }
            }
            finally
            {
                _dataSync.ExitWriteLock();
            }
        }

        private bool CanExecuteNavigationToSecondaryDiagnostics(NavigationItemCategories category)
        {
            return true;
        }
       
        /// <summary>
        /// IsAwaiting is set before the send, and DisplayDiscoveryResponse clears it in every
        /// outcome. The log line is written before the message goes out.
        /// </summary>
        private async Task ExecuteDiscoverAsync()
        {
            Data.Secondary.Authentication.IsAwaiting = true;
            Environment.Log.Info("ExecuteDiscover - ExecuteDiscoveryRequest message sent.");

            await Environment.MessageBus.Send<DiscoveryRequest>("Evrania.Api", l => l.EmailAddress = Data.Secondary.Authentication.Discovery.EmailAddress);
        }
        private bool CanExecuteDiscover()
        {
            try
            {
                MailAddress mail = new MailAddress(Data.Secondary.Authentication.Discovery.EmailAddress);
                // MailAddress also accepts forms such as a display name followed by an address.
                // The exact-equality check rejects everything except a bare address.
                return string.Equals(mail.Address, Data.Secondary.Authentication.Discovery.EmailAddress);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// On a first attempt the code and binding are null. After a response that requires
        /// verification, the binding is set and the user supplies the code. The method is cast
        /// between the two LoginMethods enums, so their numeric values must line up.
        /// </summary>
        private async Task ExecuteBasicLoginAsync()
        {
            Data.Secondary.Authentication.IsAwaiting = true;
            await Environment.MessageBus.Send<LoginRequest>("Evrania.Api", l =>
            {
                l.EmailAddress = Data.Secondary.Authentication.Basic.EmailAddress;
                // The password must be non-null here. CanExecuteBasicLogin only enables the
                // command when it has a length above zero.
                l.Password = Data.Secondary.Authentication.Basic.Password.ToUnsecureString();
                l.Method = (Api.Messages.Entities.LoginMethods)Data.Secondary.Authentication.Basic.ActiveMethod;
                l.VerificationCode = Data.Secondary.Authentication.Basic.VerificationCode;
                l.VerificationBinding = Data.Secondary.Authentication.Basic.VerificationBinding;
            });
            Environment.Log.Info("ExecuteBasicLogin - ExecuteLoginRequest message sent.");
        }

        /// <summary>
        /// For a null password, the Length comparison is false, so the command stays disabled.
        /// </summary>
        private bool CanExecuteBasicLogin()
        {
            return Data.Secondary.Authentication.Basic.Password?.Length > 0;
        }

        /// <summary>
        /// Handles each navigation of the federation browser, passed as a FederationParameter with
        /// the Url and the page Title. A null parameter or a null Url is ignored.
        /// </summary>
        private async Task ExecuteFederatedLoginAsync(FederationParameter parameter)
        {
            if (parameter == null)
            {
                return;
            }

            if (parameter.Url == null)
            {
                return;
            }

            // Only a navigation that starts with the RedirectUrl ends the SSO flow. Any other page
            // is checked for a known error title instead. RedirectUrl is only set once
            // DisplayFederationResponse has accepted a non-blank value.
            if (parameter.Url.OriginalString.StartsWith(Data.Secondary.Authentication.Federated.RedirectUrl))
            {
                // The window is closed and the state is marked completed first. The checks that
                // follow may refine that state to a failure.
                CloseFederationWindow();
                Data.Secondary.Authentication.Federated.State = FederationStates.SsoProviderCompleted;

                // Retrieve the status
                if (!ExtractFederationStatus(parameter.Url.Query))
                {
                    // For example, "?status=false&key=abc" gives a false status, so the result is
                    // InvalidCredentials and the key is never read.
                    Data.Secondary.Authentication.Federated.State = FederationStates.InvalidCredentials;
                    Data.Secondary.Authentication.Federated.Exception = Resources.Authentication_Federated_InvalidCredentials_Exception;

                    return;
                }
                
                // Retrieve the key
                var samlKey = ExtractFederationKey(parameter.Url.Query);
                // A missing key, an empty key or a key that reads "null" in any case comes back as
                // null or empty here, and the result is InvalidSamlKey.
                if (string.IsNullOrEmpty(samlKey))
                {
                    Data.Secondary.Authentication.Federated.State = FederationStates.InvalidSamlKey;
                    Data.Secondary.Authentication.Federated.Exception = Resources.Authentication_Federated_InvalidKey_Exception;

                    return;
                }

                // Awaiting is set only after both checks pass. The reply arrives through
                // DisplayLoginResponse, which clears it.
                Data.Secondary.Authentication.IsAwaiting = true;
                await Environment.MessageBus.Send<LoginRequest>("Evrania.Api", l =>
                {
                    l.EmailAddress = Data.Secondary.Authentication.Federated.EmailAddress;
                    l.Key = samlKey;
                    l.Method = Api.Messages.Entities.LoginMethods.SingleSignOn;
                });
                Environment.Log.Info("ExecuteFederatedLogin - ExecuteLoginRequest message sent.");
            }
            else
            {
                // If we get an error, we store it into the application
                if (ContainsFederationException(parameter.Title, out var federationState, out var exception))
                {
                    // A recognised error page is logged, stored for the view, and the window is
                    // closed. Pages without a known marker leave the window open, so the user can
                    // continue at the provider.
                    Environment.Log.Error($"ExecuteFederatedLogin - State: {federationState}, Exception = {exception}.");

                    Data.Secondary.Authentication.Federated.State = federationState;
                    Data.Secondary.Authentication.Federated.Exception = exception;

                    CloseFederationWindow();
                }
            }
        }

        private bool CanExecuteFederatedLogin(FederationParameter parameter)
        {
            return true;
        }

        private void ExecuteFederation()
        {
            // Stored credentials are flushed before the browser window opens.
            CredentialsExtensions.FlushCredentials();

            FederationWindow window = new FederationWindow();
            // The web control is disposed when the window closes, and the handle is cleared so
            // Federate can run again.
            window.Closed += (obj, args) =>
            {
                // FindName looks the element up by name. If it is missing or is not a WebControl,
                // the dispose is skipped.
                if (window.FindName("PART_WebBrowserControl") is WebControl control)
                {
                    control.Dispose();
                }

                Data.Secondary.Authentication.Federated.Handle = IntPtr.Zero;
                ((DelegateCommand)Data.Secondary.Authentication.Federated.Federate).RaiseCanExecuteChanged();
            };

            // WindowInteropHelper.Handle is zero until the native window exists, and showing the
            // window creates it. That is why the handle is read only after Show.
            window.Show();

            // A non-zero handle marks the window as open. Federate stays disabled until Closed
            // resets the handle to zero, so only one federation window exists at a time.
            Data.Secondary.Authentication.Federated.Handle = new WindowInteropHelper(window).Handle;
            ((DelegateCommand)Data.Secondary.Authentication.Federated.Federate).RaiseCanExecuteChanged();
        }

        private bool CanExecuteFederation()
        {
            return Data.Secondary.Authentication.Federated.Handle == IntPtr.Zero;
        }

        /// <summary>
        /// IsAwaiting is set here, and DisplayLogoutResponse clears it when it resets the
        /// authentication page.
        /// </summary>
        private async Task ExecuteLogoutAsync()
        {
            Data.Secondary.Authentication.IsAwaiting = true;
            await Environment.MessageBus.Send<LogoutRequest>("Evrania.Api", l => { });
            Environment.Log.Info("ExecuteLogout - LogoutRequest message sent.");
        }

        private bool CanExecuteLogout()
        {
            return true;
        }

        /// <summary>
        /// The enable request goes to the DNS endpoint, and the popup returns to the primary view
        /// without waiting for a reply. The displayed state changes only through DisplayProtection.
        /// </summary>
        private async Task ExecuteProtectionAsync()
        {
            await Environment.MessageBus.Send<ToggleProtection>("Evrania.Dns", b => b.Enabled = true);
            Environment.Log.Info("ExecuteProtection - ToggleProtection message sent.");

            ExecuteNavigationToPrimary();
        }

        private bool CanExecuteProtection()
        {
            return true;
        }

        private async Task ExecuteUserProtectionAsync()
        {
            // The session id limits enabling protection to the current Windows session.
            await Environment.MessageBus.Send<EnableUserProtection>("Evrania.Api", b => b.SessionId = System.Diagnostics.Process.GetCurrentProcess().SessionId);
            Environment.Log.Info("ExecuteProtection - ToggleProtection message sent.");

            // As with system protection, the popup returns to the primary view straight after the
            // send.
            ExecuteNavigationToPrimary();
        }

        /// <summary>
        /// The request has no payload. It is wired to EnableAllUsers on the protection menu.
        /// </summary>
        private async Task ExecuteEnableAllUserProtectionAsync()
        {
            await Environment.MessageBus.Send<EnableAllUserProtection>("Evrania.Api", b => { });
            Environment.Log.Info("ExecuteProtection - ToggleProtection message sent.");

            ExecuteNavigationToPrimary();
        }

        private bool CanExecuteUserProtection()
        {
            return true;
        }

        /// <summary>
        /// disableViaUsers is the IsMultiUserServer value read when Authorise was clicked. The
        /// reply is handled by DisplayAuthorisationResponse. The log line is written before the
        /// send.
        /// </summary>
        private async Task ExecuteAuthorisationAsync(bool disableViaUsers)
        {
            Environment.Log.Info("ExecuteAuthorisation - ExecuteAuthorisationRequest message sent.");

            // IsAwaiting is set before the send, so a quick response clears it.
            Data.Secondary.Protection.IsAwaiting = true;
            await Environment.MessageBus.Send<AuthorisationRequest>("Evrania.Api", l =>
            {
                // The password is turned into plain text for the message. CanExecuteAuthorisation
                // ensures it is non-empty when this runs.
                l.Password = Data.Secondary.Protection.Password.ToUnsecureString();
                l.DisableViaUsers = disableViaUsers;
            });
        }

        private bool CanExecuteAuthorisation()
        {
            return Data.Secondary.Protection.Password?.Length > 0;
        }

        /// <summary>
        /// The per-user request carries the Windows account name and the session id of this process
        /// alongside the password. Its reply is handled by DisplayAuthorisationUserResponse.
        /// </summary>
        private async Task ExecuteUserAuthorisationAsync()
        {
            Environment.Log.Info("ExecuteAuthorisation - ExecuteAuthorisationRequest message sent.");

            Data.Secondary.ProtectionUser.IsAwaiting = true;
            await Environment.MessageBus.Send<AuthorisationUserRequest>("Evrania.Api", l =>
            {
                l.Password = Data.Secondary.ProtectionUser.Password.ToUnsecureString();
                l.Username = WindowsIdentity.GetCurrent().Name;
                l.SessionId = System.Diagnostics.Process.GetCurrentProcess().SessionId;
            });
        }

        private bool CanExecuteUserAuthorisation()
        {
            return Data.Secondary.ProtectionUser.Password?.Length > 0;
        }

        /// <summary>
        /// If the privacy dialog is declined, the method returns before IsAwaiting is set, so no
        /// spinner appears. The result comes back through DisplayUploadLogResponse.
        /// </summary>
        private async Task ExecuteUploadLogAsync()
        {
            if (!IsPrivacyAccepted())
            {
                return;
            }

            Data.Secondary.Support.IsAwaiting = true;

            await Environment.MessageBus.Send<UploadLogRequest>("Evrania.Diagnostics", r => { });

            Environment.Log.Info("ExecuteUploadLog - LogUploadRequest message sent.");
        }

        private bool CanExecuteUploadLog()
        {
            return true;
        }

        /// <summary>
        /// No awaiting flag is set for an export. DisplayExportLogResponse shows the outcome and
        /// opens the folder on success.
        /// </summary>
        private async Task ExecuteExportLogAsync()
        {
            if (!IsPrivacyAccepted())
            {
                return;
            }

            Environment.Log.Info("ExecuteExportLog");

            await Environment.MessageBus.Send<ExportLogRequest>("Evrania.Diagnostics", r => { });

            Environment.Log.Info("ExecuteExportLog - ExportLogRequest message sent.");
        }

        private void ExecuteOpenExportedLogs()
        {
            // The trailing separator makes the shell open the export directory itself.
            var psi = new ProcessStartInfo
            {
                FileName = $@"{Infrastructure.Services.Frameworks.Constants.LogsExportDirectory}{Path.DirectorySeparatorChar}",
                UseShellExecute = true,
                Verb = "open"
            };

            // Shell execution hands the folder path to the shell, which opens the directory. This
            // is called by DisplayExportLogResponse and by the Open command.
            System.Diagnostics.Process.Start(psi);
        }

        private bool CanExecuteExportLog()
        {
            return true;
        }

        private void ExecuteUpdate()
        {
            // The progress state changes only after the elevated updater has started. If the
            // launch fails, the Update button stays enabled.
            if (StartElevatedContainer())
            {
                try
                {
                    // A read lock is held while UpdateData writes the data. ReaderWriterLockSlim
                    // does not allow an upgrade from a plain read lock, so nothing inside may take
                    // the write lock.
                    _dataSync.EnterReadLock();

                    // This marks the download as started, with a fresh timestamp, a visible
                    // progress bar and a progress of zero. Raising CanExecuteChanged then disables
                    // Update, because CanExecuteUpdate requires the progress bar to be collapsed.
                    UpdateData(() =>
                    {
                        Data.Secondary.About.LastDownloadReceived = DateTime.UtcNow;
                        Data.Secondary.About.UpdateProgressVisibility = Visibility.Visible;
                        Data.Secondary.About.UpdateProgress = 0;
                        ((DelegateCommand)Data.Secondary.About.Update).RaiseCanExecuteChanged();
                    });
                }
                finally
                {
                    _dataSync.ExitReadLock();
                }
            }
        }

        /// <summary>
        /// While a download shows progress, Update is disabled. DisplayUpdateFinished collapses the
        /// progress bar again, which allows a new attempt.
        /// </summary>
        private bool CanExecuteUpdate()
        {
            // If its not downloading
            return Data.Secondary.About.UpdateProgressVisibility == Visibility.Collapsed;
        }

        /// <summary>
        /// Does nothing while the Advanced list is empty. In that state the Copy command is
        /// disabled by CanExecuteExportDiagnostics. An item whose Value is not a
        /// StatusInfoObjectValue prints its name followed by a space and nothing else.
        /// </summary>
        private void ExecuteCopyDiagnostics()
        {
            if (Data.Secondary.Diagnostics.Advanced.Items == null || !Data.Secondary.Diagnostics.Advanced.Items.Any())
            {
                return;
            }

            // Copy puts the advanced items first, without Operating Mode, then the enrollment
            // rows, one "name value" pair per line.
            var protectionProfiles = string.Join(System.Environment.NewLine, Data.Secondary.Diagnostics.Advanced.Items.Where(p => p.Name != "Operating Mode").Select(profile => $"{profile.Name} {(profile.Value as StatusInfoObjectValue)?.Content}"));
            // The enrollment rows print their StatusInfoDefaultValue content. A row without such a
            // value prints only its name.
            var deviceEnrollment = string.Join(System.Environment.NewLine, Data.Secondary.Diagnostics.Basic.Items.Where(p => p.Section == Resources.Diagnostics_Device_Enrollment_Title).Select(profile => $"{profile.Name} {(profile.Value as StatusInfoDefaultValue)?.Content}"));
            // WPF's Clipboard needs an STA thread such as the UI thread, which is where command
            // execution starts.
            Clipboard.SetText(protectionProfiles + System.Environment.NewLine + deviceEnrollment);
        }

        private bool CanExecuteExportDiagnostics()
        {
            return Data.Secondary.Diagnostics.Advanced.Items != null && Data.Secondary.Diagnostics.Advanced.Items.Any();
        }

        /// <summary>
        /// Two requests go out, the diagnostics request first and then the DNS log update, each
        /// awaited in turn. DisplayDiagnostics is the method here that takes the resulting status
        /// lists.
        /// </summary>
        private async Task ExecuteDiagnoseAsync()
        {
            await Environment.MessageBus.Send<DiagnosticsRequest>("Evrania.Diagnostics", r => { });

            await Environment.MessageBus.Send<UpdateDiagnosticsLogs>("Evrania.Dns", r => { });

            Environment.Log.Info("ExecuteDiagnose - DiagnosticsRequest message sent.");
        }

        private bool CanExecuteDiagnose()
        {
            return true;
        }

        /// <summary>
        /// The row is found by Name, for example Dns.Profile.Certificate.Value. The system
        /// certificate dialog opens only when that row holds certificate content. An exception from
        /// the X509Certificate2 constructor propagates to the command's caller.
        /// </summary>
        private void ExecuteCertification(string name)
        {
            var setting = Data.Secondary.Diagnostics.Basic.Items.FirstOrDefault(s => s.Name == name);

            if (setting == null)
            {
                return;
            }

            var value = setting.Value as StatusInfoCertificateValue;

            if (value != null && value.Content != null)
            {
                // The certificate content is read as ASCII bytes, so it is expected in a text
                // encoding that X509Certificate2 accepts.
                X509Certificate2UI.DisplayCertificate(new X509Certificate2(Encoding.ASCII.GetBytes(value.Content)));
            }
        }

        /// <summary>
        /// Uses the same checks as ExecuteCertification, so Display is enabled exactly when the
        /// dialog would open. DisplayDiagnostics re-raises this check after it sets the content.
        /// </summary>
        private bool CanExecuteCertification(string name)
        {
            var setting = Data.Secondary.Diagnostics.Basic.Items.FirstOrDefault(s => s.Name == name);

            if (setting == null)
            {
                return false;
            }

            var value = setting.Value as StatusInfoCertificateValue;
            return value != null && value.Content != null;
        }

        /// <summary>
        /// Once consent has been stored, this returns true without a dialog. Otherwise it shows a
        /// modal task dialog owned by the tray icon's message window. The consent is cached through
        /// UpdateData, but InitialiseData does not restore the Support data, so it lasts only for
        /// the current process.
        /// </summary>
        private bool IsPrivacyAccepted()
        {
            if (Data.Secondary.Support.IsPrivacyAccepted)
            {
                return true;
            }

            TaskDialogButton result;
            TaskDialogButton okButton;
            using (TaskDialog taskDialog = new TaskDialog())
            {
                taskDialog.WindowTitle = Resources.Infrastructure_Application;
                taskDialog.MainInstruction = Resources.Support_Privacy_Instruction;
                taskDialog.Content = Resources.Support_Privacy_Content;
                taskDialog.VerificationText = Resources.Support_Privacy_Verification;
                taskDialog.Footer = Resources.Support_Privacy_Footer;
                taskDialog.EnableHyperlinks = true;

                Stream stream = Application.GetResourceStream(new Uri("pack://application:,,,/Frontend.Services;component/Assets/generic.ico")).Stream;

                taskDialog.MainIcon = TaskDialogIcon.Custom;
                taskDialog.CustomMainIcon = new Icon(stream);
                taskDialog.FooterIcon = TaskDialogIcon.Information;

                okButton = new TaskDialogButton(ButtonType.Ok);
                TaskDialogButton cancelButton = new TaskDialogButton(ButtonType.Cancel);

                taskDialog.Buttons.Add(okButton);
                taskDialog.Buttons.Add(cancelButton);

                // Links in the dialog text are passed to Process.Start with their Href.
                taskDialog.HyperlinkClicked += (obj, args) => Process.Start(args.Href);

                // ShowDialog returns the clicked button object. It is compared by reference with
                // okButton below.
                result = taskDialog.ShowDialog(Data.Taskbar.MessageWindowHandle);

                // Consent is remembered only when OK is pressed and the verification box is
                // checked. Pressing OK without the check allows this one action but asks again
                // next time.
                if (result == okButton && taskDialog.IsVerificationChecked)
                {
                    UpdateData(() =>
                    {
                        Data.Secondary.Support.IsPrivacyAccepted = true;
                    });
                }
            }

            // Cancel, or closing the dialog, returns false, and the upload or export is not done.
            return result == okButton;
        }

        /// <summary>
        /// Closing the window raises the Closed handler set in ExecuteFederation, which disposes
        /// the web control and sets the handle back to zero. With a zero or stale handle, FromHwnd
        /// gives null, reading RootVisual then throws, and the catch logs a warning.
        /// </summary>
        private void CloseFederationWindow()
        {
            try
            {
                if (HwndSource.FromHwnd(Data.Secondary.Authentication.Federated.Handle).RootVisual is Window window)
                {
                    window.Close();
                }
            }
            catch (Exception e)
            {
                Environment.Log.Warn($"CloseFederationWindow - Cannot close the external window: ({e.Message})");
            }
        }

        /// <summary>
        /// The matching is case-sensitive, because string.Contains compares ordinally. For example,
        /// the title "HTTP 500 Internal Server Error" gives InternalServerError, while "Sign in"
        /// and a null title give false.
        /// </summary>
        private bool ContainsFederationException(string title, out FederationStates state, out string exception)
        {
            state = FederationStates.Unknown;
            exception = null;

            if (title == null)
            {
                return false;
            }

            // These checks run in order and the first match wins. The state stays Unknown, and
            // false is returned, when the title has none of these markers, as with an ordinary
            // page load.
            if (title.Contains("401"))
            {
                state = FederationStates.InvalidCredentials;
                exception = "Invalid credentials";
            }
            else if (title.Contains("Certificate Error"))
            {
                state = FederationStates.CertificateError;
                exception = "Certificate error";
            }
            else if (title.Contains("HTTP 500"))
            {
                state = FederationStates.InternalServerError;
                exception = "Internal Server Error";
            }
            else if (title.Contains("This page can"))
            {
                state = FederationStates.PageError;
                exception = "Page error";
            }

            return state != FederationStates.Unknown;
        }

        private bool ExtractFederationStatus(string query)
        {
            const string queryName = "status=";
            const char token = '&';

            if (string.IsNullOrWhiteSpace(query))
            {
                Environment.Log.Error($"ExtractFederationStatus - Invalid status (Empty).");
                return false;
            }

            // This is a plain substring search, so it also matches "status=" inside a longer
            // parameter name. The value runs to the next '&' or to the end of the string. For
            // example, "?a=1&status=true&key=k" gives "true".
            var queryIndex = query.IndexOf(queryName, StringComparison.Ordinal);
            if (queryIndex < 0)
            {
                Environment.Log.Error($"ExtractFederationStatus -  Invalid status. Unable to find the status parameter. ({query})");
                return false;
            }

            var valueIndex = queryIndex + queryName.Length;
            var valueEndIndex = query.IndexOf(token, valueIndex);

            // A valueEndIndex of -1 means the value runs to the end of the string. For example,
            // "?status=True" gives "True", which parses as true because bool.TryParse ignores
            // case.
            var stringStatus = valueEndIndex == -1 ? query.Substring(valueIndex) : query.Substring(valueIndex, valueEndIndex - valueIndex);

            // When TryParse fails it leaves status false, so any value other than "true" or
            // "false" counts as failure.
            bool.TryParse(stringStatus, out var status);

            return status;
        }

        /// <summary>
        /// Finds "key=" with a plain substring search and returns the value as it appears, without
        /// URL decoding. For example, "?key=" gives an empty string, which the caller's
        /// IsNullOrEmpty check rejects.
        /// </summary>
        private string ExtractFederationKey(string query)
        {
            const string queryName = "key=";
            const char token = '&';
            const string nullValue = "null";

            if (string.IsNullOrWhiteSpace(query))
            {
                Environment.Log.Error($"ExtractFederationKey - Invalid saml key (Empty).");

                return null;
            }

            var queryIndex = query.IndexOf(queryName, StringComparison.Ordinal);

            if (queryIndex < 0)
            {
                Environment.Log.Error($"ExtractFederationKey - Invalid saml key. (Unable to find the key parameter. ({query}))");
                return null;
            }

            var valueIndex = queryIndex + queryName.Length;
            var valueEndIndex = query.IndexOf(token, valueIndex);
            // For example, "?status=true&key=abc&x=1" gives "abc". With no '&' after the key, the
            // value runs to the end of the query.
            var key = valueEndIndex != -1 ? query.Substring(valueIndex, valueEndIndex - valueIndex) : query.Substring(valueIndex);

            // The comparison ignores case, so "NULL" and "Null" are rejected as well.
            if (string.Compare(key, nullValue, StringComparison.InvariantCultureIgnoreCase) == 0)
            {
                Environment.Log.Error($"ExtractFederationKey - Invalid saml key. (The key is null) ({query}))");
                return null;
            }
            return key;
        }

        /// <summary>
        /// Every change made through here is written to the cache afterwards, even when update is
        /// null.
        /// </summary>
        private void UpdateData(Action update)
        {
            // The action runs on the caller's thread, and then the whole Data object is stored
            // under the key that InitialiseData reads back at start. A null action only writes the
            // current state to the cache again.
            if (update != null)
            {
                update();
            }

            Environment.Log.Debug("UpdateData - State data updated.");
            Environment.Cache.Set("PresentationData", Data);
            Environment.Log.Debug("UpdateData - State data persisted to the cache.");
        }

        /// <summary>
        /// Launches the elevated runtime from the application's base directory with a hidden
        /// window. It returns true as soon as Start succeeds and does not wait for the process to
        /// exit. Disposing the Process object releases only this side's handle to it. Any exception
        /// is logged and becomes false.
        /// </summary>
        private bool StartElevatedContainer()
        {
            try
            {
                Environment.Log.Info("StartElevatedContainer - Attempting to launch elevated container to start update.");

                using (Process launcher = new Process())
                {
                    launcher.StartInfo.FileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Container.Elevated.Runtime.exe");
                    // The encoded keys are passed on the command line. When there are none, an
                    // empty argument list is used.
                    launcher.StartInfo.Arguments = Environment.GetEncodedEncryptionKeys() ?? "";
                    launcher.StartInfo.CreateNoWindow = true;
                    launcher.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    // Start throws when the file cannot be launched. The catch turns that into
                    // false, and ExecuteUpdate then leaves the download state unchanged.
                    launcher.Start();
                }

                Environment.Log.Debug("StartElevatedContainer - Elevated container launched.");

                return true;
            }
            catch (Exception ex)
            {
                Environment.Log.Error("StartElevatedContainer - An error occured whilst trying to start the elevated container [Error = " + ex.Message + "]");

                return false;
            }
        }
    }
}
