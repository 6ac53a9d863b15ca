/*
 * Turns the deployment container's bus messages into calls on the installation provider, which
 * holds the update and settings state. Update messages record a package or install it, and
 * settings messages pass the two switches through. A principal change sends an EnrollmentRequest
 * to the Api, but only when the provider reports that something actually changed.
 * EnrollmentCookieReceived hands each user's cookie to the provider for writing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Api.Messages.Events;
using Api.Messages.Requests;
using Deployment.Messages.Actions;
using Deployment.Services.Entities;
using Deployment.Services.Interfaces;
using Infrastructure.Services.Handlers;
using Infrastructure.Services.Interfaces;
using NServiceBus;
using IdentityData = Deployment.Services.Entities.IdentityData;

namespace Deployment.Services.Handlers
{
    /// <summary>What arrives at Evrania.Deployment: the update to install, settings, the principal and enrolment cookies.</summary>
    public class DeploymentMessageHandler : MessageHandlerBase,
        IHandleMessages<StartUpdate>,
        IHandleMessages<NewUpdateAvailable>,
        IHandleMessages<SettingsUpdated>,
        IHandleMessages<PrincipalUpdated>,
        IHandleMessages<EnrollmentCookieReceived>
    {
        public DeploymentMessageHandler(IDefineEnvironment environment, IProvideInstallation installationProvider) : base(environment)
        {
            InstallationProvider = installationProvider;
        }

        private IProvideInstallation InstallationProvider { get; }

        /// <summary>The user asked for the update (through Container.Elevated.Runtime): it is installed with progress shown.</summary>
        public Task Handle(StartUpdate message, IMessageHandlerContext context)
        {
            Environment.Log.Info("Handle.StartUpdate - Message received.");
            // true asks the provider to show progress, unlike the silent path below.
            InstallationProvider.ExecuteUpdate(true);
            return Task.CompletedTask;
        }

        /// <summary>A silent update is installed at once, without progress.</summary>
        public Task Handle(NewUpdateAvailable message, IMessageHandlerContext context)
        {
            Environment.Log.Info($"Handle.NewUpdateAvailable - {message.Info.Version} ({message.Info.FileName}), silent: {message.Info.SilentUpdate}");
            // The update is recorded before any install. A version string that Version cannot
            // parse throws here, so nothing is recorded. A non-silent update is only recorded by
            // this handler.
            InstallationProvider.SetUpdate(new Version(message.Info.Version), message.Info.DownloadUrl, message.Info.FileName, message.Info.FileHashSha256);
            if (message.Info.SilentUpdate)
                InstallationProvider.ExecuteUpdate(false);
            return Task.CompletedTask;
        }

        public Task Handle(SettingsUpdated message, IMessageHandlerContext context)
        {
            InstallationProvider.SetSettings(message.Settings.EnableAutoUpdate, message.Settings.EnableDeviceEnrollment);
            return Task.CompletedTask;
        }

        /// <summary>New or changed users ask the Api for their enrolment cookies.</summary>
        public async Task Handle(PrincipalUpdated message, IMessageHandlerContext context)
        {
            // A null principal or a null list becomes an empty list, so the provider still gets an
            // update with no users. Each disposition's Type is matched to DispositionStates by its
            // name, and a name missing from that enum makes Enum.Parse throw.
            var dispositions = (message.Principal?.Dispositions ?? new List<DispositionData>()).Select(d => new DispositionInfo
            {
                SecurityIdentifier = d.SecurityIdentifier,
                State = (DispositionStates)Enum.Parse(typeof(DispositionStates), d.Type.ToString()),
                Name = d.Name
            }).ToList();
            var identities = (message.Principal?.Identities ?? new List<Api.Messages.Events.IdentityData>()).Select(i => new IdentityData
            {
                SecurityIdentifier = i.SecurityIdentifier,
                SessionIdentifier = i.SessionIdentifier,
                LocalUserName = i.LocalUserName,
                LocalEmailAddress = i.LocalEmailAddress,
                RemoteEmailAddress = i.RemoteEmailAddress
            }).ToList();

            // A false return from the provider sends nothing, so only a reported change asks the
            // Api for cookies.
            if (InstallationProvider.UpdatePrincipal(dispositions, identities))
            {
                Environment.Log.Info("Handle.PrincipalUpdated - the users changed; their enrolment cookies are asked for.");
                // The request is sent with no fields set.
                await context.Send<EnrollmentRequest>("Evrania.Api", r => { });
            }
        }

        public async Task Handle(EnrollmentCookieReceived message, IMessageHandlerContext context)
        {
            Environment.Log.Info($"Handle.EnrollmentCookieReceived - cookies for {message.UserCookies?.Count ?? 0} users.");
            // A missing dictionary becomes an empty one, so the provider is always given a
            // non-null map, and the log above shows 0 users.
            await InstallationProvider.WriteEnrollmentCookies(message.UserCookies ?? new Dictionary<string, EnrollmentCookie>());
        }
    }
}
