/*
 * Receives four NServiceBus message types, turns each one's API-shaped data into the Remediation
 * entities, and passes the result to the one injected IProvideRemediation through its matching
 * Update method. Every handler logs a summary first, then makes the single provider call, and
 * finishes with Task.CompletedTask without sending or replying. A missing principal, principal
 * list, hash map or result list is replaced with an empty collection, so the provider receives an
 * empty list or dictionary rather than null in those cases.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Api.Messages.Events;
using Api.Messages.Responses;
using Infrastructure.Services.Handlers;
using Infrastructure.Services.Interfaces;
using NServiceBus;
using Remediation.Services.Entities;
using Remediation.Services.Interfaces;
using IdentityData = Remediation.Services.Entities.IdentityData;

namespace Remediation.Services.Handlers
{
    /// <summary>
    /// What the Api sends the Remediation container: settings, the signed-in principal, and the
    /// answers to its hash request and its report.
    /// </summary>
    public class RemediationMessageHandler : MessageHandlerBase,
        IHandleMessages<SettingsUpdated>,
        IHandleMessages<PrincipalUpdated>,
        IHandleMessages<HashResponse>,
        IHandleMessages<RemediationReportResponse>
    {
        public RemediationMessageHandler(IDefineEnvironment environment, IProvideRemediation remediationProvider) : base(environment)
        {
            RemediationProvider = remediationProvider;
        }

        private IProvideRemediation RemediationProvider { get; }

        public Task Handle(SettingsUpdated message, IMessageHandlerContext context)
        {
            Environment.Log.Debug($"Handle.SettingsUpdated - remediation: {message.Settings.EnableFileRemediation}, toasts: {message.Settings.EnableFileRemediationToasts}");
            // The two flags are passed on unchanged, in the same order as UpdateSettings'
            // parameters: file remediation first, then toasts.
            RemediationProvider.UpdateSettings(message.Settings.EnableFileRemediation, message.Settings.EnableFileRemediationToasts);
            return Task.CompletedTask;
        }

        public Task Handle(PrincipalUpdated message, IMessageHandlerContext context)
        {
            // The cast carries d.Type's numeric value across, so a value with no matching
            // DispositionStates member passes through unnamed instead of failing.
            var dispositions = (message.Principal?.Dispositions ?? new List<DispositionData>()).Select(d => new DispositionInfo
            {
                Name = d.Name,
                State = (DispositionStates)d.Type,
                SecurityIdentifier = d.SecurityIdentifier
            }).ToList();

            // The alias at the top makes IdentityData here the Remediation entity, which is why
            // the message's type of the same name is written with its full namespace.
            var identities = (message.Principal?.Identities ?? new List<Api.Messages.Events.IdentityData>()).Select(i => new IdentityData
            {
                SessionIdentifier = i.SessionIdentifier,
                SecurityIdentifier = i.SecurityIdentifier,
                RemoteEmailAddress = i.RemoteEmailAddress,
                LocalEmailAddress = i.LocalEmailAddress,
                LocalUserName = i.LocalUserName
            }).ToList();

            Environment.Log.Debug($"Handle.PrincipalUpdated - {identities.Count} identities, {dispositions.Count} dispositions.");
            RemediationProvider.UpdatePrincipal(dispositions, identities);
            return Task.CompletedTask;
        }

        public Task Handle(HashResponse message, IMessageHandlerContext context)
        {
            // One HashCollection is built per user key, so hashes of different users are never
            // mixed. Each hash is upper-cased with the invariant culture: "ab12" and "AB12" from
            // the API are stored alike as "AB12".
            var scanData = new Dictionary<string, HashCollection>();
            foreach (var user in message.UserHashes ?? new Dictionary<string, List<Api.Messages.Entities.HashDetails>>())
            {
                var hashes = new HashCollection(Environment.Log);
                foreach (var details in user.Value)
                {
                    hashes.Add(new HashInfo
                    {
                        HashType = details.HashType,
                        Hash = details.Hash.ToUpperInvariant(),
                        FileSize = details.FileSize,
                        Expired = details.Expired,
                        IncidentId = details.IncidentId
                    });
                }
                scanData[user.Key] = hashes;
            }

            Environment.Log.Debug($"Handle.HashResponse - hashes for {scanData.Count} users.");
            // This call happens even when the response names no users, and then passes an empty
            // map.
            RemediationProvider.UpdateScanData(scanData);
            return Task.CompletedTask;
        }

        /// <summary>The results the cloud refused are kept, to go out again with the next report.</summary>
        public Task Handle(RemediationReportResponse message, IMessageHandlerContext context)
        {
            // Grouping by user merges every entry for the same user, in arrival order, so
            // ToDictionary meets each user only once. For example, entries (u1, [r1]), (u2, [r2]),
            // (u1, [r3]) become u1 → [r1, r3] and u2 → [r2]. ResultStates takes item.Result by its
            // numeric value.
            var unsent = (message.Results ?? new List<Api.Messages.Entities.RemediationUserResultData>()).GroupBy(r => r.User).ToDictionary(g => g.Key, g => g.SelectMany(r => r.Results).Select(item => new RemediationResult
            {
                HashType = item.HashType,
                Hash = item.Hash,
                Result = (ResultStates)item.Result,
                RemediatedOn = item.RemediatedOn,
                RemediatedFrom = item.RemediatedFrom,
                FileName = item.FileName,
                Incident = item.Incident
            }).ToList());

            Environment.Log.Debug($"Handle.RemediationReportResponse - {unsent.Count} users' results kept for the next report.");
            // An empty or missing result list still calls UpdateResultData, with an empty
            // dictionary.
            RemediationProvider.UpdateResultData(unsent);
            return Task.CompletedTask;
        }
    }
}
