using Api.Services.Entities;
using Api.Services.Frameworks.Communication.Interfaces;
using Api.Services.Frameworks.Contracts.Responses;
using Api.Services.Frameworks.Directory;
using Infrastructure.Services.Extensions.Process;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Api.Services.Interfaces
{
    /// <summary>
    /// Provides an interface for communications functionality.
    /// </summary>
    public interface IProvideCommunication
    {
        /// <summary>
        /// Communication data container.
        /// </summary>
        CommunicationData Data { get; set; }

        /// <summary>
        /// Initialises the communication module.
        /// </summary>
        void Initialise(ICommunicationAgent agent = null, IDirectoryExtensions directory = null, IProcessExtension process = null);

        /// <summary>
        /// Starts the communication.
        /// </summary>
        Task StartAsync();

        /// <summary>
        /// Performs customer discovery using a customer token.
        /// </summary>
        /// <param name="customerToken">Customer token</param>
        Task<DiscoveryInfo> DiscoverCustomerAsync(string customerToken);

        /// <summary>
        /// Performs user discovery using a customer token.
        /// </summary>
        /// <param name="secureIdent">Secure identifier</param>
        /// <param name="emailAddress">Email address</param>
        Task<DiscoveryInfo> DiscoverUserAsync(string secureIdent, string emailAddress);

        /// <summary>
        /// Performs user federation.
        /// </summary>
        /// <param name="secureIdent">Secure identifier</param>
        /// <param name="emailAddress">Federated email address</param>
        FederationInfo Federate(string secureIdent, string emailAddress);

        /// <summary>
        /// Validates the context.
        /// </summary>
        Task ValidateContextAsync();

        /// <summary>
        /// Validates the identity.
        /// </summary>
        Task ValidateIdentityAsync(List<SessionInfo> sessionInfos = null, bool reValidate = false);

        /// <summary>
        /// Updates the endpoint certificate.
        /// </summary>
        Task UpdateEndpointCertificateAsync();

        /// <summary>
        /// Updates the endpoint policies.
        /// </summary>
        Task UpdateEndpointPoliciesAsync();

        /// <summary>
        /// Updates the endpoint settings.
        /// </summary>
        Task UpdateEndpointSettingsAsync(ResiliencePolicies resilience);

        /// <summary>
        /// Updates the DNS addresses.
        /// </summary>
        Task UpdateDnsAddressesAsync();

        /// <summary>
        /// Updates the endpoint protection.
        /// </summary>
        /// <param name="protection">Protection</param>
        /// <param name="dnsServerAvailable">DNS Server was available</param>
        Task UpdateEndpointProtectionAsync(ProtectionStates protection, bool dnsServerAvailable);

        /// <summary>
        /// Updates the user protection.
        /// </summary>
        /// <param name="sessionId"><seealso cref="SessionInfo.SessionIdentifier"></seealso> (if known) to be updated.</param>
        /// <param name="protection"><seealso cref="ProtectionStates"/></param>
        Task UpdateUserProtectionAsync(int sessionId, ProtectionStates protection);

        /// <summary>
        /// Updates all user protection.
        /// </summary>
        /// <param name="protection"><seealso cref="ProtectionStates"/></param>
        Task UpdateAllUserProtectionAsync(ProtectionStates protection);


        /// <summary>
        /// Updates the endpoint version.
        /// </summary>
        Task UpdateEndpointVersionAsync();

        /// <summary>
        /// Redisover valid user sessions.
        /// </summary>
        Task UpdateEndpointSessionsAsync();

        /// <summary>
        /// Retrieves and stores any required enrollment cookies
        /// </summary>
        Task RetrieveEnrollmentCookiesAsync();

        /// <summary>
        /// Updates the endpoint product.
        /// </summary>
        /// <param name="version">Product version</param>
        /// <param name="updated">Last updated</param>
        void UpdateEndpointProduct(string version, System.DateTime updated);

        /// <summary>
        /// Renews the endpoint certificate.
        /// </summary>
        Task RenewCertificateAsync();

        /// <summary>
        /// Uploads logs.
        /// </summary>
        Task<LogInfo> UploadLogAsync(string path);

        /// <summary>
        /// Updates current container (and dependants) with latest service data.
        /// </summary>
        /// <param name="endpoint">Endpoint name (represents key)</param>
        Task RefreshContainerData(string endpoint);

        /// <summary>
        /// Authorises the agent.
        /// </summary>
        /// <param name="password">Password</param>
        Task<AuthorisationInfo> AuthoriseAsync(string password, bool user);

        /// <summary>
        /// Authorises the user.
        /// </summary>
        /// <param name="sessionId">Session identifier</param>
        /// <param name="username">Username</param>
        /// <param name="password">Password</param>
        Task<AuthorisationInfo> AuthoriseUserAsync(int sessionId, string username, string password);

        /// <summary>
        /// Performs user authentication.
        /// </summary>
        /// <param name="secureIdent">Secure ident</param>
        /// <param name="emailAddress">Email address</param>
        /// <param name="password">Password</param>
        /// <param name="key">Key (SSO only)</param>
        /// <param name="method">Authentication type</param>
        Task<LoginInfo> LoginAsync(string secureIdent, string emailAddress, string password, string key, LoginMethods method, string token, string verificationCode);

        /// <summary>
        /// Performs user logout.
        /// </summary>
        /// <param name="secureIdent">Secure ident</param>
        Task<LogoutInfo> LogoutAsync(string secureIdent);

        /// <summary>
        /// Remediates users windows password type that were compromised
        /// </summary>
        Task<List<RemediationHashResponse>> GetRemediationHashes();

        /// <summary>
        /// Reports rememdiation results to API
        /// </summary>
        /// <param name="machineName">System name</param>
        /// <param name="results">result of each user remediated via input</param>
        Task<List<ResultInfo>> ReportRemediationResults(string machineName, List<UserRemediationResult> results);
    }
}
