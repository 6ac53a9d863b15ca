/*
 * Three policies decide from a job failure whether to retry: only for recoverable failures, never,
 * or always.
 */
namespace Infrastructure.Services.Tasks
{
    using System;
    using Exceptions;

    public class DefaultRetryPolicy : IDefineRetryPolicy
    {
        public bool ShouldRetry(Exception exception)
        {
            // Looks one level inside what it receives; RetryStrategy passes the job exception's
            // inner exception, so the RecoverableException must sit two levels below the
            // JobExecutionException.
            return exception.InnerException is RecoverableException;
        }
    }

    public class NeverRetryPolicy : IDefineRetryPolicy
    {
        public bool ShouldRetry(Exception ex)
        {
            return false;
        }
    }

    public class AlwaysRetryPolicy : IDefineRetryPolicy
    {
        public bool ShouldRetry(Exception ex)
        {
            return true;
        }
    }
}
