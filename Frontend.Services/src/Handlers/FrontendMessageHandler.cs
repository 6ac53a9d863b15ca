/*
 * Receives bus messages and turns each into a call on the injected presentation provider, or into
 * a diagnostics profile entry. Most handlers log, forward message fields (casting message enums to
 * frontend enums by numeric value) and return a completed task. Several handlers act only for the
 * current user or session. Toasts compare the message user with the provider's primary user, and
 * the logout, cookie and enrollment handlers compare against the SID of this process's Windows
 * identity. Principal updates pick the disposition whose identity matches this process's session
 * id. The cookie handler stores its found state in the presentation provider, and the enrollment
 * handler later reads it back to report it beside the other browser results.
 */
using System;
using System.Security.Principal;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Diagnostics;
using Infrastructure.Services.Handlers;
using Infrastructure.Services.Interfaces;
using NServiceBus;
using Frontend.Messages.Actions;
using Frontend.Services.Interfaces;
using Api.Messages;
using Api.Messages.Responses;
using Dns.Messages.Actions;
using Diagnostics.Messages.Responses;
using Api.Messages.Events;
using Deployment.Messages.Events;
using Deployment.Messages.Requests;
using Frontend.Services.Entities;
using Frontend.Services.Extensions;
using Frontend.Services.Localisations;

