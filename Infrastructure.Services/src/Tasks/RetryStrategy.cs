/*
 * Chooses the next Quartz trigger for a job after it runs and keeps the retry count in the job's
 * data map under Task.Retries. When the policy allows a retry, the failure gets a single-fire
 * trigger whose delay is the base interval doubled once per earlier retry. Any other outcome gets
 * the job's regular repeating schedule from Task.Interval and resets the count.
 */
namespace Infrastructure.Services.Tasks
{
    using System;
    using NServiceBus.Logging;
    using Quartz;

    using static Quartz.SimpleScheduleTriggerBuilderExtensions;

    public class RetryStrategy : IDefineRetryStrategy
    {
        private ILog Log { get; } = LogManager.GetLogger<RetryStrategy>();

        public RetryStrategy(IDefineRetrySettings settings)
        {
            Settings = settings;
        }

        private IDefineRetrySettings Settings { get; }

        public bool ShouldRetry(IJobExecutionContext context, JobExecutionException exception)
        {
            // A run with no exception, or with one that has no inner exception, is never retried.
            if (exception?.InnerException == null)
            {
                return false;
            }

            // The policy is asked once for the log text and again for the result; the built-in
            // policies give the same answer both times.
            Log.Info($"Job {context.JobDetail.Key.Name} will" +
                     $"{(Settings.Policy.ShouldRetry(exception.InnerException) ? null : " not")} be retried.");

            return Settings.Policy.ShouldRetry(exception.InnerException);
        }

        public ITrigger GetRetryTrigger(IJobExecutionContext context)
        {
            int count = GetDataMap(context, "Task.Retries");
            // The count wraps at Settings.Reset: with 9 and a one-second interval, counts 0 to 8
            // give delays of 1, 2, 4 up to 256 seconds, then the delay drops back to 1 second.
            if (count == Settings.Reset)
            {
                count = 0;
                context.JobDetail.JobDataMap["Task.Retries"] = 0;
            }
            // Multiplies the interval's ticks by 2 to the power count; count 3 with a one-second
            // interval gives 8 seconds.
            long multiplier = (long)Math.Pow(2, count);
            TimeSpan interval = new TimeSpan((Settings.Interval.Ticks * multiplier));
            ITrigger trigger = TriggerBuilder.Create()
                                             .StartAt(DateTime.UtcNow + interval)
                                             .WithSimpleSchedule(x =>
                                             {
                                                 // A repeat count of zero fires once, and the
                                                 // listener replaces the trigger after that run.
                                                 x.WithRepeatCount(0);
                                             })
                                             .WithIdentity(context.Trigger.Key)
                                             .ForJob(context.JobDetail)
                                             .Build();
            // The incremented count is stored for the next failure.
            context.JobDetail.JobDataMap["Task.Retries"] = ++count;
            return trigger;
        }

        public ITrigger GetDefaultTrigger(IJobExecutionContext context)
        {
            // Task.Interval is read as milliseconds for both the first delay and the repeat
            // interval; a missing or non-int value reads as 0.
            int interval = GetDataMap(context, "Task.Interval");
            ITrigger trigger = TriggerBuilder.Create()
                                             .StartAt(DateTime.UtcNow.AddMilliseconds(interval))
                                             .WithSimpleSchedule(x =>
                                             {
                                                 // A misfired firing runs as soon as possible instead
                                                 // of being skipped.
                                                 x.WithInterval(TimeSpan.FromMilliseconds(interval))
                                                  .WithMisfireHandlingInstructionFireNow()
                                                  .RepeatForever();
                                             })
                                             .WithIdentity(context.Trigger.Key)
                                             .ForJob(context.JobDetail)
                                             .Build();
            // A successful or non-retried run restarts the backoff from the base interval.
            context.JobDetail.JobDataMap["Task.Retries"] = 0;
            return trigger;
        }

        private int GetDataMap(IJobExecutionContext context, string key)
        {
            // Only int values count; any other or missing value returns 0.
            if (context.JobDetail.JobDataMap.TryGetValue(key, out object data) && data is int value)
            {
                return value;
            }
            return 0;
        }
    }
}
