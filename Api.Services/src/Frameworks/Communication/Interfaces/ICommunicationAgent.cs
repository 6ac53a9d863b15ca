using Api.Services.Entities;
using Api.Services.Frameworks.Contracts.Responses;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Api.Services.Frameworks.Communication.Interfaces
{
    /// <summary>
    /// Provides an interface for the API communication layer.
    /// </summary>
    public interface ICommunicationAgent
    {
        /// <summary>
        /// Returns the endpoint certificate.
        /// </summary>
        /// <param name="publicKey">Public key</param>
        /// <param name="expiry">Expiry (in days)</param>
        /// <returns>Certificate Info</returns>
        Task<CertificateInfo> GetEndpointCertificateAsync(string publicKey, int expiry);

        /// <summary>
        /// Returns the DNS addresses.
        /// </summary>
        /// <returns>Address Info</returns>
        Task<AddressInfo> GetDnsAddressesAsync();

        /// <summary>
        /// Returns the endpoint policies.
        /// </summary>
        /// <returns>Policy Info</returns>
        Task<PolicyInfo> GetEndpointPoliciesAsync();

        /// <summary>
        /// Returns the endpoint settings.
        /// </summary>
        Task<SettingsInfo> GetEndpointSettingsAsync(ResiliencePolicies resilience);

        /// <summary>
        /// Sets the endpoint's status.
        /// </summary>
        /// <param name="protection">Protection</param>
        /// <param name="mainDisposition">Main disposition</param>
        /// <param name="allDisposition">All dispositions</param>
        /// <param name="polInfo">Policy information</param>
        /// <param name="prodInfo">Product information</param>
        /// <param name="certInfo">Certificate information</param>
        /// <param name="setInfo">Setting Information</param>
        /// <param name="dnsServerAvailable">Dns Server was available</param>
        Task<StatusInfo> SetStatusAsync(ProtectionStates protection, DispositionInfo mainDisposition, DispositionInfo[] allDisposition, PolicyInfo polInfo, ProductInfo prodInfo, CertificateInfo certInfo, SettingsInfo setInfo, bool dnsServerAvailable);

        /// <summary>
        /// Uploads the logs.
        /// </summary>
        /// <param name="path">Log file path</param>
        Task<LogInfo> UploadLogAsync(string path);

        /// <summary>
        /// Performs user discovery using a customer token.
        /// </summary>
        /// <param name="emailAddress">Email address</param>
        Task<DiscoveryInfo> DiscoverUserAsync(string emailAddress);

        /// <summary>
        /// Performs customer discovery using a customer token.
        /// </summary>
        /// <param name="customerToken">Customer token</param>
        Task<DiscoveryInfo> DiscoverCustomerAsync(string customerToken);

        /// <summary>
        /// Performs user federation.
        /// </summary>
        /// <param name="secureIdent">Secure identifier</param>
        /// <param name="emailAddress">Federated email address</param>
        FederationInfo Federate(string secureIdent, string emailAddress);

        /// <summary>
        /// Performs user login.
        /// </summary>
        /// <param name="secureIdent">Secure identifier</param>
        /// <param name="emailAddress">Email address</param>
        /// <param name="password">Password</param>
        /// <param name="key">Key (SSO only)</param>
        /// <param name="method">Authentication type</param>
        /// <param name="token">MFA validation token</param>
        /// <param name="twofactorCode">MFA two factor code</param>
        LoginInfo Login(string secureIdent, string emailAddress, string password, string key, LoginMethods method, string token, string twofactorCode);

        /// <summary>
        /// Resolves the user.
        /// </summary>
        /// <param name="emailAddress">Email address</param>
        Task<ResolveInfo> ResolveUserAsync(string emailAddress);

        /// <summary>
        /// Returns the latest version info.
        /// </summary>
        UpdateInfo GetUpdate();

        /// <summary>
        /// One response is expected for each email address passed in.
        /// </summary>
        Task<List<EnrollmentCookieResponse>> GetEnrollmentCookiesAsync(List<string> emails);

        /// <summary>
        /// Fetches remediation hashes for the given usernames, which the caller then uses to
        /// remediate compromised Windows passwords.
        /// </summary>
        Task<List<RemediationHashResponse>> GetRemediationHashes(List<string> usernames);

        /// <summary>
        /// Each UserRemediationResult carries one username with its per-user outcomes, all sent
        /// together under a single machine name.
        /// </summary>
        Task<List<ResultInfo>> ReportRemediationResult(string machineName, List<UserRemediationResult> results);
    }
}
