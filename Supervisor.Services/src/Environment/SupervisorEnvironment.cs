/*
 * Starts and supervises the service's worker processes. Each ContainerData entry runs
 * Container.Runtime.exe for one endpoint. The class prepares the queues and queue permissions for
 * those endpoints, launches each one with a chosen user, integrity level and privilege set, and
 * restarts it when it exits. The constructor runs a fixed sequence: exit if a duplicate instance
 * exists, build the container list, create the command bus, set up queues for that list, then drop
 * privileges. OnStarting kills leftover runtime processes from this directory and then starts
 * every container. SessionChanged starts per-session frontends and forwards the change to the Api
 * endpoint, and the static Lock keeps bulk starts and restarts after an exit from interleaving.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Threading.Tasks;
using Autofac;
using Infrastructure.Services.Entities;
using Infrastructure.Services.Environments;
using Infrastructure.Services.Extensions.Process;
using NServiceBus;
using Supervisor.Messages.Events;
using Supervisor.Services.Entities;
using Supervisor.Services.Extensions;

namespace Supervisor.Services.Environment
{
    public class SupervisorEnvironment : EnvironmentBase
    {
        #region Constructor

        public SupervisorEnvironment() : base("Evrania.Supervisor", null, null, null)
        {
            // The duplicate check comes first, so a second process exits before it builds
            // containers or purges any queue in ConfigureMessaging.
            EnsureSingleInstanceIsRunning();

            // ConfigureMessaging walks Containers to set up one queue set per endpoint, so the
            // list must be built before it runs.
            CreateContainers();
            // The command bus is started per container and session in StartContainer, stopped per
            // session when a process exits, and stopped entirely in OnStopping.
            CommandBus = new SupervisorCommandBus(this);
            ConfigureMessaging();

            // Currently the supervisor has SeTcbPrivilege on startup so that it can start
            // child processes with SYSTEM token so dropping all privs unrequired by this service.
            DropUnrequiredPrivileges();

            Options.DisableProcessShutdown = true;
        }

        #endregion

        #region Properties

        /// <summary>
        /// GetName().Name is the simple assembly name, with no path or file extension.
        /// </summary>
        public override string ServiceAssemblyFileName => Assembly.GetExecutingAssembly().GetName().Name;

        /// <summary>
        /// Filled once by the constructor (plus the two dev entries) and then only read. Several
        /// methods walk it with Parallel.ForEach.
        /// </summary>
        List<ContainerData> Containers { get; set; }

        SupervisorCommandBus CommandBus { get; set; }

        /// <summary>
        /// Static, so every instance shares it. StartContainers and OnContainerProcessExited both
        /// take it, which makes a bulk start and a restart after an exit wait for each other.
        /// </summary>
        static readonly Object Lock = new Object();

        // ReSharper disable once PossibleNullReferenceException
        public async void SessionChanged(int identifier, SessionStates state)
        {
            // The method is async void, so no caller can observe an exception. Both blocks catch
            // everything, and a failure to start a frontend still lets the message be sent.
            try
            {
                Log.Info($"SessionChanged - {state} {identifier} - user interactive mode: {System.Environment.UserInteractive}, the user session exists: {ProcessExtensionsStatics.UserSessionExists()}");

                // Only logon and unlock can start a frontend. Every other state is just forwarded
                // as a message.
                if (state == SessionStates.SessionLogon || state == SessionStates.SessionUnlock)
                {
                    // The int identifier is used as a Windows session id. A negative value would
                    // wrap to a large uint when cast.
                    if (!DoesFrontendContainerExists((uint) identifier))
                    {
                        Log.Info($"SessionChanged - Starting new frontend container for session {identifier}.");
                        // A nonzero session id makes StartContainers start frontfacing containers
                        // for this session even if they already run for other sessions.
                        StartContainers(true, (uint) identifier);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error($"SessionChanged - Error occured Restarting Containers", ex);
            }

            try
            {
                // MessageBus stays null until messaging is up. Returning here skips the send and
                // the final log line.
                if (MessageBus == null)
                {
                    Log.Error("SessionChanged - MessageBus not initialised message ignored");
                    return;
                }

                // The state is cast by numeric value to Supervisor.Messages.SessionStates, so both
                // enums must keep the same numbering.
                await MessageBus.Send("Evrania.Api", delegate (SessionUpdated messageBusMessage)
                {
                    messageBusMessage.Identifier = identifier;
                    messageBusMessage.State = (Supervisor.Messages.SessionStates)state;

                });
            }
            catch (NullReferenceException ex)
            {
                Log.Debug("SessionChanged - Failed to Send Message", ex);
            }
            catch (ArgumentNullException ex)
            {
                Log.Debug("SessionChanged - Failed to Send Message",ex);
            }
            catch (Exception ex)
            {
                // Any other failure to send is logged here too; nothing outside can catch it.
                Log.Error("SessionChanged - Failed to Send Message", ex);
            }

            // This line is also reached after one of the catch blocks has logged a failed send.
            Log.Info("SessionChanged - SessionUpdated message sent.");
        }

        #endregion

        #region Methods

        protected override void OnConfigureRegistry(ContainerBuilder builder)
        {
            base.OnConfigureRegistry(builder);
        }

        /// <summary>
        /// Leftover runtime processes are killed before the start, so StartContainers launches
        /// fresh ones. Without this, a container's IsRunning state could not be trusted.
        /// </summary>
        protected override void OnStarting()
        {
            base.OnStarting();

            EnsureContainersAreNotRunning();

            // A session id of 0 means a service-wide start: every container is considered, and any
            // that already report running are skipped.
            StartContainers(false, 0);
        }

        protected override void OnStopping()
        {
            base.OnStopping();

            // The command bus is stopped after the base stopping logic has run.
            CommandBus.Stop();
        }

        private void EnsureSingleInstanceIsRunning()
        {
            try
            {
                // The current process is counted too, because it has the same name and executable
                // path, so a count above 1 means another copy is running. If reading any process's
                // MainModule throws, the catch logs it and startup continues without the check.
                var numOfProcessInstances = Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName)
                    .Count(process => process.MainModule.FileName == Process.GetCurrentProcess().MainModule.FileName);

                if (numOfProcessInstances > 1)
                {
                    Log.Fatal($"EnsureSingleInstanceIsRunning - Another instance of the service is already running, this process will be terminated.");
                    // The duplicate exits with code 0, before any container or queue is touched.
                    System.Environment.Exit(0);
                }
            }
            catch (Exception e)
            {
                Log.Error($"EnsureSingleInstanceIsRunning - {e.Message}", e);
            }
        }

        private void EnsureContainersAreNotRunning()
        {
            try
            {
                // A runtime process is killed only if it runs from this service's own directory.
                // AppDomain BaseDirectory ends with a separator, so GetDirectoryName returns the
                // folder itself. For example, "X:\svc\" becomes "X:\svc", which equals the
                // directory of "X:\svc\Container.Runtime.exe".
                Process.GetProcessesByName("Container.Runtime").ToList().ForEach(process =>
                {
                    var processDirName = Path.GetDirectoryName(process.MainModule.FileName);
                    var appDirname = Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory);
                    if (processDirName == appDirname)
                    {
                        Log.Error($"EnsureContainersAreNotRunning - {process.ProcessName}, PID: {process.Id}, arguments: {process.GetArguments()}, has been running from the " +
                            $"previous session, the process will be terminated.");
                        // A failed kill is logged so the loop continues. An exception elsewhere in
                        // the lambda reaches the outer catch and ends the whole sweep.
                        try
                        {
                            process.Kill();
                        }
                        catch (Exception e)
                        {
                            Log.Error($"EnsureContainersAreNotRunning - {e.Message}");
                        }
                    }
                });
            }
            catch (Exception e)
            {
                Log.Error($"EnsureContainersAreNotRunning - {e.Message}");
            }
        }

        private void CreateContainers()
        {
            // UserInteractive is true when the process runs with a desktop, such as a console
            // launch. This value sets the console option passed to every container.
            var useConsoleWindow = System.Environment.UserInteractive;
            var userSessionExists = ProcessExtensionsStatics.UserSessionExists();

            // Every entry runs Container.Runtime.exe under a different endpoint. Only the Api
            // entry gets ML_HIGH and keeps SeTcbPrivilege. The frontend entry passes no integrity
            // level, and the other entries use ML_MEDIUM.
            Log.Info($"CreateContainers - The current process is running in user interactive mode: {useConsoleWindow}, the user session exists: {userSessionExists}");
            // Container.Runtime requires SE_TCB_PRIVILEGE for impersonate privilege (which is needed within container but not by container.runtime directly).
            Containers = new List<ContainerData>
            {
                new ContainerData("Container.Runtime", false, "Evrania.Diagnostics", false, useConsoleWindow, false,
                    ProcessExtensionsStatics.ML_MEDIUM, null, Log, OnContainerProcessExited),

                new ContainerData("Container.Runtime", false, "Evrania.Api", false, useConsoleWindow, false,
                    ProcessExtensionsStatics.ML_HIGH, new HashSet<string> { "SeTcbPrivilege" }, Log, OnContainerProcessExited),

                new ContainerData("Container.Runtime", false, "Evrania.Dns", false, useConsoleWindow, false,
                    ProcessExtensionsStatics.ML_MEDIUM, null, Log, OnContainerProcessExited),

                new ContainerData("Container.Runtime", false, "Evrania.Deployment", false, useConsoleWindow, false,
                    ProcessExtensionsStatics.ML_MEDIUM, null, Log, OnContainerProcessExited),

                new ContainerData("Container.Runtime", false, "Evrania.Remediation", false, useConsoleWindow, false,
                    ProcessExtensionsStatics.ML_MEDIUM, null, Log, OnContainerProcessExited),

                new ContainerData("Container.Runtime", true, "Evrania.Frontend", !useConsoleWindow, useConsoleWindow, true,
                    null, null, Log, OnContainerProcessExited)
                // Uses one container proc per session
            };

            // dev only
            if (Settings.Get<bool>("Supervisor.DevFlag"))
            {
                // The dev-only entries are added before ConfigureMessaging runs, so their queues
                // and permissions are set up like the rest.
                Containers.Add(new ContainerData("Container.Runtime", false, "Evrania.State", false, useConsoleWindow, false,
                    ProcessExtensionsStatics.ML_MEDIUM, null, Log, OnContainerProcessExited));

                Containers.Add(new ContainerData("Container.Runtime", false, "Evrania.NativePlatform", false, useConsoleWindow, false,
                    ProcessExtensionsStatics.ML_MEDIUM, null, Log, OnContainerProcessExited));
            }

        }

        /// <summary>
        /// SetupQueue purges queues that already exist, so every construction empties the error,
        /// supervisor, elevated, frontend and container queues. Parallel.ForEach rethrows any
        /// failure in a body as an AggregateException, which then propagates out of the
        /// constructor.
        /// </summary>
        private void ConfigureMessaging()
        {
            // If Evrania local or LOCAL user permissions then workflow can't read entities. So fetch SID for LOCAL permission group.
            var localGroupName = MessagingExtensions.GetGroupName(WellKnownSidType.LocalSid);
            // workflow error queue
            MessagingExtensions.SetupQueue("Evrania.Error");
            // Passing false gives the local group write access only: it can send to the error
            // queue but not read from it.
            MessagingExtensions.SetUserPermissionsForQueue("Evrania.Error", "Evrania.Error", localGroupName, false);

            MessagingExtensions.SetupQueuesForEndpoint("Evrania.Supervisor");
            MessagingExtensions.SetupQueuesForEndpoint("Evrania.Elevated");

            // Each current user session gets its own frontend queue set, named with a "-" and the
            // sanitized domain-qualified user name, and the local group gets read and write access
            // to it.
            Parallel.ForEach(ProcessExtensionsStatics.GetSessions(), user =>
            {
                MessagingExtensions.SetupQueuesForEndpoint("Evrania.Frontend-" + user.DomainQualifiedUsername.SanitizeUserName());

                MessagingExtensions.SetUserPermissionsForEndpoint("Evrania.Frontend-" + user.DomainQualifiedUsername.SanitizeUserName(),
                    localGroupName, true);
            });

            Parallel.ForEach(Containers, container =>
            {
                MessagingExtensions.SetupQueuesForEndpoint(container.Endpoint);

                // Deployment and Remediation keep only the default ACL from SetupQueue, with no
                // grant for the local group. Every other endpoint grants the local group write
                // access, plus receive, peek and property access when the container requires
                // impersonation.
                switch (container.Endpoint)
                {
                    case "Evrania.Deployment":
                    case "Evrania.Remediation":
                        // High risk queues here, due to audit requirements ONLY the workflow should have read in connections. Anything can still send into this queue.
                        break;

                    default:
                        MessagingExtensions.SetUserPermissionsForEndpoint(container.Endpoint, localGroupName, container.RequireImpersonation);
                        break;
                }
            });
        }

        /// <summary>
        /// The whole parallel start runs under Lock. Retries that StartContainer schedules run
        /// later on the thread pool, outside the lock.
        /// </summary>
        private void StartContainers(bool onlyFrontend, uint sessionId)
        {
            lock (Lock)
            {
                Log.Info($"StartContainers - Only Frontends: {onlyFrontend}");

                Parallel.ForEach(Containers, container =>
                {
                    // A session-triggered start passes onlyFrontend, which limits it to
                    // frontfacing containers.
                    if (onlyFrontend && !container.IsFrontfacing)
                    {
                        Log.Debug($"StartContainers - {container.Endpoint} will NOT be started as it isn't frontfacing");
                        return;
                    }

                    // The running check applies only to a service-wide start. For a specific
                    // session, a container that already runs elsewhere is still started for that
                    // session.
                    if (container.IsRunning && sessionId == 0)
                    {
                        Log.Info($"StartContainers - {container.Endpoint} is running");
                        return;
                    }

                    StartContainer(container, sessionId);
                });
            }
        }

        /// <summary>
        /// Each call makes at most two attempts. If the first attempt throws, one retry is
        /// scheduled with shouldRetry false, and a second failure is logged and dropped. On
        /// success, the process ids are recorded and the command bus is started for the container
        /// and session.
        /// </summary>
        private void StartContainer(ContainerData container, uint sessionId, bool shouldRetry = true)
        {
            List<int> results = null;

            try
            {
                results = StartContainer(container.ContainerName, container.Endpoint, container.RequireImpersonation,
                    container.RequireConsole, container.RequireMultiUserStartup, container.IntegrityLevel,
                    container.PrivsToKeep, sessionId);
            }
            catch (Exception ex) when (shouldRetry)
            {
                // The retry runs 10 seconds later through Task.Delay().ContinueWith, without
                // holding Lock. This method returns at once, so callers do not wait for the retry.
                Log.Error($"StartContainer - Failed to start container {container.Endpoint}, retrying", ex);

                // retry after 10 seconds
                Task.Delay(10000).ContinueWith(t =>
                {
                    StartContainer(container, sessionId, false);
                });

                return;
            }
            catch (Exception ex)
            {
                Log.Error($"StartContainer - Failed to start container {container.Endpoint}, NOT retrying", ex);
                return;
            }

            if (results != null)
            {
                if (sessionId == 0)
                {
                    // A service-wide start replaces the container's whole process list.
                    container.SetProcesses(results);
                }
                else
                {
                    // Only the ids for this session are replaced, so a restart does not pile up
                    // stale ids while other sessions' processes stay tracked.
                    container.RemoveProcessesForSession(sessionId);

                    container.AddProcesses(results);
                }

                CommandBus.Start(container, sessionId);
            }
        }

        /// <summary>
        /// Launches Container.Runtime.exe from the base directory and returns the new process ids.
        /// There are four branches. Impersonation with a session id sets up per-user queues and
        /// starts as that session's user. Impersonation with multi-user startup at session 0
        /// rebuilds per-user queues and starts one process per user. Other impersonation starts as
        /// the current user. Without impersonation it starts a restricted process with the given
        /// integrity level and kept privileges.
        /// </summary>
        private List<int> StartContainer(string containerName, string endpoint, bool requireImpersonation, bool requireConsole,
            bool requireMultiUser, string integrityLevel, HashSet<string> privsToKeep,
            uint sessionId)
        {
            Log.Debug(
                $"StartContainer - {endpoint}, Impersonation: {requireImpersonation}, Console: {requireConsole}, MultiUser: {requireMultiUser}");

            // path starts as "unknown", so the catch blocks can log it even when the exception
            // comes before it is assigned.
            var path = "unknown";
            List<int> results = null;
            try
            {
                var workingDir = AppDomain.CurrentDomain.BaseDirectory;

                path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, containerName + ".exe");
                // The arguments are separated by spaces, and the booleans render as True or False.
                // For example, "Container.Runtime SomeEndpoint False <keys> <supervisor pid>".
                var args = $"{containerName} {endpoint} {requireConsole} {GetEncodedEncryptionKeys()} {Process.GetCurrentProcess().Id}";

                if (requireImpersonation)
                {
                    if (sessionId != 0)
                    {
                        var fqun = ProcessExtensionsStatics.GetDomainQualifiedUsername(sessionId);
                        var localGroupName = MessagingExtensions.GetGroupName(WellKnownSidType.LocalSid);

                        // The per-user queue names have the same "endpoint-user" form that
                        // ConfigureMessaging and the multi-user branch use.
                        MessagingExtensions.SetupQueuesForEndpoint(endpoint + "-" + fqun.SanitizeUserName());

                        MessagingExtensions.SetUserPermissionsForEndpoint(endpoint + "-" + fqun.SanitizeUserName(),
                            localGroupName, true);

                        results = new List<int>
                        {
                            ProcessExtensionsStatics.StartProcessAsUser(path, args, workingDir, sessionId)
                        };
                    }
                    else if (requireMultiUser)
                    {
                        try
                        {
                            // Deletes every queue named "endpoint-…" from earlier users before
                            // rebuilding them for the current sessions. A failure here is logged
                            // and the start continues.
                            MessagingExtensions.CleanupMultiUserEndpoint(endpoint);
                        }
                        catch (Exception ex)
                        {
                            Log.Error($"StartContainer - failed to clean Multi User Queues", ex);
                        }
                        // A queue failure for one user is logged at debug level and does not stop
                        // the other users or the process start.
                        Parallel.ForEach(ProcessExtensionsStatics.GetSessions(), user =>
                        {
                            try
                            {
                                var localGroupName = MessagingExtensions.GetGroupName(WellKnownSidType.LocalSid);
                                MessagingExtensions.SetupQueuesForEndpoint(endpoint + "-" +
                                                                           user.DomainQualifiedUsername.SanitizeUserName());
                                MessagingExtensions.SetUserPermissionsForEndpoint(
                                    endpoint + "-" + user.DomainQualifiedUsername.SanitizeUserName(),
                                    localGroupName, true);
                            }
                            catch (Exception ex)
                            {
                                Log.Debug($"StartContainer - failed to configure messagebus", ex);
                            }
                        });

                        // Unlike the other branches, this one can return several process ids.
                        results = ProcessExtensionsStatics.StartProcessForAllUsers(Log, path, args, workingDir);
                    }
                    else
                    {
                        results = ProcessExtensionsStatics.StartProcessAsCurrentUser(path, args, workingDir);
                    }
                }
                else
                {
                    // Must specify integrity level, since this is self-hosted supervisor we should always have MEDIUM+, since MEDIUM can only start MEDIUM then
                    // the rest of the containers would also be MEDIUM, leaving HIGH non-functional.
                    // So taking a calculated risk and allow starting of containers with HIGH.
                    results = new List<int>
                    {
                        ProcessExtensionsStatics.StartRestrictedProcess(path, args, workingDir, integrityLevel, privsToKeep)
                    };
                }

                return results;
            }
            catch (Win32Exception e)
            {
                // Native error code 2 is the Win32 "file not found" error, which means the
                // executable is missing at path.
                if (e.NativeErrorCode == 2)
                {
                    Log.Error($"StartContainer - {endpoint} - Service not found at '{path}' ");
                }
                else
                {
                    Log.Error($"StartContainer - {endpoint} '{path}' - unable to start", e);
                }

                // The caller retries a start that failed.
                throw;
            }
            catch (Exception e)
            {
                Log.Error($"StartContainer - {endpoint} '{path}' - unable to start", e);
                // Exceptions are rethrown so the ContainerData overload can schedule its single
                // retry.
                throw;
            }
        }

        /// <summary>
        /// Called when a container process exits. Under Lock, it stops the command bus for that
        /// session, forgets the exited process id and starts the container again for the same
        /// session. Session 0 means the start covers every container process again. If stopping or
        /// removing throws, the catch cleans up the container's state for that session instead.
        /// </summary>
        private void OnContainerProcessExited(ContainerData exitedContainer, int exitedProcessPid,
            uint exitedProcessSessionId, DateTime exitTime, int exitCode)
        {
            try
            {
                Log.Error($"OnContainerProcessExited - {exitedContainer.Endpoint} exited unexpectedly. PID: {exitedProcessPid}, Time: {exitTime}, Code: 0x{exitCode:X}");

                // this may be an intentional exit (Cancel call), but it is extremely unlikely
                // we're restarting the process, which is what should happen.

                lock (Lock)
                {

                    CommandBus.Stop(exitedContainer, exitedProcessSessionId);
                    exitedContainer.RemoveProcess(exitedProcessPid);

                    // The StartContainer overload catches its own launch failures and may retry
                    // later, so a failed launch does not reach the catch below.
                    StartContainer(exitedContainer, exitedProcessSessionId);
                    Log.Warn($"OnContainerProcessExited - {exitedContainer.Endpoint} restarted");
                }
            }
            catch (Exception e)
            {
                Log.Error($"OnContainerProcessExited - {exitedContainer.Endpoint} unable to restart.", e);
                exitedContainer.Cleanup(exitedProcessSessionId);
            }
        }

        /// <summary>
        /// Returns false if any frontfacing container has no processes at all. Otherwise it
        /// compares the number of frontfacing containers with the total count of their processes in
        /// this session. For example, with one frontend holding processes for sessions 1 and 2,
        /// session 2 gives 1 == 1 (true) and session 3 gives 0 != 1 (false), which starts a
        /// frontend.
        /// </summary>
        private bool DoesFrontendContainerExists(uint sessionId)
        {
            var frontEndContainers = 0;
            var numOfTotalSessions = 0;
            foreach (var containerData in Containers)
            {
                if (containerData.IsFrontfacing)
                {
                    if (containerData.NumProcesses() == 0)
                    {
                        return false;
                    }

                    frontEndContainers++;
                    numOfTotalSessions += containerData.CountProcessesWithSession(sessionId);
                }
            }

            return frontEndContainers == numOfTotalSessions;
        }

        /// <summary>
        /// Keeps three privileges, including the primary-token and TCB rights used to start
        /// processes under other tokens, and removes every other entry in ALL_PRIVS from this
        /// process. A privilege that cannot be dropped is logged and skipped.
        /// </summary>
        private void DropUnrequiredPrivileges()
        {
            var privsToKeep = new HashSet<string>
            {
                "SeIncreaseQuotaPrivilege",
                "SeAssignPrimaryTokenPrivilege",
                "SeTcbPrivilege"
            };

            var privsToDrop = ProcessExtensionsStatics.ALL_PRIVS.Where(priv => !privsToKeep.Contains(priv));

            var handle = Process.GetCurrentProcess().Handle;
            foreach (var priv in privsToDrop)
            {
                if (!ProcessExtensionsStatics.DropPrivilege(handle, priv))
                {
                    Log.Info("Unable to drop privilege: " + priv + " ");
                }
            }
        }

        #endregion
    }
}
