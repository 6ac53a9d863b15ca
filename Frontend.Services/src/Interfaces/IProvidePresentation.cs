/*
 * Declares what the tray program's environment, its scheduled tasks and its message handling need
 * from the presentation. FrontendEnvironment stores the instance as the application's
 * "Presentation" resource and calls Initialise on the WPF dispatcher thread during start-up. It
 * then calls OnStarted once the environment has started, and Stop while it is stopping.
 * UpdateTimeOutTask and EnforceAuthTask call DisplayUpdateTimeOut and DisplayEnforceAuth on their
 * schedules. Several Display members pass an Exception alongside their result.
 */
using System;
using System.Collections.Generic;
using Frontend.Services.Entities;

namespace Frontend.Services.Interfaces
{
    /// <summary>
    /// The tray program's state and screens: the handler hands each message on to it, the
    /// environment starts and stops it, and the tasks call its periodic checks.
    /// </summary>
    public interface IProvidePresentation
    {
        PresentationData Data { get; }

        /// <summary>
        /// Runs on the application's STA thread, after the "Presentation" resource is set, so views
        /// built here can bind to this instance.
        /// </summary>
        void Initialise();

        /// <summary>
        /// Called from FrontendEnvironment.OnStarted, after Initialise has run.
        /// </summary>
        void OnStarted();

        /// <summary>
        /// Called from FrontendEnvironment.OnStopping.
        /// </summary>
        void Stop();

        void DisplayNotification(string content);

        void DisplayRemediationToastNotification(string content, string iconName);

        void DisplayDeviceEnrollmentToastNotification(string content, string iconName);

        void DisplayDiscoveryResponse(string emailAddress, List<LoginMethods> methods, Exception exception);

        void DisplayFederationResponse(string providerUrl, string redirectUrl, Exception exception);

        void DisplayLoginResponse(string emailAddress, Exception exception, bool verificationRequired, VerificationInfo verificationInfo);

        void DisplayLogoutResponse(bool result, LogoutReasons reason);

        void DisplayAuthorisationResponse(bool result);

        void DisplayAuthorisationUserResponse(bool result);

        void DisplayUploadLogResponse(Exception exception);

        void DisplayExportLogResponse(string path, Exception exception);

        void DisplayPrincipal(string name, DispositionStates disposition, int count);

        void DisplaySettings(bool enableAutoUpdate, bool enableUserAuthentication, bool enforceUserAuthentication, bool enableUserAuthorisation, bool enableDeviceEnrollment);

        void DisplayProtection(ProtectionStates protection);

        void DisplayPolicy(DateTime updated);

        void DisplayUpdate(Version version, string sha256, string updateUrl);

        void DisplayUpdateProgress(int percentage);

        void DisplayUpdateFinished(bool success);

        /// <summary>
        /// Called by UpdateTimeOutTask each time it runs.
        /// </summary>
        void DisplayUpdateTimeOut();

        /// <summary>
        /// Called by EnforceAuthTask each time it runs.
        /// </summary>
        void DisplayEnforceAuth();

        void DisplayDiagnostics(List<StatusInfo> statuses);

        void UpdateIECookieFoundState(bool? cookieFound);

        bool? GetIECookieFoundState();
    }
}
