/*
 * Asks the communication provider to update the endpoint version, blocking until it finishes, and
 * logs any failure before rethrowing it. A WebException whose HTTP reply is 404 becomes a warning.
 * Any other WebException, or any other exception, is logged as an error with the exception
 * attached.
 */
using System;
using System.Net;
using Api.Services.Interfaces;
using Infrastructure.Services.Interfaces;
using Infrastructure.Services.Tasks;

namespace Api.Services.Tasks
{
    public class EndpointUpdateTask : TaskBase
    {
        public EndpointUpdateTask(IDefineEnvironment environment, IProvideCommunication communicationProvider)
            : base(environment)
        {
            CommunicationProvider = communicationProvider;
            PositiveTrace = "The Api container successfully checked the endpoint version.";
            NegativeTrace = "The Api container encountered an error while attempting to check the endpoint version.";
        }

        private IProvideCommunication CommunicationProvider { get; set; }

        protected override void OnExecute()
        {
            base.OnExecute();

            try
            {
                // GetAwaiter().GetResult() rethrows the task's own exception rather than an
                // AggregateException, so the WebException clause below can match it.
                CommunicationProvider.UpdateEndpointVersionAsync().GetAwaiter().GetResult();
                Environment.Log.Info("OnExecute - CommunicationProvider.UpdateVersionInfo returned.");
            }
            catch (WebException exception)
            {
                // Response is null when the failure had no HTTP reply, such as a timeout or DNS
                // failure; the null-conditional makes that case fall to the error branch.
                var response = exception.Response as HttpWebResponse;
                if (response?.StatusCode == HttpStatusCode.NotFound)
                {
                    // A 404 is logged without the exception object, so the warning carries no
                    // stack trace.
                    Environment.Log.Warn($"OnExecute - Task execution failed for type {GetType()} - {exception.Message}");
                }
                else
                {
                    Environment.Log.Error($"OnExecute - Task execution failed for type {GetType()} - {exception.Message}", exception);
                }
                // The rethrow reaches the task base, which traces the failure.
                throw;
            }
            catch (Exception exception)
            {
                // A rethrow from the WebException clause is not caught by this sibling clause, so
                // each failure is logged once. This message starts with Execute rather than
                // OnExecute.
                Environment.Log.Error($"Execute - Task execution failed for type {GetType()} - {exception.Message}", exception);
                throw;
            }
        }
    }
}
