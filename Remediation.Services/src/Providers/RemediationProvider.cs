/*
 * Keeps the remediation state (per-user hash sets, principal identities and dispositions, settings
 * and unsent results) in one RemediationData object that is mirrored in the environment cache.
 * Initialise must run first, because every other member reads Data or a collaborator it sets. A
 * scan removes expired hashes, then for each identity merges the "****ALL****" hashes with that
 * user's own hashes. It finds the user's search roots through a process in the same session,
 * hashes the candidate files with SHA-256 and applies the policy to matches. It then sends toasts
 * and one report over the message bus. The Update methods replace parts of Data and write the
 * whole object back to the cache.
 */
using Api.Messages.Entities;
using Api.Messages.Requests;
using Frontend.Messages.Actions;
using Infrastructure.Services.Extensions.Process;
using Infrastructure.Services.Frameworks.Impersonator;
using Infrastructure.Services.Interfaces;
using NServiceBus;
using Remediation.Services.Entities;
using Remediation.Services.Frameworks.FileSystem;
using Remediation.Services.Interfaces;
using Remediation.Services.Tasks;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Security.Cryptography;
using System.IO;
using System.Threading.Tasks;

namespace Remediation.Services.Providers
{
    /// <summary>
    /// Data is shared by the scan and the Update methods, and nothing here locks it, so an update
    /// that runs during a scan changes what the rest of the scan sees.
    /// </summary>
    public class RemediationProvider : IProvideRemediation
    {
        /// <summary>
        /// Supplies the cache, log, message bus and task pausing. It is set only by the
        /// constructor.
        /// </summary>
        private IDefineEnvironment Environment { get; set; }

        public IUserImpersonator UserImpersonator { get; set; }

        public IFileSystemEnumerator FileSystemEnumerator { get; set; }

        public IRemediationPolicy RemediationPolicy { get; set; }

        public IProcessExtension ProcessExtension { get; set; }

        /// <summary>
        /// Null until Initialise runs, and it is the same object that UpdateData writes to the
        /// cache under "RemediationData".
        /// </summary>
        public RemediationData Data { get; set; }

        public RemediationProvider(IDefineEnvironment environment)
        {
            this.Environment = environment;
        }

        /// <summary>
        /// Calling this again replaces Data with the cached copy, or with a fresh empty one when
        /// the cache has none. Each collaborator left null gets a default, and the default policy
        /// is RemediationPolicyDelete.
        /// </summary>
        public void Initialise(IUserImpersonator userImpersonator = null, IFileSystemEnumerator fileSystemEnumerator = null, IRemediationPolicy policy = null, IProcessExtension processExtension = null)
        {
            // load from cache (can get us out of some sticky situations)
            this.Data = this.Environment.Cache.Get<RemediationData>("RemediationData");
            // The cached object is used as stored. Its settings and task state are not re-applied
            // here.
            if (this.Data != null)
            {
                this.Environment.Log.Info("Initialise CACHE");
            }
            else
            {
                // A fresh state has no identities, so a scan finds nothing per user until
                // UpdatePrincipal supplies identities and dispositions. Both settings start false.
                this.Data = new RemediationData()
                {
                    ScanData = new Dictionary<string, HashCollection>(),
                    Principal = new PrincipalInfo()
                    {
                        Identities = new List<IdentityData>()
                    },
                    Settings = new SettingsInfo(false, false),
                    CachedResults = new Dictionary<string, List<RemediationResult>>()
                };
            }

            // Passing stubs here is what lets the scan run without real impersonation, file
            // access, deletion or process lookup.
            this.UserImpersonator = userImpersonator ?? new UserImpersonator();
            this.FileSystemEnumerator = fileSystemEnumerator ?? new FileSystemEnumerator();
            this.RemediationPolicy = policy ?? new RemediationPolicyDelete(this.Environment);
            this.ProcessExtension = processExtension ?? new ProcessExtension();
        }

        /// <summary>
        /// Returns once the request is sent; a failure to send reaches the caller.
        /// </summary>
        public void GetHashes()
        {
            // Blocks the calling thread until the send completes. GetAwaiter().GetResult()
            // rethrows the original exception rather than an AggregateException.
            this.PublishGetHashes().GetAwaiter().GetResult();
        }

        private async Task PublishGetHashes()
        {
            // The request carries no fields. The await ends when the bus accepts the message, not
            // when any reply arrives.
            await this.Environment.MessageBus.Send<HashRequest>("Evrania.Api", l =>
            {
                //*** No data to scan at the moment.
            });

            this.Environment.Log.Info("GetHashes - GetHashes message sent.");
        }

