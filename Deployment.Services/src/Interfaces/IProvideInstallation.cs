/*
 * Contract for the service that holds installation state: the update to install, the settings, the
 * users and the enrolment cookies. DeploymentMessageHandler records an update with SetUpdate and
 * installs it with ExecuteUpdate. It passes the switches on with SetSettings and hands over users
 * and cookies with UpdatePrincipal and WriteEnrollmentCookies. Initialise takes optional
 * collaborators that default to null.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Api.Messages.Events;
using Deployment.Services.Entities;
using Infrastructure.Services.Extensions.Process;
using Infrastructure.Services.Frameworks.Impersonator;
using IdentityData = Deployment.Services.Entities.IdentityData;

namespace Deployment.Services.Interfaces
{
    public interface IProvideInstallation
    {
        InstallationData Data { get; set; }

        IProcessExtension ProcessExtension { get; set; }

        void Initialise(IUserImpersonator userImpersonator = null, IProcessExtension processExtension = null);

        Task StartAsync();

        void ExecuteUpdate(bool provideProgress);

        void SetSettings(bool enableAutoUpdate, bool enableDeviceEnrollment);

        void SetUpdate(Version version, string downloadUrl, string fileName, string sha256);

        ProductInfo GetProductInfo();

        Task SetProductAsync();

        Task WriteEnrollmentCookies(Dictionary<string, EnrollmentCookie> cookies);

        Task DeviceEnrollmentRestartToast(string user, string content);

        bool UpdatePrincipal(List<DispositionInfo> dispositions, List<IdentityData> identities);

        void DisableDoH();
    }
}
