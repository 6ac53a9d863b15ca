/*
 * Keeps installation state (update, product, settings, principal identities and dispositions) in
 * one cache-backed InstallationData object and acts on it. It downloads and launches updates,
 * reports the product version, writes enrollment cookies into users' browsers and turns off DNS
 * over HTTPS. Initialise must run first, since it loads or creates Data and builds the browser
 * list and helpers that every other method uses. Settings and principal changes go through
 * UpdateData, which writes Data back under the key Initialise reads. Results go out as bus
 * messages to the frontend or API endpoint, and cookie enrollment is serialized by one static
 * semaphore.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Api.Messages.Events;
using Deployment.Messages.Events;
using Deployment.Services.Entities;
using Deployment.Services.Frameworks;
using Deployment.Services.Interfaces;
using Frontend.Messages.Actions;
using Infrastructure.Services.Extensions.Process;
using Infrastructure.Services.Frameworks.Impersonator;
using Infrastructure.Services.Interfaces;
using Infrastructure.Services.Providers;
using Microsoft.Win32;
using NServiceBus;
using Process = System.Diagnostics.Process;
using IdentityData = Deployment.Services.Entities.IdentityData;
using PrincipalInfo = Deployment.Services.Entities.PrincipalInfo;
using SettingsInfo = Deployment.Services.Entities.SettingsInfo;

namespace Deployment.Services.Providers
{
    public class InstallationProvider : IProvideInstallation
    {
        public InstallationData Data { get; set; }

        private IDefineEnvironment Environment { get; set; }
        private ISupportedBrowser[] SupportedBrowsers { get; set; }
        private IUserImpersonator UserImpersonator { get; set; }
        public IProcessExtension ProcessExtension { get; set; }
        private InternetExplorerSupportedBrowser IEBrowser { get; set; }

        /// <summary>
        /// Only stores the environment; Data, the browsers and the helpers stay null until
        /// Initialise runs.
        /// </summary>
        public InstallationProvider(IDefineEnvironment environment)
        {
            Environment = environment;
        }

        public void Initialise(IUserImpersonator userImpersonator = null, IProcessExtension processExtension = null)
        {
            // Reads the same key UpdateData writes, so cached settings and principals come back
            // here; a miss builds empty defaults with both SettingsInfo flags false.
            Data = Environment.Cache.Get<InstallationData>("InstallationData");
            if (Data == null)
            {
                Data = new InstallationData
                {
                    Update = new UpdateInfo(),
                    Product = new ProductInfo(),
                    Settings = new SettingsInfo(false, false),
                    Principal = new PrincipalInfo
                    {
                        Identities = new List<IdentityData>()
                    }
                };
            }
            else
            {
                Environment.Log.Info("Initialise CACHE");
            }

            // Internet Explorer is kept out of SupportedBrowsers, so DisableDoH and the browser
            // loop in EnrollSupportedBrowsers skip it; it only receives cookies through AddCookie.
            IEBrowser = new InternetExplorerSupportedBrowser(Environment);

            // Passed-in helpers take precedence over the defaults, and the Chrome and Edge
            // browsers below are built with whichever impersonator was chosen here.
            ProcessExtension = processExtension ?? new ProcessExtension();
            UserImpersonator = userImpersonator ?? new UserImpersonator();
            SupportedBrowsers = new ISupportedBrowser[]
            {
                new ChromeSupportedBrowser(Environment, UserImpersonator),
                new EdgeSupportedBrowser(Environment, UserImpersonator),
                new FirefoxSupportedBrowser(Environment)
            };
        }

        /// <summary>
        /// Returns an already completed task; there is no startup work.
        /// </summary>
        public Task StartAsync()
        {            
            return Task.FromResult(0);            
        }

        // Provide an option to turn off the update progress event;
        public void ExecuteUpdate(bool provideProgress)
        {
            // With auto update off nothing is downloaded and no progress or completion message is
            // sent.
            if (!Data.Settings.EnableAutoUpdate)
                return;

            try
            {
                // Uses the hash and URL stored by SetUpdate; the first callback reports progress
                // and the second starts the installer once the download finishes.
                new DownloadAgent(Environment).DownloadUpdate(Data.Update.FileHashSha256, Data.Update.DownloadUrl, 
                async (progress) => 
                {
                    // Every value is logged, but a message goes to the frontend only when
                    // provideProgress is set and the value is an exact multiple of ten: 30 sends,
                    // 35 does not.
                    Environment.Log.Info(string.Format("ExecuteUpdate - Download Progress: {0}", progress));

                    // if progress reached 10% interval, broadcast out a message.
                    if (provideProgress && (progress % 10 == 0))
                        await Environment.MessageBus.Send<DownloadProgressed>("Evrania.Frontend", b => b.ProgressPercent = progress);
                },
                async (success, fileName) => 
                {
                    // The frontend learns the outcome, including failure, before any installer is
                    // started.
                    if (provideProgress)
                        await Environment.MessageBus.Send<DownloadCompleted>("Evrania.Frontend", b => b.Success = success);

                    if (!success)
                    {
                        Environment.Log.Error("ExecuteUpdate - Download or verification failed!");
                        return;   
                    }
                    
                    // A null process means the installer could not be started for the downloaded
                    // file.
                    var msiProc = InstallationAgent.Install(fileName);
                    if (msiProc != null)
                    {
                        Environment.Log.Info(string.Format("ExecuteUpdate - installer agent started for '{0}', PID: {1}", fileName, msiProc.Id));
                        // Exited is only raised with this set; an exit code of 0 is logged as
                        // success and any other code as an error.
                        msiProc.EnableRaisingEvents = true;
                        msiProc.Exited += (o, e) =>
                        {
                            if(msiProc.ExitCode != 0)
                                Environment.Log.Error(string.Format("ExecuteUpdate - Installer failed to Install ({0})", msiProc.ExitCode));
                            else
                                Environment.Log.Info("ExecuteUpdate - Successfully Installed");
                        };
                    }
                    else
                    {
                        Environment.Log.Error(string.Format("ExecuteUpdate - failed to run installer agent for '{0}'", fileName));
                    }

                });

            }
            catch(Exception ex)
            {
                // Exceptions thrown while starting the download are logged and not rethrown.
                Environment.Log.Error("UpdateProvider.ExecuteUpdate - " + ex.Message);
            }
        }

        public void SetSettings(bool enableAutoUpdate, bool enableDeviceEnrollment)
        {
            // Both flags are set first, then the whole Data object is written to the cache.
            UpdateData(() =>
            {
                Data.Settings.EnableAutoUpdate = enableAutoUpdate;
                Data.Settings.EnableDeviceEnrollment = enableDeviceEnrollment;
            });
        }

        /// <summary>
        /// Changes Update in place without going through UpdateData, so the cache is not written
        /// here.
        /// </summary>
        public void SetUpdate(Version version, string downloadUrl, string fileName, string sha256)
        {
            Data.Update.Version = version;
            Data.Update.DownloadUrl = downloadUrl;
            Data.Update.FileName = fileName;
            Data.Update.FileHashSha256 = sha256;
        }

        public ProductInfo GetProductInfo()
        {
            return Data.Product;
        }

        public async Task SetProductAsync()
        {
            // Uses the product version from the entry assembly file's version resource.
            var fvInfo = FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly().Location);
            // Replaces Product in memory only; it is not written to the cache here.
            Data.Product = new ProductInfo
            {
                Version = fvInfo.ProductVersion,
                Updated = InstallationAgent.GetInstallDate()
            };

            // Sent to the API endpoint rather than the frontend.
            await PublishProductUpdatedAsync("Evrania.Api");
        }

        public async Task WriteEnrollmentCookies(Dictionary<string, EnrollmentCookie> cookies)
        {
            // Lazy sequence: IsInstalled runs again each time it is enumerated, once for this log
            // line and again for each identity that gets enrolled.
            var installedBrowsers = SupportedBrowsers.Where(b => b.IsInstalled());
            Environment.Log.Info("WriteEnrollmentCookies - Installed Browsers: [" + string.Join(", ", installedBrowsers) + "]");

            // Fetched once and reused to match every identity's session.
            var procs = ProcessExtension.GetContainerProcesses("Container.Runtime");
            foreach (var identity in Data.Principal.Identities)
            {
                // A result is created and published for every identity, even when no email or
                // cookie matches, so the frontend gets one report per identity.
                var userResult = new UserEnrollmentResult(identity.SecurityIdentifier);
                var userEmail = GetUserEmail(identity);
                Environment.Log.Debug("WriteEnrollmentCookies - [Identity = " + identity.LocalUserName + "] [User Email = " + userEmail + "]");

                // A null email or a missing key skips both browser enrollment and the Internet
                // Explorer cookie.
                if (userEmail != null && cookies.ContainsKey(userEmail))
                {
                    var userCookie = cookies[userEmail];
                    // -1 when no container runtime process runs in the identity's session.
                    var userPid = GetUserPid(procs, identity.SessionIdentifier);

                    await EnrollSupportedBrowsers(installedBrowsers, identity, userPid, userEmail, userCookie, userResult);
                    // Internet Explorer gets the cookie by security identifier whatever the
                    // process id is.
                    await IEBrowser.AddCookie(identity.SecurityIdentifier, userCookie);
                }

                await PublishUserEnrollmentResult(userResult);
            }
        }
        /// <summary>
        /// Static with a count of 1, so only one enrollment runs at a time across all provider
        /// instances.
        /// </summary>
        private static readonly SemaphoreSlim semaphoreSlim = new SemaphoreSlim(1, 1);
        private async Task EnrollSupportedBrowsers(IEnumerable<ISupportedBrowser> installedBrowsers, IdentityData identity, int userPid, string userEmail, EnrollmentCookie userCookie, UserEnrollmentResult userResult)
        {
            // Waiting happens before the try block, so Release in finally only runs after the
            // semaphore was acquired.
            await semaphoreSlim.WaitAsync();
            try
            {
                // Set when an open browser needs a restart
                bool restartBrowser = false;
                // Try to enrol the user for each supported browser
                foreach (var browser in installedBrowsers)
                {
                    // Each browser has its own try, so one failure is logged and the remaining
                    // browsers are still enrolled.
                    try
                    {
                        // Check to see if browser client is open
                        if (userPid != -1
                            // Enroll the user's device
                            && browser.EnrollDevice(identity.SecurityIdentifier, userPid, userCookie, userResult).Item2
                            // Set if the  processes of the browser are open
                            && (Process.GetProcessesByName(browser.GetProcessName()).Length > 0))
                        {
                            // A browser is open, so we need to restart it to apply certs
                            Environment.Log.Warn("WriteEnrollmentCookies - Browser " + browser + " was open during cookie writing, restart will be required to complete enrollment");
                            // Reached only when the pid is not -1 (with -1 EnrollDevice is not
                            // even called), enrollment reports Item2 true, and a process with the
                            // browser's name is running in any session.
                            restartBrowser = true;
                        }
                    }
                    catch (Exception e)
                    {
                        Environment.Log.Error("EnrollSupportedBrowsers exception. " + e.Message);
                    }
                }

                // Ask the user to restart the browser
                if (restartBrowser)
                {
                    // At most one toast per identity, however many browsers need a restart.
                    await DeviceEnrollmentRestartToast(userEmail, "To complete device enrollment for Evrania Targeted Threat Protection URLs, restart your browser.");
                }
            }
            finally
            {
                // Released in finally so an exception from the toast does not block later
                // enrollments.
                semaphoreSlim.Release();
            }
        }

        public async Task DeviceEnrollmentRestartToast(string user, string content)
        {
            // Fire restart event
            await PublishDeviceEnrollmentRestartToast(user, content);
        }

        private async Task PublishDeviceEnrollmentRestartToast(string user, string content)
        {
            Environment.Log.Info("DeviceEnrollmentRestartToast - Restart browser message sent.");
            await Environment.MessageBus.Send<DisplayDeviceEnrollmentToast>("Evrania.Frontend", l =>
            {
                l.User = user;
                l.Content = content;
            });
        }

        private string GetUserEmail(IdentityData identity)
        {
            // Dispositions may be null; takes the first one with the same security identifier
            // whose state is neither Pending nor None.
            var disposition = Data.Principal.Dispositions?.FirstOrDefault(d => d.SecurityIdentifier == identity.SecurityIdentifier && d.State != DispositionStates.Pending && d.State != DispositionStates.None);
            // Order of preference is disposition name, remote email, then local email; null when
            // all are missing.
            return disposition?.Name ?? identity.RemoteEmailAddress ?? identity.LocalEmailAddress;
        }

        private int GetUserPid(Process[] procs, uint identitySessionIdentifier)
        {
            foreach (var proc in procs)
            {
                // The first process in the identity's session wins.
                if (proc.GetSessionIdentifier() == identitySessionIdentifier)
                    return proc.Id;
            }
            // The -1 sentinel is what EnrollSupportedBrowsers checks before enrolling.
            return -1;
        }

        private async Task PublishUserEnrollmentResult(UserEnrollmentResult userResult)
        {
            await Environment.MessageBus.Send<UserEnrollmentUpdated>("Evrania.Frontend", e =>
            {
                e.User = userResult.User;
                e.ChromeEnrolled = userResult.Chrome;
                e.EdgeEnrolled = userResult.Edge;
                e.FirefoxEnrolled = userResult.Firefox;
            });
        }

        private async Task PublishProductUpdatedAsync(string endpoint)
        {
            await Environment.MessageBus.Send<ProductUpdated>(endpoint, e =>
            {
                e.Updated = Data.Product.Updated;
                e.Version = Data.Product.Version;
            });

            Environment.Log.Info(string.Format("PublishProductUpdated - Version: {0}, Updated: {1}, sent to {2}.", Data.Product.Version, Data.Product.Updated, endpoint));
        }

        /// <summary>
        /// Returns whether the incoming lists differ from the stored ones; the lists are stored
        /// either way.
        /// </summary>
        public bool UpdatePrincipal(List<DispositionInfo> dispositions, List<IdentityData> identities)
        {
            var refreshPage = false;

            // Except compares as sets through the comparers, so order and duplicates do not count:
            // stored [A, B] against incoming [B, A, A] gives no refresh, while a new C or a change
            // the comparer sees does. Null incoming lists leave refreshPage false; null stored
            // lists force true.
            try
            {
                //we might have brand new users - hence they wouldn't be in the dispositions list

                //deep compare the identity objects using object equality comparison
                //and deep compare the dispositions (including nested identities)

                //if any fields differ in the data model, then new/updated users have arrived - and the UI needs to be refreshed
                if (identities != null && dispositions != null)
                    if (Data.Principal.Identities == null || Data.Principal.Dispositions == null ||
                            Data.Principal.Identities.Except(identities, new IdentityDataComparer()).ToList().Count > 0 ||
                            Data.Principal.Dispositions.Except(dispositions, new DispositionInfoComparer()).ToList().Count > 0 ||
                            identities.Except(Data.Principal.Identities, new IdentityDataComparer()).Any() ||
                            dispositions.Except(Data.Principal.Dispositions, new DispositionInfoComparer()).Any())
                        refreshPage = true;
            }
            catch(Exception e) 
            {
                // On a comparison error refreshPage stays false, but the new lists are still
                // stored below.
                Environment.Log.Error("UpdatePrincipal - Error occurred when trying to determine if received new principals... [Error: " + e.Message +"]");
            }

            // Replaces the stored lists even when the incoming ones are null.
            UpdateData(() =>
            {
                Data.Principal.Identities = identities;
                Data.Principal.Dispositions = dispositions;
            });
            return refreshPage;
        }

        /// <summary>
        /// The mutation runs first so the cache receives the changed state, under the key
        /// Initialise reads.
        /// </summary>
        private void UpdateData(System.Action update)
        {
            update();
            Environment.Cache.Set("InstallationData", Data);
            Environment.Log.Debug("UpdateData - Cache updated.");
        }

        /// <summary>
        /// Only the existence of the KeepDoH registry key is checked; none of its values are read.
        /// </summary>
        public void DisableDoH()
        {
            // check registry for Evrania Security Agent\KeepDoH
            using (var keepDoHKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\Evrania Security Agent\KeepDoH"))
            {
                // Does KeepDoH exist? If so, do nothing.
                if (keepDoHKey != null)
                    return;
            }
            // Otherwise iterate through all our supported browsers and attempt to disable DoH if we can
            foreach (var browser in SupportedBrowsers)
            {
                // Acts only on installed browsers that do not already report DoH disabled, and
                // logs what the forced disable returned.
                if (browser.IsInstalled() && !browser.IsDnsOverHttpsDisabled())
                    Environment.Log.Debug($"DisableDoH - {browser} disabled: False -> {browser.ForceDisableDnsOverHttps()}");
            }
        }
    }
}