        /// <summary>
        /// Returns when the scan ends; a failure during the scan reaches the caller.
        /// </summary>
        public void ScanForHashes()
        {
            // Blocks the scheduler thread for the whole scan, including every per-user send.
            this.RemediationScan().GetAwaiter().GetResult();
        }

        private async Task RemediationScan()
        {
            // The watch times the setup phase and is then restarted. The final TotalRun therefore
            // excludes setup: with 40 ms of setup and 900 ms afterwards, INIT logs 40 and TotalRun
            // logs 900.
            System.Diagnostics.Stopwatch runTime = new System.Diagnostics.Stopwatch();
            runTime.Start();

            // get a list of all logged in user sessions and their processIds
            System.Diagnostics.Process[] processes = this.ProcessExtension.GetContainerProcesses("Container.Runtime");

            // Scan Data
            foreach (var pair in this.Data.ScanData)
            {
                // Check that we have not an expired hash and remove it
                int count = pair.Value.RemoveExpiredEntries();
                // Expired entries are removed from the collections inside Data.ScanData itself,
                // but this class writes to the cache only in UpdateData. The removals therefore
                // reach the cache only with the next update.
                this.Environment.Log.Info($"ExpiryCheck - Removed {count} expired hashes for user {pair.Key}.");
            }

            // Hashes under this key apply to every identity. The result is null when the key is
            // absent, which the per-user merge checks for.
            HashCollection allUsersHashes = GetHashesForUser("****ALL****");

            runTime.Stop();
            this.Environment.Log.Info($"RemediationScan: [INIT] [Took={runTime.ElapsedMilliseconds}ms]");
            runTime.Restart();

            // Keyed by the resolved user string, so two identities that resolve to the same string
            // share one list.
            Dictionary<string, List<RemediationResult>> results = new Dictionary<string, List<RemediationResult>>();

            foreach (IdentityData user in this.Data.Principal.Identities)
            {
                Stopwatch stepTime = new Stopwatch();
                stepTime.Start();

                // A disposition name can replace the identity's own address or name, and that
                // choice decides which ScanData key is looked up.
                var userString = GetUserStringToSearchAgainst(user);

                HashCollection hashes = GetHashesForUser(userString);

                //Combine our hashes with the ones from the ALL and the users specific
                HashCollection combinedHashes = new HashCollection(this.Environment.Log);
                // A new collection is built per user so that Append does not change the shared ALL
                // collection or the user's stored collection.
                if (allUsersHashes != null)
                {
                    combinedHashes.Append(allUsersHashes);
                }
                if (hashes != null)
                {
                    combinedHashes.Append(hashes);
                }

                // Stays empty when there are no hashes. In that case CheckFilesAgainstHashes
                // returns an empty list, and the user is left out of the report.
                List<FileInfo> allSizedFiles = new List<FileInfo>();

                // if we have some hashes to check against, and a location to search, search it.
                if ((combinedHashes.Hashes.Count > 0))
                {
                    //And Need to check we have a path to search
                    List<String> pathsToSearch = GetRemediationPathsForUser(user, processes);

                    // A count of zero means no process in the user's session gave paths, so
                    // nothing is searched for this user.
                    this.Environment.Log.Debug($"RemediationScan: [RootPathsFound = {pathsToSearch.Count}]");

                    // Search all files over the correct size 
                    allSizedFiles = SearchForFilesBySize(pathsToSearch, combinedHashes);
                }

                stepTime.Stop();
                this.Environment.Log.Info($"RemediationScan: [CalcPathDoSizeCheck] [User={userString}] [CombinedHashes={combinedHashes.Hashes.Count}] [FoundFiles={allSizedFiles.Count()}] [Took={stepTime.ElapsedMilliseconds}ms]");
                stepTime.Restart();

                // We now have a list of files of the correct size to check
                List<RemediationResult> userFiles = CheckFilesAgainstHashes(allSizedFiles, combinedHashes, out int numRemediated, out string remediatedFile);

                // If we found and matched some files, Toast
                if (userFiles.Count > 0)
                {
                    //Ensure we have a list for this user
                    if (results.ContainsKey(userString))
                    {
                        // Reached when an earlier identity already resolved to the same user
                        // string.
                        results[userString].AddRange(userFiles);
                    }
                    else
                    {
                        results.Add(userString, userFiles);
                    }

                    // userFiles also holds NotFound entries, so a user with hashes but no matches
                    // still reaches this point. No toast is sent in that case because
                    // numRemediated is 0.
                    if (this.Data.Settings.EnableFileRemediationToasts == true)
                    {
                        // One success sends the file name. Two or more send the count as text, for
                        // example "3". Zero sends nothing.
                        if(numRemediated == 1)
                        { 
                            // singular toast message
                            await this.RemediationToast(userString, remediatedFile);
                        }
                        else if (numRemediated > 1)
                        {
                            // plural toast message
                            await this.RemediationToast(userString, numRemediated.ToString());
                        }
                    }
                }

                stepTime.Stop();
                this.Environment.Log.Info($"RemediationScan: [CheckHashesDoToast] [User={userString}] [Took={stepTime.ElapsedMilliseconds}ms]");

            }

            // Timed separately because the report also carries any cached results.
            Stopwatch reportTime = new Stopwatch();
            reportTime.Start();

            // Report
            await this.RemediationReport(results);

            reportTime.Stop();
            this.Environment.Log.Info($"RemediationScan: [RemediationReport] [Took={reportTime.ElapsedMilliseconds}ms]");

            runTime.Stop();
            this.Environment.Log.Info($"RemediationScan: [TotalRun] [Took={runTime.ElapsedMilliseconds}ms]");
        }

