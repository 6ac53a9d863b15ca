using System;
using Api.Messages.Events;
using Deployment.Services.Entities;

namespace Deployment.Services.Frameworks
{
    public interface ISupportedBrowser
    {
        bool IsInstalled();

        bool IsDnsOverHttpsDisabled();

        /// <summary>Sets the machine policy that turns DNS over HTTPS off; true when it is set.</summary>
        bool ForceDisableDnsOverHttps();

        /// <summary>Writes the enrolment cookie for the user of the process; (enrolled, the browser must restart to use it).</summary>
        Tuple<bool, bool> EnrollDevice(string sid, int userPid, EnrollmentCookie cookie, UserEnrollmentResult result);

        string GetProcessName();
    }
}
