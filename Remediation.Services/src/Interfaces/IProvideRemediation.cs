/*
 * Declares the remediation provider. Its four Update methods are the ones
 * RemediationMessageHandler calls with converted message data. The two dictionaries keyed by user,
 * of type List<RemediationResult>, have the same shape the handler builds from a report response.
 * The remaining members are four settable collaborators, an Initialise whose four matching
 * parameters all default to null, and GetHashes, ScanForHashes, RemediationToast and
 * RemediationReport.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Infrastructure.Services.Extensions.Process;
using Infrastructure.Services.Frameworks.Impersonator;
using Remediation.Services.Entities;

namespace Remediation.Services.Interfaces
{
    public interface IProvideRemediation
    {
        RemediationData Data { get; set; }

        IUserImpersonator UserImpersonator { get; set; }

        IFileSystemEnumerator FileSystemEnumerator { get; set; }

        IRemediationPolicy RemediationPolicy { get; set; }

        IProcessExtension ProcessExtension { get; set; }

        void Initialise(IUserImpersonator userImpersonator = null, IFileSystemEnumerator fileSystemEnumerator = null, IRemediationPolicy policy = null, IProcessExtension processExtension = null);

        void GetHashes();

        void ScanForHashes();

        Task RemediationToast(string user, string content);

        Task RemediationReport(Dictionary<string, List<RemediationResult>> results);

        void UpdateScanData(Dictionary<string, HashCollection> scanData);

        void UpdatePrincipal(List<DispositionInfo> dispositions, List<IdentityData> identities);

        void UpdateSettings(bool enableFileRemediation, bool enableFileRemediationToasts);

        void UpdateResultData(Dictionary<string, List<RemediationResult>> results);
    }
}