        /// <summary>
        /// The first disposition with the same security identifier and a state other than the
        /// default or None wins, and its Name is returned. Without one, the address or name chain
        /// decides. For example, a null RemoteEmailAddress falls through to LocalEmailAddress.
        /// </summary>
        private string GetUserStringToSearchAgainst(IdentityData identity)
        {
            // Check the dispositions as we may have changed the either the remote or local user that will be logging in 
            foreach (DispositionInfo disposition in this.Data.Principal.Dispositions)
            {
                if (disposition.SecurityIdentifier == identity.SecurityIdentifier)
                {
                    // Both the enum default and None are checked, so neither counts as a change.
                    if ((disposition.State != default(DispositionStates)) && (disposition.State != DispositionStates.None))
                    {
                        return disposition.Name;
                    }
                }
            }

            // get the user string, proper casing email, then local username for young blood
            return identity.RemoteEmailAddress ?? identity.LocalEmailAddress ?? identity.LocalUserName;
        }

        /// <summary>
        /// Public entry point that the scan also uses, so a direct caller and a scan send the same
        /// message.
        /// </summary>
        public async Task RemediationToast(string user, string content)
        {
            await this.PublishRemediationToast(user, content);
        }

        private async Task PublishRemediationToast(string user, string content)
        {
            // Logged before the send, so this line appears even when the send throws.
            this.Environment.Log.Info("RemediationToast - DisplayNotification message sent.");

            await this.Environment.MessageBus.Send<DisplayRemediationToast>("Evrania.Frontend", l =>
            {
                // User is the resolved user string. Content is either a file name or a count, and
                // the receiver gets no field saying which.
                l.User = user;
                l.Content = content;
            });
        }

        /// <summary>
        /// Public wrapper. Results from the caller are merged with any cached results before
        /// sending.
        /// </summary>
        public async Task RemediationReport(Dictionary<string, List<RemediationResult>> results)
        {
            await this.PublishRemediationReport(results);
        }

        private async Task PublishRemediationReport(Dictionary<string, List<RemediationResult>> results)
        {
            //If the cache contains results that have not been sent then we add them to the set of results being sent now
            if ((this.Data.CachedResults.Count > 0))
            {
                // Concat followed by ToLookup and SelectMany merges the lists per user, with
                // cached entries first. For example, cached {A:[r1]} plus new {A:[r2], B:[r3]}
                // gives {A:[r1,r2], B:[r3]}. CachedResults is not cleared here.
                this.Environment.Log.Debug("RemediationReport - Adding results from the cache.");

                //Need to collate the cached results and the new results usig Key as the user
                results = this.Data.CachedResults.Concat(results).ToLookup(pair => pair.Key, pair => pair.Value).ToDictionary(group => group.Key, group => group.SelectMany(list => list).ToList());
            }

            // list that we will use to create our array
            List<RemediationUserResultData> requestResults = new List<RemediationUserResultData>();
            // Each user key becomes one RemediationUserResultData, even when its list holds only
            // NotFound entries.
            foreach (KeyValuePair<string, List<RemediationResult>> pair in results)
            {
                List<RemediationResultData> sendResults = new List<RemediationResultData>();
                foreach (RemediationResult item in pair.Value)
                {
                    // Result is cast by numeric value from ResultStates to RemediationResultState,
                    // so the two enums must keep matching values.
                    sendResults.Add(new RemediationResultData()
                    {
                        HashType = item.HashType,
                        Hash = item.Hash,
                        FileName = item.FileName,
                        RemediatedFrom = item.RemediatedFrom,
                        RemediatedOn = item.RemediatedOn,
                        Result = (RemediationResultState)item.Result,
                        Incident = item.Incident
                    });
                }

                requestResults.Add(new RemediationUserResultData()
                {
                    User = pair.Key,
                    Results = sendResults.ToArray()
                });
            }

            // Send a message to API to let it know what we found
            this.Environment.Log.Info("RemediationReport - RemediationReport message sent.");

            // System.Environment has to be written in full because this class's Environment
            // property hides it. The report is sent even when results is empty.
            await this.Environment.MessageBus.Send<RemediationReportRequest>("Evrania.Api", l =>
            {
                l.MachineName = System.Environment.MachineName;
                l.UserResults = requestResults.ToArray();
            });
        }

