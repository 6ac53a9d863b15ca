/*
 * Tracks the operating-system processes that belong to one container, along with the fixed
 * settings passed in at construction. Callers pass pid lists to SetProcesses or AddProcesses.
 * GetConfirmedProcessData checks each pid outside the lock, then the surviving pids and their
 * Process objects are appended under a write lock to two lists kept in matching order. Each stored
 * Process gets an Exited handler that passes the death to the callback given to the constructor.
 * Readers take the read lock and receive copies, so callers can enumerate them without holding the
 * lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Infrastructure.Services.Interfaces;
using NServiceBus.Logging;

namespace Infrastructure.Services.Entities
{
    public class ContainerData
    {
        /// <summary>
        /// Callback run when a tracked process exits. It receives this container, the pid, the
        /// session id, the exit time and the exit code. It may be null, in which case deaths are
        /// not reported.
        /// </summary>
        private readonly Action<ContainerData, int, uint, DateTime, int> _onProcessDeath;

        // lock used to coordinate modification and reading of the _processIds and _associatedProcesses lists
        // should only be fields modified by more than one thread simultaneously
        private readonly ReaderWriterLockSlim _processLock = new ReaderWriterLockSlim();
        /// <summary>
        /// Kept index-aligned with _associatedProcesses: every add appends to both in the same
        /// order, and Cleanup removes the same index from each.
        /// </summary>
        private readonly List<int> _processIds = new List<int>();
        private readonly List<Process> _associatedProcesses = new List<Process>();

        public readonly string ContainerName;
        public readonly bool IsFrontfacing;
        public readonly string Endpoint;
        public readonly bool RequireImpersonation;
        public readonly bool RequireConsole;
        public readonly bool RequireMultiUserStartup;
        public readonly string IntegrityLevel;
        public readonly HashSet<string> PrivsToKeep;

        private readonly ILog _logger;

        public ContainerData(string containerName, bool isFrontFacing, string endpoint, bool requireImpersonation, bool requireConsole, bool requireMultiUserStartup, string integrityLevel, HashSet<string> privsToKeep, ILog logger, Action<ContainerData, int, uint, DateTime, int> onProcessDeath)
        {
            ContainerName = containerName;
            IsFrontfacing = isFrontFacing;
            Endpoint = endpoint;
            RequireImpersonation = requireImpersonation;
            RequireConsole = requireConsole;
            RequireMultiUserStartup = requireMultiUserStartup;
            IntegrityLevel = integrityLevel;
            // A null privilege set becomes an empty one, so readers can query PrivsToKeep without
            // checking for null.
            PrivsToKeep = privsToKeep ?? new HashSet<string>();

            _onProcessDeath = onProcessDeath;

            _logger = logger;
        }

        /// <summary>The command bus handler for commands this container's processes send.</summary>
        public IHandleCommand Handler { get; set; }

        /// <summary>The command bus pipes, one per tracked process, in the order of ProcessIdentifiers.</summary>
        public List<object> Transports { get; set; }

        /// <summary>A copy of the tracked pids.</summary>
        public List<int> ProcessIdentifiers
        {
            get
            {
                try
                {
                    _processLock.EnterReadLock();

                    return _processIds.ToList();
                }
                finally
                {
                    _processLock.ExitReadLock();
                }
            }
        }

        /// <summary>A copy of the tracked processes.</summary>
        public List<Process> AssociatedProcesses
        {
            get
            {
                try
                {
                    _processLock.EnterReadLock();

                    return _associatedProcesses.ToList();
                }
                finally
                {
                    _processLock.ExitReadLock();
                }
            }
        }

        public bool IsRunning
        {
            get
            {
                try
                {
                    _processLock.EnterReadLock();

                    // Returns true as soon as any tracked pid still resolves to a running process.
                    // Process.GetProcessById throws for a pid with no running process; that pid is
                    // treated as dead and skipped. An empty list yields false.
                    foreach (var pid in _processIds)
                    {
                        try
                        {
                            Process.GetProcessById(pid);
                            return true;
                        }
                        catch (Exception)
                        {
                            continue;
                        }
                    }

                    return false;
                }
                finally
                {
                    _processLock.ExitReadLock();
                }
            }
        }

        public void ClearProcesses()
        {
            try
            {
                _processLock.EnterWriteLock();

                ClearProcesses_NoLock();
            }
            finally
            {
                _processLock.ExitWriteLock();
            }
        }

        public void SetProcesses(List<int> pids)
        {
            try
            {
                // The pids are checked before the write lock is taken, so the process lookups do
                // not block readers.
                var results = GetConfirmedProcessData(pids);

                _processLock.EnterWriteLock();

                // Replaces rather than merges: earlier processes are dropped and their Exited
                // handlers detached before the new set is stored.
                ClearProcesses_NoLock();

                _processIds.AddRange(results.Item1);
                _associatedProcesses.AddRange(results.Item2);

                foreach (var process in _associatedProcesses)
                {
                    // Exited is raised only when EnableRaisingEvents is true; without it
                    // OnProcessDeath would never fire.
                    process.EnableRaisingEvents = true;
                    process.Exited += OnProcessDeath;
                }
            }
            finally
            {
                _processLock.ExitWriteLock();
            }
        }

        public void AddProcesses(List<int> pids)
        {
            try
            {
                var results = GetConfirmedProcessData(pids);

                _processLock.EnterWriteLock();

                _processIds.AddRange(results.Item1);
                _associatedProcesses.AddRange(results.Item2);

                // Only the newly added processes are subscribed here; subscribing the whole list
                // again would make OnProcessDeath fire twice for the older ones.
                foreach (var process in results.Item2)
                {
                    process.EnableRaisingEvents = true;
                    process.Exited += OnProcessDeath;
                }
            }
            finally
            {
                _processLock.ExitWriteLock();
            }
        }

        public void RemoveProcessesForSession(uint sessionId)
        {
            try
            {
                _processLock.EnterWriteLock();

                // FindAll returns a separate list, so removing from _associatedProcesses inside
                // this loop does not disturb the enumeration.
                foreach (var process in _associatedProcesses.FindAll(p => p.SessionId == sessionId))
                {
                    process.Exited -= OnProcessDeath;
                    _associatedProcesses.Remove(process);
                    _processIds.Remove(process.Id);
                }
            }
            finally
            {
                _processLock.ExitWriteLock();
            }
        }

        public int CountProcessesWithSession(uint sessionId)
        {
            try
            {
                _processLock.EnterReadLock();

                // Counts every tracked process in the session, including one that has exited but
                // has not yet been removed.
                return _associatedProcesses.Count(p => p.SessionId == sessionId);
            }
            finally
            {
                _processLock.ExitReadLock();
            }
        }

        public int NumProcesses()
        {
            try
            {
                _processLock.EnterReadLock();

                return _processIds.Count;
            }
            finally
            {
                _processLock.ExitReadLock();
            }
        }

        public void RemoveProcess(int pid)
        {
            try
            {
                _processLock.EnterWriteLock();

                // RemoveAll drops every entry with this pid, so duplicates from repeated
                // AddProcesses calls all go. An unknown pid changes nothing.
                _processIds.RemoveAll(p => p == pid);

                foreach (var process in _associatedProcesses)
                {
                    if (process.Id == pid)
                    {
                        process.Exited -= OnProcessDeath;
                    }
                }

                _associatedProcesses.RemoveAll(p => p.Id == pid);
            }
            finally
            {
                _processLock.ExitWriteLock();
            }
        }

        public void Cleanup(uint sessionId)
        {
            // this function specifically will NOT call OnProcessDeath, because it is used when setting up a new containerdata for a user
            // it is most likely being called on a recovery scenario where the container dictionaries are populated but don't represent
            // actual containers
            try
            {
                _processLock.EnterWriteLock();

                // Selects processes that have already exited or belong to the given session.
                // FindIndex is run again after each removal because the indices shift.
                var index = _associatedProcesses.FindIndex(p => p.HasExited || p.SessionId == sessionId);
                while (index != -1)
                {
                    try
                    {
                        _associatedProcesses[index].Exited -= OnProcessDeath;
                        _associatedProcesses.RemoveAt(index);
                        // Removing the same index from _processIds relies on both lists staying
                        // aligned.
                        _processIds.RemoveAt(index);
                    }
                    catch
                    {
                    }

                    index = _associatedProcesses.FindIndex(p => p.HasExited || p.SessionId == sessionId);
                }
            }
            finally
            {
                _processLock.ExitWriteLock();
            }
        }

        private void OnProcessDeath(object sender, EventArgs e)
        {
            var process = sender as Process;
            if (process != null)
            {
                // Exited can fire on another thread, so the callback runs without this container's
                // lock and may overlap other calls on it.
                _onProcessDeath?.Invoke(this, process.Id, (uint)process.SessionId, process.ExitTime, process.ExitCode);
            }
            else
            {
                _logger.Error("OnProcessDeath - Unable to get exited process");
            }
        }

        /// <summary>
        /// The caller must already hold the write lock; both ClearProcesses and SetProcesses enter
        /// it first.
        /// </summary>
        private void ClearProcesses_NoLock()
        {
            _processIds.Clear();
            foreach (var process in _associatedProcesses)
            {
                // NB: Removes any event listeners associated with this process
                process.Exited -= OnProcessDeath;
            }
            _associatedProcesses.Clear();
        }

        //Make sure this isn't optimized away by the JIT. We need to make sure the process
        //still running is still the process we are holding a pid for:
        [MethodImpl(MethodImplOptions.NoOptimization)]
        private Tuple<List<int>, List<Process>> GetConfirmedProcessData(List<int> pids)
        {
            var associatedProcesses = new List<Process>();
            var processIds = new List<int>();

            foreach(var pid in pids)
            {
                try {
                    var process = Process.GetProcessById(pid);
                    // Reading SessionId queries the live process. If the process has gone, the
                    // access throws and the pid is skipped. For pids [10, 20] where 20 has exited,
                    // the result is ([10], [process 10]).
                    var ignore = process.SessionId; //If we error accessing an attribute, this pid is stale and we should ignore it
                    associatedProcesses.Add(process);
                    processIds.Add(pid);
                }
                catch
                {
                    _logger.Debug($"GetConfirmedProcessData - pid {pid} has died. Ignoring.");
                }
            }

            // Item1 holds the pids and Item2 the matching Process objects, in the same order.
            return new Tuple<List<int>, List<Process>>(processIds, associatedProcesses);
        }
    }
}
