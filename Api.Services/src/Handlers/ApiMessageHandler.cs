/*
 * Routes incoming bus messages to one communication provider and, for the request types, sends a
 * typed reply built from what the provider returns. Login-style requests read the caller's
 * identity from a message header, pass it with the request fields to the provider, then copy the
 * provider's result into the reply. Action and event messages such as certificate renewal,
 * protection, product, session, enrollment and container refresh only call the provider and send
 * no reply. The hash and remediation handlers convert between the service-side and message-side
 * entity types in both directions, so the alias directives below tell apart the types that share a
 * name.
 */
namespace Api.Services.Handlers;

using System;
using System.Collections.Generic;
using System.Linq;
using Entities;
using Messages.Actions;
using Messages.Entities;
using Messages.Requests;
using Messages.Responses;
using Services.Frameworks.Contracts.Responses;
using Dns.Messages.Actions;
using Deployment.Messages.Events;
using Supervisor.Messages.Events;
using System.Diagnostics;
using NServiceBus;

using ServiceLoginMethods = global::Api.Services.Entities.LoginMethods;
using MessageLoginMethods = global::Api.Messages.Entities.LoginMethods;
using ServiceRemediationResultData = global::Api.Services.Entities.RemediationResultData;
using MessageRemediationResultData = global::Api.Messages.Entities.RemediationResultData;