        /// <summary>
        /// Data handling methods
        /// </summary>
        private HashCollection GetHashesForUser(string userEmail)
        {
            // A missing key gives null rather than an empty collection, and each caller tests for
            // that.
            if (this.Data.ScanData.TryGetValue(userEmail, out HashCollection hashes) == true)
            {
                return hashes;
            }

            return null;
        }

        /// <summary>
        /// Returns the paths from the first process in the user's session whose GetUserPaths call
        /// succeeds. It returns an empty list when no process matches or every matching process
        /// throws.
        /// </summary>
        private List<string> GetRemediationPathsForUser(IdentityData user, System.Diagnostics.Process[] procs)
        {
            List<string> results = new List<string>();

            // Find the process within the session we want to search under (typically 1, default)
            foreach (Process process in procs)
            {
                // Processes from other sessions are skipped, so each user is searched only through
                // its own session.
                if (process.GetSessionIdentifier() == user.SessionIdentifier)
                {
                    try
                    {
                        results = this.UserImpersonator.GetUserPaths(process.Id);
                    }
                    catch (Exception ex)
                    {
                        this.Environment.Log.Error(ex.Message);
                        // A failure moves on to the next process, which may also be in the same
                        // session. A success ends the loop.
                        continue;
                    }
                    break;
                }
            }

            return results;
        }

        /// <summary>
        /// File handling methods
        /// </summary>
        private List<FileInfo> SearchForFilesBySize(List<string> paths, HashCollection hashes)
        {
            // Results from every root are appended in order without removing duplicates.
            List<FileInfo> results = new List<FileInfo>();

            // Search each root path for matches
            foreach (string path in paths)
            {
                try
                {
                    // Logs the Windows identity the search runs under, which shows whose access
                    // rights the enumeration uses.
                    this.Environment.Log.Info("RemediationScan - Searching in " + path + " as " + System.Security.Principal.WindowsIdentity.GetCurrent().Name);

                    // The whole hash collection goes to the enumerator along with each root.
                    // Because AddRange runs only after Search returns, a root that throws adds
                    // nothing at all.
                    results.AddRange(this.FileSystemEnumerator.Search(path, "*", System.IO.SearchOption.AllDirectories, hashes));
                }
                catch (UnauthorizedAccessException ex)
                {
                    // Access-denied failures are logged as warnings and other failures as errors.
                    // Either way the loop continues with the next root.
                    this.Environment.Log.Warn(ex.Message);
                }
                catch (Exception ex)
                {
                    this.Environment.Log.Error(ex.Message);
                }
            }

            return results;
        }

