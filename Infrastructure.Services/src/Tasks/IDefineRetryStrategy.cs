/*
 * For a failed Quartz job run, declares whether to retry. It also declares the triggers used for a
 * retry and for the default schedule.
 */
namespace Infrastructure.Services.Tasks
{
    using Quartz;

    public interface IDefineRetryStrategy
    {
        bool ShouldRetry(IJobExecutionContext context, JobExecutionException exception);

        ITrigger GetRetryTrigger(IJobExecutionContext context);

        ITrigger GetDefaultTrigger(IJobExecutionContext context);
    }
}
