/*
 * Declares retry settings: a Reset count, an Interval, and the policy that judges exceptions.
 */
namespace Infrastructure.Services.Tasks
{
    using System;

    public interface IDefineRetrySettings
    {
        int Reset { get; }

        TimeSpan Interval { get; }

        IDefineRetryPolicy Policy { get; }
    }
}