namespace Frontend.Services.Handlers
{
    /// <summary>
    /// Each listed message type has its own Handle overload, and the bus calls the overload that
    /// matches the message type. Handlers share only the presentation provider, the environment
    /// from the base class and the static session id, so nothing is kept between messages here
    /// except what the provider itself stores.
    /// </summary>
    public class FrontendMessageHandler :
        MessageHandlerBase,
        IHandleMessages<DisplayNotification>,
        IHandleMessages<DisplayRemediationToast>,
        IHandleMessages<DisplayDeviceEnrollmentToast>,
        IHandleMessages<DiscoveryResponse>,
        IHandleMessages<FederationResponse>,
        IHandleMessages<LoginResponse>,
        IHandleMessages<LogoutResponse>,
        IHandleMessages<AuthorisationResponse>,
        IHandleMessages<AuthorisationUserResponse>,
        IHandleMessages<UploadLogResponse>,
        IHandleMessages<ExportLogResponse>,
        IHandleMessages<PrincipalUpdated>,
        IHandleMessages<SettingsUpdated>,
        IHandleMessages<ProtectionUpdated>,
        IHandleMessages<PolicyUpdated>,
        IHandleMessages<NewUpdateAvailable>,
        IHandleMessages<DownloadProgressed>,
        IHandleMessages<DownloadCompleted>,
        IHandleMessages<DiagnosticsResponse>,
        IHandleMessages<IEAddCookieRequest>,
        IHandleMessages<UserEnrollmentUpdated>,
        IHandleMessages<LocalOverrideSettingsUpdated>
    {
        /// <summary>
        /// Session id of this process, read once when the type is first used and then reused by
        /// every PrincipalUpdated message to find the entry that belongs to this session.
        /// </summary>
        private static readonly uint currentSessionId = Infrastructure.Services.Extensions.Process.ProcessExtensionsStatics.GetSessionIdentifier(Process.GetCurrentProcess());

        /// <summary>
        /// Keeps the presentation provider for all handlers; the environment goes to the base
        /// class, whose Environment is used here for logging and diagnostics profiling.
        /// </summary>
        public FrontendMessageHandler(IDefineEnvironment environment, IProvidePresentation presentationProvider) : base(environment)
        {
            PresentationProvider = presentationProvider;
        }

        private IProvidePresentation PresentationProvider { get; set; }

        public Task Handle(DisplayNotification message, IMessageHandlerContext context)
        {
            Environment.Log.Debug(string.Format("Handle.DisplayNotification - Message received with content: {0}", message.Content));

            // Shown to every receiver without any user or session check, unlike the toast handlers
            // below.
            PresentationProvider.DisplayNotification(message.Content);

            Environment.Log.Debug("Handle.DisplayNotification - PresentationProvider.DisplayNotification returned.");

            // Task.FromResult(0) returns an already completed task, so this synchronous handler
            // fits the asynchronous interface; the other synchronous handlers do the same.
            return Task.FromResult(0);
        }

        public Task Handle(DisplayRemediationToast message, IMessageHandlerContext context)
        {
            Environment.Log.Debug(string.Format("Handle.DisplayRemediationToast - Message received with content: {0} for user: {1}.", message.Content, message.User));

            // only display the message if the user matches the currently logged on user.
            if (message.User == PresentationProvider.Data.Primary.User)
            {
                // Exact, case-sensitive string equality with the provider's primary user. A toast
                // for any other user is dropped silently, though the log line after it still
                // reports the display call as returned.
                PresentationProvider.DisplayRemediationToastNotification(message.Content, "generic-white.ico");
            }

            Environment.Log.Debug("Handle.DisplayRemediationToast - PresentationProvider.DisplayToastNotification returned.");

            return Task.FromResult(0);
        }
 
        public Task Handle(DisplayDeviceEnrollmentToast message, IMessageHandlerContext context)
        {
            Environment.Log.Debug(string.Format("Handle.DisplayDeviceEnrollmentToast - Message received with content: {0} for user: {1}.", message.Content, message.User));

            // only display the message if the user matches the currently logged on user.
            if (message.User == PresentationProvider.Data.Primary.User)
            {
                // Same filter as the remediation toast: only a message for the provider's primary
                // user reaches the enrollment toast display.
                PresentationProvider.DisplayDeviceEnrollmentToastNotification(message.Content, "generic-white.ico");
            }

            Environment.Log.Debug("Handle.DisplayDeviceEnrollmentToast - PresentationProvider.DisplayToastNotification returned.");

            return Task.FromResult(0);
        }

        public Task Handle(DiscoveryResponse message, IMessageHandlerContext context)
        {
            Environment.Log.Debug(string.Format("Handle.DiscoveryResponse - Message received with email address: {0}", message.EmailAddress));

            if (message.Methods != null)
            {
                foreach (var method in message.Methods)
                {
                    Environment.Log.Debug(string.Format("Handle.DiscoveryResponse - Message received with authentication method: {0}.", method));
                }
            }

            // Each method is cast to LoginMethods by its numeric value, so both enums must keep
            // the same numbering. A null Methods list is passed on as null rather than as an empty
            // list, and the exception is forwarded as received.
            PresentationProvider.DisplayDiscoveryResponse(message.EmailAddress, message.Methods?.Select(x => (LoginMethods)x).ToList(), message.Exception);

            Environment.Log.Debug("Handle.DiscoveryResponse - PresentationProvider.DisplayDiscoveryResponse returned.");

            return Task.FromResult(0);
        }

        public Task Handle(FederationResponse message, IMessageHandlerContext context)
        {
            Environment.Log.Debug(string.Format("Handle.FederationResponse - Message received with provider url: {0}", message.ProviderUrl));

            PresentationProvider.DisplayFederationResponse(message.ProviderUrl, message.RedirectUrl, message.Exception);

            Environment.Log.Debug("Handle.FederationResponse - PresentationProvider.DisplayFederationResponse returned.");

            return Task.FromResult(0);
        }

        public Task Handle(LoginResponse message, IMessageHandlerContext context)
        {
            Environment.Log.Debug(string.Format("Handle.LoginResponse - Message received with email: {0}", message.EmailAddress));

            // The verification details are always packed into a VerificationInfo, even when
            // VerificationRequired is false. The verification method is cast by numeric value to
            // the frontend enum.
            PresentationProvider.DisplayLoginResponse(
                message.EmailAddress,
                message.Exception,
                message.VerificationRequired,
                new VerificationInfo()
                {
                    Binding = message.VerificationBinding,
                    Method = (Frontend.Services.Entities.VerificationMethods)message.VerificationMethod,
                    Recipient = message.VerificationRecipient,
                    ValidCode = message.VerificationCodeValid
                });

            Environment.Log.Debug("Handle.LoginResponse - PresentationProvider.DisplayLoginResponse returned.");

            return Task.FromResult(0);
        }

        public Task Handle(LogoutResponse message, IMessageHandlerContext context)
        {
            // Acts only when this process's Windows user SID is among the message's user
            // identifiers; otherwise the message is ignored without a log entry. The reason is
            // cast by numeric value to the frontend LogoutReasons enum.
            if (message.UserIdentifiers.Contains(Infrastructure.Services.Extensions.Process.ProcessExtensionsStatics.GetSecurityIdentifier(WindowsIdentity.GetCurrent().Name)))
            {
                Environment.Log.Debug(string.Format("Handle.LogoutResponse - Message received with result: {0}", message.Result));

                PresentationProvider.DisplayLogoutResponse(message.Result, (Frontend.Services.Entities.LogoutReasons)message.Reason);

                Environment.Log.Debug("Handle.LogoutResponse - PresentationProvider.DisplayLogoutResponse returned.");
            }
            return Task.FromResult(0);
        }

        public Task Handle(AuthorisationResponse message, IMessageHandlerContext context)
        {
            Environment.Log.Debug(string.Format("Handle.AuthorisationResponse - Message received with result: {0}", message.Result));

            PresentationProvider.DisplayAuthorisationResponse(message.Result);

            Environment.Log.Debug("Handle.AuthorisationResponse - PresentationProvider.DisplayAuthorisationResponse returned.");

            return Task.FromResult(0);
        }

        public Task Handle(AuthorisationUserResponse message, IMessageHandlerContext context)
        {
            Environment.Log.Debug(string.Format("Handle.AuthorisationUserResponse - Message received with result: {0}",message.Result));

            PresentationProvider.DisplayAuthorisationUserResponse(message.Result);
 
            Environment.Log.Debug("Handle.AuthorisationUserResponse - PresentationProvider.DisplayAuthorisationResponse returned.");

            return Task.FromResult(0);
        }

        public Task Handle(UploadLogResponse message, IMessageHandlerContext context)
        {
            // Logs True when the upload succeeded (no exception) and False otherwise; the
            // exception itself, possibly null, is what gets passed on to the provider.
            Environment.Log.Debug(string.Format("Handle.UploadLogResponse - Message received with result: {0}.", (message.Exception == null)));

            PresentationProvider.DisplayUploadLogResponse(message.Exception);

            Environment.Log.Debug("Handle.UploadLogResponse - PresentationProvider.DisplayUploadLogResponse returned.");

            return Task.FromResult(0);
        }

        public Task Handle(ExportLogResponse message, IMessageHandlerContext context)
        {
            Environment.Log.Debug(string.Format("Handle.ExportLogResponse - Message received with path: {0}.", message.Path));

            PresentationProvider.DisplayExportLogResponse(message.Path, message.Exception);

            Environment.Log.Debug("Handle.ExportLogResponse - PresentationProvider.DisplayExportLogResponse returned.");

            return Task.FromResult(0);
        }

        public Task Handle(PrincipalUpdated message, IMessageHandlerContext context)
        {
            // The count is null-propagated, so a missing principal or list logs an empty count
            // instead of throwing.
            Environment.Log.Debug(string.Format("Handle.PrincipalUpdated - Message received with {0} Dispositions.", message.Principal?.Dispositions?.Count));
            DispositionData disposition = null;
            if (message.Principal?.Dispositions != null)
            {
                if (message.Principal?.Identities != null)
                {
                    // Identities and dispositions are paired by index, so the two lists must have
                    // equal length. If the counts differ, no disposition is chosen and nothing is
                    // displayed.
                    if (message.Principal.Identities.Count == message.Principal.Dispositions.Count)
                    {
                        for (int i = 0; i < message.Principal.Dispositions.Count; i++)
                        {
                            // The first identity whose session id equals this process's session
                            // wins. Example: identities with sessions [0, 2, 5] and a current
                            // session of 2 select the disposition at index 1.
                            if (message.Principal.Identities[i].SessionIdentifier == currentSessionId)
                            {
                                disposition = message.Principal.Dispositions[i];
                                break;
                            }
                        }
                    }                        
                }
            }           

            // With no match, the display is left as it was. The disposition type is cast by
            // numeric value to DispositionStates.
            if (disposition != null)
            {
                PresentationProvider.DisplayPrincipal(disposition.Name, (DispositionStates)disposition.Type, disposition.Count);
            }

            Environment.Log.Debug("Handle.PrincipalUpdated - PresentationProvider.DisplayPrincipal returned.");

            return Task.FromResult(0);
        }

        public async Task Handle(SettingsUpdated message, IMessageHandlerContext context)
        {
            Environment.Log.Debug("Handle.SettingsUpdated - Message received.");

            // The five flags are displayed before the Direct IP profile is awaited, so the display
            // has already happened even if profiling fails afterwards.
            PresentationProvider.DisplaySettings(
                message.Settings.EnableAutoUpdate,
                message.Settings.EnableUserAuthentication,
                message.Settings.EnforceUserAuthentication,
                message.Settings.EnableUserAuthorisation,
                message.Settings.EnableDeviceEnrollment);

            await ProfileDirectIpSettings(message.Settings.DirectIpMode, message.Settings.DirectIPOverride);

            Environment.Log.Debug("Handle.SettingsUpdated - PresentationProvider.DisplaySettings method returned.");
        }

        public async Task Handle(LocalOverrideSettingsUpdated message, IMessageHandlerContext context)
        {
            Environment.Log.Debug("Handle.LocalOverrideSettingsUpdated - Message received.");

            // Only the Direct IP profile is refreshed here; nothing is sent to the presentation
            // provider.
            await ProfileDirectIpSettings(message.LocalOverrides.DirectIpMode, message.LocalOverrides.DirectIpOverride);

            Environment.Log.Debug("Handle.LocalOverrideSettingsUpdated - ProfileDirectIpSettings method returned.");
        }

        /// <summary>
        /// Records the Direct IP state under the "Direct IP" profile name. An override of Off, On
        /// or Monitoring wins over the mode, and its text gets the local override suffix. Universal
        /// defers to the mode and records the mode's text without a suffix. Example: override
        /// Universal with mode Monitoring records the monitoring text alone, while override On with
        /// mode Off records the enabled text plus the suffix. An override value not listed records
        /// nothing.
        /// </summary>
        private async Task ProfileDirectIpSettings(DirectIpModeEnum directIpMode, Infrastructure.Services.Entities.DirectIpOverrideEnum directIpOverride)
        {
            switch (directIpOverride)
            {
                case Infrastructure.Services.Entities.DirectIpOverrideEnum.Off:
                    await Environment.Diagnostics.ProfileAsync("Direct IP", $"{Resources.Infrastructure_Disabled} {Resources.Diagnostics_Direct_IP_Local_Override}");
                    break;
                case Infrastructure.Services.Entities.DirectIpOverrideEnum.On:
                    await Environment.Diagnostics.ProfileAsync("Direct IP", $"{Resources.Infrastructure_Enabled} {Resources.Diagnostics_Direct_IP_Local_Override}");
                    break;
                case Infrastructure.Services.Entities.DirectIpOverrideEnum.Monitoring:
                    await Environment.Diagnostics.ProfileAsync("Direct IP", $"{Resources.Infrastructure_Monitoring} {Resources.Diagnostics_Direct_IP_Local_Override}");
                    break;
                case Infrastructure.Services.Entities.DirectIpOverrideEnum.Universal:
                    // Reached only for Universal; a mode value other than On, Off or Monitoring
                    // leaves the profile untouched.
                    switch (directIpMode)
                    {
                        case DirectIpModeEnum.On:
                            await Environment.Diagnostics.ProfileAsync("Direct IP", Resources.Infrastructure_Enabled);
                            break;
                        case DirectIpModeEnum.Off:
                            await Environment.Diagnostics.ProfileAsync("Direct IP", Resources.Infrastructure_Disabled);
                            break;
                        case DirectIpModeEnum.Monitoring:
                            await Environment.Diagnostics.ProfileAsync("Direct IP", Resources.Infrastructure_Monitoring);
                            break;
                    }
                    break;
            }
        }

        public Task Handle(ProtectionUpdated message, IMessageHandlerContext context)
        {
            // DnsServerAvailable is only logged; just the protection state, cast by numeric value,
            // reaches the provider.
            Environment.Log.Debug(string.Format("Handle.ProtectionUpdated - Message received with protection: {0}, DnsServerAvailable:{1}.", message.Protection, message.DnsServerAvailable));

            PresentationProvider.DisplayProtection((Frontend.Services.Entities.ProtectionStates)message.Protection);

            Environment.Log.Debug("Handle.ProtectionUpdated - PresentationProvider.DisplayProtection returned.");

            return Task.FromResult(0);
        }

        public Task Handle(PolicyUpdated message, IMessageHandlerContext context)
        {
            Environment.Log.Debug(string.Format("Handle.PolicyUpdated - Message received with policy updated: {0}.", message.Policy.Updated));

            DateTime date;
            // TryParse uses the current culture, so the same string can parse differently under
            // other regional settings. An unparseable value only logs a warning and the displayed
            // policy date stays as it was, though the next debug line still reports the display
            // call.
            if(DateTime.TryParse(message.Policy.Updated, out date))
            {
                PresentationProvider.DisplayPolicy(date);
            }
            else 
            {
                Environment.Log.Warn("Handle.PolicyUpdated - Unable to parse date string " + message.Policy.Updated);
            }

            Environment.Log.Debug("Handle.PolicyUpdated - PresentationProvider.DisplayPolicy returned.");

            return Task.FromResult(0);
        }

        public Task Handle(NewUpdateAvailable message, IMessageHandlerContext context)
        {
            Environment.Log.Debug(string.Format("Handle.NewUpdateAvailable - Message received {0}-{1}. SilentUpdate={2}", 
                                                    message.Info.Version, 
                                                    message.Info.DownloadUrl, 
                                                    message.Info.SilentUpdate));
            // Silent updates are logged but never shown to the user.
            if (!message.Info.SilentUpdate)
            {
                PresentationProvider.DisplayUpdate(new Version(message.Info.Version), message.Info.FileHashSha256, message.Info.DownloadUrl);
            }
            Environment.Log.Debug("Handle.NewUpdateAvailable - PresentationProvider.DisplayUpdate returned.");
            
            return Task.FromResult(0);
        }

        public Task Handle(DownloadProgressed message, IMessageHandlerContext context)
        {
            Environment.Log.Debug(string.Format("Handle.DownloadProgressed - Message received {0}/{1} ({2})", 
                                                    message.BytesReceived,
                                                    message.BytesToReceive,
                                                    message.ProgressPercent));

            // Only the percentage reaches the provider; the byte counts appear only in the log.
            PresentationProvider.DisplayUpdateProgress(message.ProgressPercent);

            Environment.Log.Debug("Handle.DownloadProgressed - PresentationProvider.DisplayUpdateProgress returned.");

            return Task.FromResult(0);
        }

        public Task Handle(DownloadCompleted message, IMessageHandlerContext context)
        {
            Environment.Log.Debug(string.Format("Handle.DownloadCompleted - Message received {0}", message.Success));

            PresentationProvider.DisplayUpdateFinished(message.Success);

            Environment.Log.Debug("Handle.DownloadCompleted - PresentationProvider.DisplayUpdateFinished returned.");

            return Task.FromResult(0);
        }

        public Task Handle(DiagnosticsResponse message, IMessageHandlerContext context)
        {
            Environment.Log.Debug(string.Format("Handle.DiagnosticsResponse - Message received with: {0} items.", message.Diagnostics?.Count ?? 0));

            // Flattens every endpoint's profiles into one row per profile, with the endpoint as
            // the section and the profile name as the name. A profile value that is an IList goes
            // through the Join extension with a newline separator, so a list becomes multi-line
            // content; any other value is kept as the object itself. A null Diagnostics list gives
            // an empty result. OrderBy is stable, so rows in a section keep their profile order.
            // Example: endpoint B with p1, p2 and endpoint A with q1 become A/q1, B/p1, B/p2.
            var statuses = (message.Diagnostics ?? new List<Diagnostics.Messages.Entities.DiagnosticsInfo>())
                .SelectMany(diagnostic => diagnostic.Profiles
                    .Select(profile => new StatusInfo
                    {
                        Section = diagnostic.Endpoint,
                        Name = profile.Name,
                        Value = new StatusInfoObjectValue
                        {
                            Content = (profile.Value is System.Collections.IList) ?
                                          ((System.Collections.IList) profile.Value).Join(System.Environment.NewLine) : profile.Value
                        }
                    }))
                .OrderBy(status => status.Section).ToList();

            PresentationProvider.DisplayDiagnostics(statuses);

            Environment.Log.Debug("Handle.DiagnosticsResponse - PresentationProvider.DisplayDiagnostics returned.");

            return Task.FromResult(0);
        }

        public Task Handle(IEAddCookieRequest message, IMessageHandlerContext context)
        {
            // Case-insensitive comparison against the SID of this process's Windows user, so only
            // the instance running as the targeted user touches its cookie store; other instances
            // return without logging.
            if (string.Compare(message.User, Infrastructure.Services.Extensions.Process.ProcessExtensionsStatics.GetSecurityIdentifier(WindowsIdentity.GetCurrent().Name), true) == 0)
            {
                Environment.Log.Debug($"Handle.AddCookieRequest - Message received [User={message.User}]");
                // The check returns a nullable result, and any value other than true, including
                // null, leads to a write attempt.
                bool? cookieExist = CookieHelper.DoesCookieExist("http://evrania.com");
                Environment.Log.Debug($"Handle.AddCookieRequest - IE Cookie Found: {cookieExist.GetValueOrDefault()}");
                if (cookieExist != true)
                {
                    // The write result replaces the check result. After a write attempt, the
                    // recorded state is whatever the write returned, not what the check found.
                    cookieExist = CookieHelper.SetCookie("http://evrania.com", message.Cookie);
                    if (cookieExist != true)
                    {
                        Environment.Log.Error($"Handle.AddCookieRequest - Error writing cookie [User={message.User}, Error={System.Runtime.InteropServices.Marshal.GetLastWin32Error()}]");
                    }
                }

                // The state is kept in the presentation provider, where the enrollment handler
                // reads it back for its cookie row. It is stored whether it is true, false or
                // null.
                PresentationProvider.UpdateIECookieFoundState(cookieExist);
            }
            return Task.FromResult(0);
        }

        public async Task Handle(UserEnrollmentUpdated message, IMessageHandlerContext context)
        {
            Environment.Log.Debug($"Handle.UserEnrollmmentUpdated - Mesage received with [User ={message.User}], [Chrome={message.ChromeEnrolled}], [Edge={message.EdgeEnrolled}], [Firefox={message.FirefoxEnrolled}].");

            // Same case-insensitive SID filter as the cookie handler. The log line above is
            // written for every received message, before this check.
            if (string.Compare(message.User, Infrastructure.Services.Extensions.Process.ProcessExtensionsStatics.GetSecurityIdentifier(WindowsIdentity.GetCurrent().Name), true) == 0)
            {
                // Maps a browser label to a status text. Each nullable flag has three outcomes:
                // true gives the success text, false the failed text and null the null text, so
                // every label is always present. Example: flags true, null and false give the
                // success, null and failed texts for the first three rows.
                Dictionary<string, object> listOfEnrolled = new Dictionary<string, object>();

                if (message.ChromeEnrolled != null)
                {
                    listOfEnrolled.Add("Google Chrome", (message.ChromeEnrolled.Value == true) ? Resources.Infrastructure_Success : Resources.Infrastructure_Failed);
                }
                else
                {
                    listOfEnrolled.Add("Google Chrome", Resources.Infrastructure_Null);
                }

                if (message.EdgeEnrolled != null)
                {
                    listOfEnrolled.Add("Microsoft Edge", (message.EdgeEnrolled.Value == true) ? Resources.Infrastructure_Success : Resources.Infrastructure_Failed);
                }
                else
                {
                    listOfEnrolled.Add("Microsoft Edge", Resources.Infrastructure_Null);
                }

                if (message.FirefoxEnrolled != null)
                {
                    listOfEnrolled.Add("Firefox", (message.FirefoxEnrolled.Value == true) ? Resources.Infrastructure_Success : Resources.Infrastructure_Failed);
                }
                else
                {
                    listOfEnrolled.Add("Firefox", Resources.Infrastructure_Null);
                }

                // This row comes from the state stored by the cookie handler, not from this
                // message, so it reflects the last cookie request this process handled. The getter
                // is called twice: once for the null check and once for the value.
                if (PresentationProvider.GetIECookieFoundState() != null)
                {
                    listOfEnrolled.Add("Internet Explorer 11", (PresentationProvider.GetIECookieFoundState().Value == true) ? Resources.Infrastructure_Success : Resources.Infrastructure_Failed);
                }
                else
                {
                    listOfEnrolled.Add("Internet Explorer 11", Resources.Infrastructure_Null);
                }

                // All four rows go to diagnostics profiling in a single call.
                await Environment.Diagnostics.ProfileAsync(listOfEnrolled);
            }
        }
    }
}