/// <summary>
/// --- ApiMessageHandler ---
/// The class that handles the API request, action and event messages.
/// </summary>
public class ApiMessageHandler(Infrastructure.Services.Interfaces.IDefineEnvironment environment, Interfaces.IProvideCommunication communicationProvider) : Infrastructure.Services.Handlers.MessageHandlerBase(environment),
        NServiceBus.IHandleMessages<DiscoveryRequest>,
        NServiceBus.IHandleMessages<FederationRequest>,
        NServiceBus.IHandleMessages<LoginRequest>,
        NServiceBus.IHandleMessages<LogoutRequest>,
        NServiceBus.IHandleMessages<AuthorisationRequest>,
        NServiceBus.IHandleMessages<AuthorisationUserRequest>,
        NServiceBus.IHandleMessages<RefreshContainerDataRequest>,
        NServiceBus.IHandleMessages<UploadFileRequest>,
        NServiceBus.IHandleMessages<RenewCertificate>,
        NServiceBus.IHandleMessages<ProtectionUpdated>,
        NServiceBus.IHandleMessages<EnableUserProtection>,
        NServiceBus.IHandleMessages<EnableAllUserProtection>,
        NServiceBus.IHandleMessages<ProductUpdated>,
        NServiceBus.IHandleMessages<SessionUpdated>,
        NServiceBus.IHandleMessages<HashRequest>,
        NServiceBus.IHandleMessages<RemediationReportRequest>,
        NServiceBus.IHandleMessages<EnrollmentRequest>
{
    /// <summary>The communication provider.</summary>
    private Interfaces.IProvideCommunication? CommunicationProvider { get; set; } = communicationProvider;

    /// <summary>
    /// Called when the endpoint receives a discovery request.
    /// </summary>
    /// <param name="message">The discovery request message.</param>
    /// <param name="context">The message handler context.</param>
    public async System.Threading.Tasks.Task Handle(DiscoveryRequest message, NServiceBus.IMessageHandlerContext context)
    {
        // The user identity comes from a message header, not from the message body. Indexing the
        // header dictionary throws if the header is absent, so the request fails before the
        // provider is called.
        string user = context.MessageHeaders["Evrania.Services.UserIdent"];

        this.Environment.Log.Debug($"Handle.{nameof(DiscoveryRequest)} - Message received with email address: {message.EmailAddress} for User {user}");
        // The provider resolves discovery for the header user and the requested email address. Its
        // result is copied field by field into the reply below.
        var info = await this.CommunicationProvider!.DiscoverUserAsync(user, message.EmailAddress);
        this.Environment.Log.Debug($"Handle.{nameof(DiscoveryRequest)} - CommunicationProvider.Discover returned with email address: {info?.EmailAddress} and {info?.Methods?.Count} authentication methods.");

        this.Environment.Log.Debug($"Handle.{nameof(DiscoveryRequest)} - DiscoveryResponse message sent.");
        await context.Reply<DiscoveryResponse>(e =>
            {
                // The reply echoes the email address the provider returned rather than the one
                // received in the request.
                e.EmailAddress = info.EmailAddress;
                // Each service LoginMethods entry is cast to the message LoginMethods type. A null
                // Methods list stays null instead of becoming empty.
                e.Methods = info.Methods?.Select(x => (MessageLoginMethods)x).ToList();
                e.Exception = info.Exception;
            });
    }

    /// <summary>
    /// Called when the endpoint receives a federation request.
    /// </summary>
    /// <param name="message">The message.</param>
    /// <param name="context">The message handler context.</param>
    public async System.Threading.Tasks.Task Handle(FederationRequest message, NServiceBus.IMessageHandlerContext context)
    {
        // The identity header is read the same way as in the other user requests, so a request
        // without it fails here.
        string user = context.MessageHeaders["Evrania.Services.UserIdent"];

        this.Environment.Log.Debug($"Handle.{nameof(FederationRequest)} - Message received with email address: {message.EmailAddress} for {user}");
        // Federate is synchronous, unlike the other provider calls, so its result is used directly
        // without awaiting.
        var info = this.CommunicationProvider!.Federate(user, message.EmailAddress);
        this.Environment.Log.Debug($"Handle.{nameof(FederationRequest)} - CommunicationProvider.Federate returned with url: {info?.ProviderUrl}");

        this.Environment.Log.Debug($"Handle.{nameof(FederationRequest)} - {nameof(FederationResponse)} message sent.");
        await context.Reply<FederationResponse>(e =>
            {
                // ProviderUrl, RedirectUrl and Exception are copied unchanged, so any error the
                // provider reports travels back to the requester inside the reply.
                e.ProviderUrl = info.ProviderUrl;
                e.RedirectUrl = info.RedirectUrl;
                e.Exception = info.Exception;
            });
    }

    /// <summary>
    /// Called when the endpoint receives a login request.
    /// </summary>
    /// <param name="message">The login request message.</param>
    /// <param name="context">The message handler context.</param>
    public async System.Threading.Tasks.Task Handle(LoginRequest message, NServiceBus.IMessageHandlerContext context)
    {
        // The header identity is passed to the provider along with the credentials from the
        // message body.
        string user = context.MessageHeaders["Evrania.Services.UserIdent"];

        this.Environment.Log.Debug($"Handle.{nameof(LoginRequest)} - Message received with email address: " + message.EmailAddress + " for user " + user);
        // Every login field is forwarded, including the verification binding and code used for a
        // second step. The message's Method is cast to the service-side LoginMethods type through
        // the alias directive.
        var info = await this.CommunicationProvider!.LoginAsync(user, message.EmailAddress, message.Password, message.Key, (ServiceLoginMethods)message.Method, message.VerificationBinding, message.VerificationCode);
        // Only whether an access key exists is logged, never the key itself.
        this.Environment.Log.Debug($"Handle.{nameof(LoginRequest)} - CommunicationProvider.Login returned with access key present: " + (info?.Binding?.AccessKey != null));

        this.Environment.Log.Debug($"Handle.{nameof(LoginRequest)} - {nameof(LoginResponse)} message sent.");
        await context.Reply<LoginResponse>(e =>
            {
                // The email comes from the provider's binding. When Binding is null the reply
                // carries a null email.
                e.EmailAddress = info.Binding?.Email;
                e.Exception = info.Exception;
                e.VerificationBinding = info.VerificationBinding;
                e.VerificationRequired = info.VerificationRequired;
                // The provider's verification method is cast to the message-side
                // VerificationMethods type before it is placed in the reply.
                e.VerificationMethod = (global::Api.Messages.Responses.VerificationMethods)info.VerificationMethod;
                e.VerificationRecipient = info.VerificationRecipient;
                e.VerificationCodeValid = info.VerificationCodeValid;
            });
    }

    /// <summary>
    /// Called when the endpoint receives a logout request.
    /// </summary>
    /// <param name="message">The logout request message.</param>
    /// <param name="context">The message handler context.</param>
    public async System.Threading.Tasks.Task Handle(LogoutRequest message, NServiceBus.IMessageHandlerContext context)
    {
        // The header identity is both sent to the provider and echoed back in the reply.
        string user = context.MessageHeaders["Evrania.Services.UserIdent"];

        this.Environment.Log.Debug($"Handle.{nameof(LogoutRequest)} - Message received for user {user}.");
        var info = await this.CommunicationProvider!.LogoutAsync(user);
        this.Environment.Log.Debug($"Handle.{nameof(LogoutRequest)} - CommunicationProvider.Logout returned with {info?.Result}");

        this.Environment.Log.Debug($"Handle.{nameof(LogoutRequest)} - {nameof(LogoutResponse)} message sent.");
        await context.Reply<LogoutResponse>(e =>
            {
                // The reason is fixed to Requested because this handler only runs for an explicit
                // logout request. UserIdentifiers is a single-element list holding the header
                // user.
                e.Result = info.Result;
                e.Reason = LogoutReasons.Requested;
                e.UserIdentifiers = new List<string> { user };
            });
    }

    /// <summary>
    /// Called when the endpoint receives an authorisation request.
    /// </summary>
    /// <param name="message">The authorisation request message.</param>
    /// <param name="context">The message handler context.</param>
    public async System.Threading.Tasks.Task Handle(AuthorisationRequest message, NServiceBus.IMessageHandlerContext context)
    {
        this.Environment.Log.Debug($"Handle.{nameof(AuthorisationRequest)} - Message received");
        // No user header is read here. The provider receives only the password and the
        // DisableViaUsers flag from the message.
        var info = await this.CommunicationProvider!.AuthoriseAsync(message.Password, message.DisableViaUsers);
        this.Environment.Log.Debug($"Handle.{nameof(AuthorisationRequest)} - CommunicationProvider.Authorise returned with result: {info?.Result}");

        this.Environment.Log.Debug($"Handle.{nameof(AuthorisationRequest)} - {nameof(AuthorisationResponse)} message sent.");
        await context.Reply<AuthorisationResponse>(e =>
        {
            e.Result = info.Result;
        });
    }

    /// <summary>
    /// Called when the endpoint receives an authorisation request.
    /// </summary>
    /// <param name="message">The authorisation request message.</param>
    /// <param name="context">The message handler context.</param>
    public async System.Threading.Tasks.Task Handle(AuthorisationUserRequest message, NServiceBus.IMessageHandlerContext context)
    {
        this.Environment.Log.Debug($"Handle.{nameof(AuthorisationUserRequest)} - Message received");
        var originatingEndpoint = context.MessageHeaders[NServiceBus.Headers.OriginatingEndpoint];
        // The session, username and password from the message are all forwarded, and only the
        // provider's Result is returned in the reply.
        var info = await this.CommunicationProvider!.AuthoriseUserAsync(message.SessionId, message.Username, message.Password);
        this.Environment.Log.Debug($"Handle.{nameof(AuthorisationUserRequest)} - CommunicationProvider.Authorise returned with result: {info?.Result}");

        this.Environment.Log.Debug($"Handle.{nameof(AuthorisationUserRequest)} - {nameof(AuthorisationResponse)} message sent.");
        await context.Reply<AuthorisationUserResponse>(e =>
        {
            e.Result = info.Result;
        });
    }

    /// <summary>
    /// Called when the endpoint receives an upload file request.
    /// </summary>
    /// <param name="message">The upload file request message.</param>
    /// <param name="context">The message handler context.</param>
    public async System.Threading.Tasks.Task Handle(UploadFileRequest message, NServiceBus.IMessageHandlerContext context)
    {
        this.Environment.Log.Debug($"Handle.{nameof(UploadFileRequest)} - Message received with path: {message.Path} for {message.Requester}");

        // The provider uploads the file at the given path. An upload failure comes back through
        // the result's Exception rather than being thrown here.
        var info = await this.CommunicationProvider!.UploadLogAsync(message.Path);
        // The logged value is true when the provider reported no exception.
        this.Environment.Log.Debug($"Handle.{nameof(UploadFileRequest)} - CommunicationProvider.UploadLog returned with this result: {info?.Exception == null}.");

        this.Environment.Log.Debug($"Handle.{nameof(UploadFileRequest)} - {nameof(UploadFileResponse)} message sent.");
        await context.Reply<UploadFileResponse>(r =>
        {
            // Path and Requester are echoed from the request so the receiver can match this reply
            // to the upload it asked for.
            r.Path = message.Path;
            r.Requester = message.Requester;
            r.Exception = info.Exception;
        });
    }

    /// <summary>
    /// Refreshes the container data.
    /// </summary>
    /// <param name="message">The message.</param>
    /// <param name="context">The context.</param>
    public async System.Threading.Tasks.Task Handle(RefreshContainerDataRequest message, NServiceBus.IMessageHandlerContext context)
    {
        this.Environment.Log.Debug($"Handle.{nameof(RefreshContainerDataRequest)} - Message received from {context.ReplyToAddress}");
        // No reply is sent from this handler. The requester's reply address is passed to the
        // provider instead.
        await this.CommunicationProvider!.RefreshContainerData(context.ReplyToAddress);
        this.Environment.Log.Debug($"Handle.{nameof(RefreshContainerDataRequest)} - RefreshContainerDataRequest message sent.");
    }

    /// <summary>
    /// Renews the certificate.
    /// </summary>
    /// <param name="message">The message.</param>
    /// <param name="context">The context.</param>
    public async System.Threading.Tasks.Task Handle(RenewCertificate message, NServiceBus.IMessageHandlerContext context)
    {
        this.Environment.Log.Warn($"Handle.{nameof(RenewCertificate)} - Message received.");
        // The renewal takes no input from the message, so the message acts purely as a trigger.
        await this.CommunicationProvider!.RenewCertificateAsync();
        this.Environment.Log.Debug($"Handle.{nameof(RenewCertificate)} - CommunicationProvider.RenewCertificate returned.");
    }

    /// <summary>
    /// Handles the specified message.
    /// </summary>
    /// <param name="message">The message.</param>
    /// <param name="context">The context.</param>
    public async System.Threading.Tasks.Task Handle(ProtectionUpdated message, NServiceBus.IMessageHandlerContext context)
    {
        this.Environment.Log.Debug($"Handle.{nameof(ProtectionUpdated)} - Message received with protection state: {message.Protection}, dnsServerAvailable: {message.DnsServerAvailable}.");
        // The message's protection value is cast to the service-side ProtectionStates type and
        // passed together with the DNS server availability flag.
        await this.CommunicationProvider!.UpdateEndpointProtectionAsync((ProtectionStates)message.Protection, message.DnsServerAvailable);
        this.Environment.Log.Debug($"Handle.{nameof(ProtectionUpdated)} - CommunicationProvider.UpdateEndpointProtection returned.");
    }

    /// <summary>
    /// Called when the endpoint receives an enable protection request.
    /// </summary>
    /// <param name="message">The enable protection request message.</param>
    /// <param name="context">The message handler context.</param>
    public async System.Threading.Tasks.Task Handle(EnableUserProtection message, NServiceBus.IMessageHandlerContext context)
    {
        this.Environment.Log.Debug($"Handle.{nameof(EnableUserProtection)} - Message received for session {message.SessionId}.");
        // The state is fixed to Protected for the given session, so this message can only enable
        // protection and never disable it.
        await this.CommunicationProvider!.UpdateUserProtectionAsync(message.SessionId, ProtectionStates.Protected);
        this.Environment.Log.Debug($"Handle.{nameof(EnableUserProtection)} - CommunicationProvider.UpdateUserProtectionAsync returned.");
    }

    /// <summary>
    /// Called when the endpoint receives an enable protection request.
    /// </summary>
    /// <param name="message">The enable protection request message.</param>
    /// <param name="context">The message handler context.</param>
    public async System.Threading.Tasks.Task Handle(EnableAllUserProtection message, NServiceBus.IMessageHandlerContext context)
    {
        this.Environment.Log.Debug($"Handle.{nameof(ProtectionUpdated)} - Message received.");
        // Applies the fixed Protected state to all users, with no session filter.
        await this.CommunicationProvider!.UpdateAllUserProtectionAsync(ProtectionStates.Protected);
        this.Environment.Log.Debug($"Handle.{nameof(ProtectionUpdated)} - CommunicationProvider.UpdateAllUserProtectionAsync returned.");
    }

    /// <summary>
    /// Called when the endpoint receives a product updated event.
    /// </summary>
    /// <param name="message">The product updated message.</param>
    /// <param name="context">The message handler context.</param>
    public System.Threading.Tasks.Task Handle(ProductUpdated message, NServiceBus.IMessageHandlerContext context)
    {
        this.Environment.Log.Debug($"Handle.{nameof(ProductUpdated)} - Message received with version: {message.Version} and update date: {message.Updated}.");
        // UpdateEndpointProduct is synchronous, so the method is not async.
        this.CommunicationProvider!.UpdateEndpointProduct(message.Version, message.Updated);
        this.Environment.Log.Debug($"Handle.{nameof(ProductUpdated)} - CommunicationProvider.UpdateEndpointProduct returned.");
        // Returns an already completed task to meet the handler signature.
        return System.Threading.Tasks.Task.FromResult(0);
    }

    /// <summary>
    /// Called when the endpoint receives a session updated event.
    /// </summary>
    /// <param name="message">The session updated message.</param>
    /// <param name="context">The message handler context.</param>
    public async System.Threading.Tasks.Task Handle(SessionUpdated message, NServiceBus.IMessageHandlerContext context)
    {
        this.Environment.Log.Debug($"Handle.{nameof(SessionUpdated)} - Message received with identifier: {message.Identifier} and state: {message.State}.");
        // The identifier and state on the message are only logged. The provider refreshes the
        // sessions without using them.
        await this.CommunicationProvider!.UpdateEndpointSessionsAsync();
        this.Environment.Log.Debug($"Handle.{nameof(SessionUpdated)} - CommunicationProvider.UpdateEndpointSessions returned.");
    }

    /// <summary>
    /// Called when the endpoint receives a request for remediation hashes.
    /// </summary>
    /// <param name="message">The hash request.</param>
    /// <param name="context">The message handler context.</param>
    public async System.Threading.Tasks.Task Handle(HashRequest message, NServiceBus.IMessageHandlerContext context)
    {
        this.Environment.Log.Debug($"Handle.{nameof(HashRequest)} - Message received.");

        // Retrieve hashes from service and convert response
        Stopwatch sw = new Stopwatch();
        // The timing covers both the provider call and the conversion into the dictionary, but not
        // the reply.
        sw.Start();
        // A null result from the provider becomes an empty collection. The loop then runs zero
        // times and an empty dictionary is still sent in the reply.
        var hashes = await this.CommunicationProvider!.GetRemediationHashes() ?? [];
        // The dictionary is keyed by user name. Hashes that apply to every user are kept under the
        // "****ALL****" key.
        Dictionary<string, List<HashDetails>> usersAndHashes = new Dictionary<string, List<HashDetails>>();
        foreach (var hashresponse in hashes)
        {
            if (hashresponse.AllHashes != null)
            {
                // The indexer assignment overwrites earlier values. For example, if two responses
                // both carry AllHashes, only the second response's list remains under
                // "****ALL****".
                usersAndHashes["****ALL****"] = ConvertToDetails("****ALL****", hashresponse.AllHashes);
            }

            foreach (var user in hashresponse.UserHashes)
            {
                // A user who appears in more than one response, or twice in one response, ends up
                // with only the last list converted for them. The lists are not merged.
                usersAndHashes[user.User] = ConvertToDetails(user.User, user.Hashes);
            }
        }

        sw.Stop();

        this.Environment.Log.Debug($"RemediationHashes retrieved and converted in {sw.ElapsedMilliseconds}ms");

        // Reply with the data - and this must ALWAYS occur, in case the HashRequest from the Handler is expecting an answer.
        await context.Reply<HashResponse>(e => { e.UserHashes = usersAndHashes; });
    }

    /// <summary>
    /// Called when the endpoint receives a request for enrollment.
    /// </summary>
    /// <param name="message">The EnrollmentRequest.</param>
    /// <param name="context">The message handler context.</param>
    public async System.Threading.Tasks.Task Handle(EnrollmentRequest message, NServiceBus.IMessageHandlerContext context)
    {
        this.Environment.Log.Debug($"Handle.{nameof(EnrollmentRequest)} - Message received.");
        await this.CommunicationProvider!.RetrieveEnrollmentCookiesAsync();
        this.Environment.Log.Debug($"Handle.{nameof(EnrollmentRequest)}- CommunicationProvider.RetrieveEnrollmentCookiesAsync returned.");
    }

    /// <summary>
    /// Builds one HashDetails per input item and logs each success. An item whose construction
    /// throws is logged and skipped, so the rest of the array still converts. For example, three
    /// items where the second fails give a list of two.
    /// </summary>
    private List<HashDetails> ConvertToDetails(string user, HashData[] hashData)
    {
        List<HashDetails> hashes = new List<HashDetails>();
        foreach (var item in hashData)
        {
            try
            {
                // Arguments are passed in the order hash type, hash, file size, created, expired
                // and incident id.
                hashes.Add(new HashDetails(item.Hashtype, item.Hash,item.FileSize,item.Created,item.Expired, item.IncidentId));
                this.Environment.Log.Debug(String.Format("HashResponse - [User = {0}] [Hash = {1}] [Filesize = {2}] [Expiry = {3}]", user, item.Hash, item.FileSize, item.Expired));
            }
            catch (Exception)
            {
                // The catch takes any exception from constructing HashDetails. The logged text
                // names the expected date pattern.
                this.Environment.Log.Error("Unable to add hash " + item.Hash + " for user " + user+ ", DateTime format is invalid, should be in this format 'yyyy-MM-ddTHH:mm:ssK'");
            }
        }
        return hashes;
    }

    /// <summary>
    /// Called when the endpoint receives a remediation report request.
    /// </summary>
    /// <param name="message">The RemediationReport.</param>
    /// <param name="context">The message handler context.</param>
    public async System.Threading.Tasks.Task Handle(RemediationReportRequest message, NServiceBus.IMessageHandlerContext context)
    {
        // When UserResults is null the provider is not called and no reply is sent. Only the final
        // Info log runs.
        if (message.UserResults != null)
        {
            this.Environment.Log.Debug($"Handle.{nameof(RemediationReportRequest)} - Message received with results for {message.UserResults.Length} user(s).");

            // The message-side results are rebuilt as service-side UserRemediationResult objects,
            // one per user entry, keeping their order.
            var users = new List<UserRemediationResult>();
            foreach (var data in message.UserResults)
            {
                var results = new List<ServiceRemediationResultData>();
                foreach (var remediationData in data.Results)
                {
                    // Hash, type, source, file name and incident are copied unchanged. The Result
                    // value is cast to the service-side RemediationResultState type.
                    results.Add(new ServiceRemediationResultData
                    {
                        Hash = remediationData.Hash,
                        HashType = remediationData.HashType,
                        Result = (global::Api.Services.Entities.RemediationResultState)remediationData.Result,
                        // Dates MUST be in this specific UTC format
                        RemediatedOn = remediationData.RemediatedOn == null ? null : remediationData.RemediatedOn.Value.ToString("s") + "Z",
                        RemediatedFrom = remediationData.RemediatedFrom,
                        FileName = remediationData.FileName,
                        Incident = remediationData.Incident
                    });
                }
                // Results is turned into an array because UserRemediationResult holds results as
                // an array.
                users.Add(new UserRemediationResult
                {
                    Username = data.User,
                    Results = results.ToArray()
                });
                this.Environment.Log.Debug($"Handle.{nameof(RemediationReportRequest)}: [User = {data.User}] [ResultCount = {data.Results.Length}]");
            }
            // The machine name and the converted users go to the provider. The returned collection
            // is read only inside the reply lambda below.
            var infos =  await this.CommunicationProvider!.ReportRemediationResults(message.MachineName, users);

            // Reply with the data - and this must ALWAYS occur, in case the RemediationReport from the Handler is expecting an answer.
            await context.Reply<RemediationReportResponse>(e => {
                // Builds the message-side reply from the provider's returned entries, turning each
                // service-side result back into the message type.
                List<RemediationUserResultData> results = new List<RemediationUserResultData>();
                foreach (var info in infos)
                {
                    if (info.Exception != null)
                    {
                        // Each entry can hold several users' results, and each user produces one
                        // RemediationUserResultData in the reply.
                        foreach (var result in info.Results!)
                        {
                            List<MessageRemediationResultData> resultData = new List<MessageRemediationResultData>();
                            foreach (var item in result.Results!)
                            {
                                // The service side keeps the date as a string. It is parsed back
                                // into a UTC DateTime here.
                                DateTime? remediatedOn = null;
                                try
                                {
                                    // Any string that fails to parse, including a null one, throws
                                    // and is caught below, so RemediatedOn stays null and the item
                                    // is still added.
                                    remediatedOn = DateTime.Parse(item.RemediatedOn).ToUniversalTime();
                                }
                                catch { }
                                // The Result value is cast back to the message-side
                                // RemediationResultState, reversing the cast made on the way in.
                                resultData.Add(new MessageRemediationResultData
                                {
                                    Hash = item.Hash,
                                    HashType = item.HashType,
                                    Result = (global::Api.Messages.Entities.RemediationResultState)item.Result,
                                    RemediatedOn = remediatedOn,
                                    RemediatedFrom = item.RemediatedFrom,
                                    FileName = item.FileName,
                                    Incident = item.Incident
                                });
                            }
                            // The username is taken with null-forgiving operators, so a null
                            // username is passed through unchecked.
                            results.Add(new RemediationUserResultData
                            {
                                User = result!.Username!,
                                Results = resultData.ToArray()
                            });
                        }
                    }
                }
                // The reply carries the list even when it is empty, so the requester still
                // receives a response.
                e.Results= results;
            });
        }

        // This Info log runs on both paths, including when UserResults was null and the provider
        // was never called.
        this.Environment.Log.Info($"Handle.{nameof(RemediationReportRequest)} - CommunicationProvider.ReportRemediationReport returned.");
    }
}
