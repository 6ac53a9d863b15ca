/*
 * Quartz job factory that resolves each job from the Autofac lifetime scope by the job detail's
 * type, so jobs receive their dependencies from the container.
 */
namespace Infrastructure.Services.Tasks
{
    using System;
    using Autofac;
    using Quartz;
    using Quartz.Spi;

    public class TaskFactory : IJobFactory
    {
        public TaskFactory(ILifetimeScope lifetimeScope)
        {
            LifetimeScope = lifetimeScope;
        }

        private ILifetimeScope LifetimeScope { get; set; }

        public IJob NewJob(TriggerFiredBundle bundle, IScheduler scheduler)
        {
            Type type = null;

            try
            {
                type = bundle.JobDetail.JobType;
                return (IJob)LifetimeScope.Resolve(type);
            }
            catch (Exception e)
            {
                // Any resolution failure becomes a SchedulerException naming the type, with the
                // original as the inner exception.
                throw new SchedulerException("NewJob - We could not create the class: " + type?.Name, e);
            }
        }

        /// <summary>
        /// Nothing is released here; the container owns the resolved job.
        /// </summary>
        public void ReturnJob(IJob job)
        {
        }
    }
}