        private List<RemediationResult> CheckFilesAgainstHashes(List<FileInfo> files, HashCollection hashes, out int numRemediated, out string remediatedFile)
        {
            List<RemediationResult> results = new List<RemediationResult>();

            // These defaults are what the caller receives when no file matches or the file list is
            // empty.
            numRemediated = 0;
            remediatedFile = string.Empty;

            // Hash each file
            foreach (FileInfo file in files)
            {
                // sha256
                try
                {
                    this.Environment.Log.Debug("Calculating hash for file " + file.Name + ".");
                    byte[] file256hash;
                    // FileShare.Read lets other readers share the file. An open that conflicts
                    // with another handle throws and is handled by the catch below.
                    using (FileStream fileStream = File.Open(file.FullName, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        using (SHA256 sha256 = SHA256.Create())
                        {
                            file256hash = sha256.ComputeHash(fileStream);
                        }
                    }
                    // BitConverter produces uppercase hex pairs separated by dashes. Removing the
                    // dashes leaves 64 uppercase characters, and that is the form the collection
                    // is searched with.
                    var fileHashString = BitConverter.ToString(file256hash).Replace("-", "");

                    // Now check the hash collection
                    List<HashInfo> matches = hashes.TryGetValue(fileHashString);
                    // Null means no entry for this hash, so the file produces no result.
                    if (matches != null)
                    {
                        this.Environment.Log.Debug($"RemediationScan - File {file.Name} matched a hash. Found at {file.FullName} at {DateTime.UtcNow}");

                        //There may be multiple incidents with the same hash so need to output each instance of this hash
                        foreach(HashInfo info in matches)
                        {
                            // Attempt to remediate the file (Quarantine / Delete)
                            ResultStates state = ResultStates.Failed;

                            // Apply runs once per matching entry, so a file whose hash is listed
                            // under two incidents is passed to the policy twice.
                            if (this.RemediationPolicy.Apply(file.FullName) == true)
                            {
                                state = ResultStates.Success;
                                numRemediated++;
                                // The name is kept only while exactly one success has been
                                // counted. A second success clears it, so the caller falls back to
                                // the count: two remediated files give "" and 2.
                                if (numRemediated == 1)
                                {
                                    remediatedFile = file.Name;
                                }
                                else
                                {
                                    remediatedFile = string.Empty;
                                }
                            }

                            // One log line is written per incident, including failed attempts.
                            this.Environment.Log.Info($"RemediationScan - [File = {file.Name}] [Path = {file.DirectoryName}] [RemediationState = {state}] [Incident = {info.IncidentId}]");

                            results.Add(new RemediationResult
                            {
                                HashType = info.HashType,
                                Hash = info.Hash,
                                Result = state,
                                RemediatedOn = DateTime.UtcNow,
                                RemediatedFrom = file.DirectoryName,
                                FileName = file.Name,
                                Incident = info.IncidentId
                            });
                        }
                    }
                }
                catch (Exception)
                {
                    // Exceptions from opening, hashing, lookup or the policy all land here.
                    // Entries already added for this file stay in results.
                    this.Environment.Log.Error("Unable to open file " + file.Name + " to compute hash, skipping.");
                }
            }

            // Report a list of hash entries(1:*) although we had no match
            foreach (KeyValuePair<string, List<HashInfo>> kv in hashes.Hashes)
            {
                if (results.Exists(x => x.Hash == kv.Key) == false)
                {
                    foreach (HashInfo info in kv.Value)
                    {
                        results.Add(new RemediationResult
                        {
                            HashType = info.HashType,
                            Hash = kv.Key,
                            Result = ResultStates.NotFound,
                            RemediatedOn = DateTime.UtcNow,
                            RemediatedFrom = null,
                            FileName = null,
                            Incident = info.IncidentId
                        });
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Replaces the whole dictionary, so expiry removals made on the old collections are
        /// discarded.
        /// </summary>
        public void UpdateScanData(Dictionary<string, HashCollection> scanData)
        {
            this.UpdateData(() =>
            {
                this.Data.ScanData = scanData;
            });
        }

        /// <summary>
        /// Identities and dispositions are replaced together and saved in one cache write.
        /// </summary>
        public void UpdatePrincipal(List<DispositionInfo> dispositions, List<IdentityData> identities)
        {
            this.UpdateData(() =>
            {
                this.Data.Principal.Identities = identities;
                this.Data.Principal.Dispositions = dispositions;
            });
        }

        /// <summary>
        /// The settings are cached before the tasks are paused or resumed. Turning remediation off
        /// pauses both scanning and hash updates.
        /// </summary>
        public void UpdateSettings(bool enableFileRemediation, bool enableFileRemediationToasts)
        {
            this.UpdateData(() =>
            {
                this.Data.Settings.EnableFileRemediation = enableFileRemediation;
                this.Data.Settings.EnableFileRemediationToasts = enableFileRemediationToasts;
            });

            // Update the tasks
            if (enableFileRemediation == true)
            {
                this.Environment.PauseTask<RemediationScanTask>(false);
                this.Environment.PauseTask<UpdateRemediationHashesTask>(false);
            }
            else
            {
                this.Environment.PauseTask<RemediationScanTask>(true);
                this.Environment.PauseTask<UpdateRemediationHashesTask>(true);
            }
        }

        /// <summary>
        /// Replaces the unsent results that the next report merges in.
        /// </summary>
        public void UpdateResultData(Dictionary<string, List<RemediationResult>> results)
        {
            this.UpdateData(() =>
            {
                this.Data.CachedResults = results;
            });
        }

        /// <summary>
        /// Applies the change and then writes the whole Data object to the cache under the key that
        /// Initialise reads. This is the only cache write in this class.
        /// </summary>
        private void UpdateData(Action update)
        {
            // make the change 
            update();

            // update the cache 
            this.Environment.Cache.Set<RemediationData>("RemediationData", this.Data);

            this.Environment.Log.Debug("UpdateData - Cache updated.");
        }
    }
}
