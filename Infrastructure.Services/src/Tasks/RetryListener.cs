/*
 * Quartz job listener that, after every run of a job, replaces the trigger that fired with one
 * chosen by the retry strategy. A retryable failure gets a one-shot backoff trigger; any other
 * outcome gets the job's regular repeating trigger. The strategy stores the retry count in the
 * job's data map, so rescheduling the same JobDetail carries that count into the next run.
 */
namespace Infrastructure.Services.Tasks
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;
    using NServiceBus.Logging;
    using Quartz;
    using Quartz.Listener;

    public class RetryListener : JobListenerSupport
    {
        public RetryListener(IDefineRetryStrategy retryStrategy)
        {
            Strategy = retryStrategy;
        }

        public override string Name => "RetryListener";

        private ILog Log { get; } = LogManager.GetLogger<RetryListener>();

        private IDefineRetryStrategy Strategy { get; }

        public override async Task JobWasExecuted(IJobExecutionContext context, JobExecutionException jobException, CancellationToken token)
        {
            ITrigger trigger = Strategy.ShouldRetry(context, jobException)
                ? Strategy.GetRetryTrigger(context)
                : Strategy.GetDefaultTrigger(context);

            Log.Info($"Job {context.JobDetail.Key.Name} will be executed in {Math.Round((trigger.StartTimeUtc.UtcDateTime - DateTime.UtcNow).TotalSeconds)} seconds at {trigger.StartTimeUtc.ToLocalTime()}.");

            // The new trigger reuses the key of the trigger that just fired, so the old trigger is
            // removed before the new one is scheduled.
            await context.Scheduler.UnscheduleJob(context.Trigger.Key, token);
            await context.Scheduler.ScheduleJob(context.JobDetail, trigger, token);
        }
    }
}
