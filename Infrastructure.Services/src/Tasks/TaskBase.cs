/*
 * Base Quartz job that runs a subclass's OnExecute and reports the outcome to diagnostics.
 * Subclasses set PositiveTrace and NegativeTrace to have success and failure sent as traces;
 * without a negative trace, a failure is only logged. The exception is always rethrown so the
 * retry listener sees it.
 */
namespace Infrastructure.Services.Tasks
{
    using System;
    using System.Threading.Tasks;
    using Interfaces;
    using Quartz;

    public class TaskBase : IJob
    {
        public TaskBase(IDefineEnvironment environment)
        {
            Environment = environment;
        }

        protected IDefineEnvironment Environment { get; set; }

        protected string PositiveTrace { get; set; }

        protected string NegativeTrace { get; set; }

        public async Task Execute(IJobExecutionContext context)
        {
            try
            {
                // Logs the start only for tasks whose interval is above 1000, which keeps frequent
                // tasks out of the info log; a missing or non-int value skips the log.
                if ((context.MergedJobDataMap["Task.Interval"] as int?) > 1000)
                {
                    Environment.Log.Info($"Execute - Task: {context?.JobDetail?.JobType}.");
                }
                // OnExecute runs synchronously, and the default implementation does nothing.
                OnExecute();

                if (PositiveTrace != null)
                {
                    await Environment.Diagnostics.TraceAsync(PositiveTrace);
                }
            }
            catch (Exception ex)
            {
                if (NegativeTrace != null)
                {
                    await Environment.Diagnostics.TraceAsync(NegativeTrace, ex);
                }
                else
                {
                    Environment.Log.Error($"Execute - Task: {context?.JobDetail?.JobType} - {ex.Message}.");
                }

                // The scheduler's retry strategy decides from the failure whether to run again soon.
                throw;
            }
        }

        protected virtual void OnExecute()
        {
        }
    }
}
