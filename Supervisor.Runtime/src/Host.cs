/*
 * Adapts a SupervisorEnvironment to Topshelf service callbacks: starting creates and initialises
 * one environment kept in a static property, stopping stops it, and session changes are forwarded
 * with their reason code cast to SessionStates.
 */
using Supervisor.Services.Environment;

using Topshelf;

// ReSharper disable once CheckNamespace
namespace Supervisor.Runtime.Hosting
{
    public class Host
    {
        private static SupervisorEnvironment Environment { get; set; }

        public void Initialise()
        {
            Environment = new SupervisorEnvironment();
            Environment.Initialise();
        }

        public void Stop()
        {
            Environment.Stop();
        }

        public void SessionChanged(SessionChangedArguments arguments)
        {
            // Session events without arguments, or arriving before start has created the
            // environment, are ignored.
            if (arguments == null || Environment == null)
            {
                return;
            }

            Environment.SessionChanged(arguments.SessionId, (Supervisor.Services.Entities.SessionStates)arguments.ReasonCode);
        }
    }
}
