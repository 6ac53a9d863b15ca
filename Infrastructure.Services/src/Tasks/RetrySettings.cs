/*
 * Holds the backoff settings with defaults of a reset after 9 retries, a one-second base interval
 * and the recoverable-only policy.
 */
namespace Infrastructure.Services.Tasks
{
    using System;

    public class RetrySettings : IDefineRetrySettings
    {
        public RetrySettings(int reset = 9, TimeSpan? interval = null, IDefineRetryPolicy policy = null)
        {
            Reset = reset;
            Interval = interval ?? TimeSpan.FromSeconds(1);
            Policy = policy ?? new DefaultRetryPolicy();
        }

        public int Reset { get; }

        public TimeSpan Interval { get; }

        public IDefineRetryPolicy Policy { get; }
    }
}
