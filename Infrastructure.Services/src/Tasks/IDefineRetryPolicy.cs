/*
 * Declares the choice of whether a failure, given as its exception, should be retried.
 */
namespace Infrastructure.Services.Tasks
{
    using System;

    public interface IDefineRetryPolicy
    {
        bool ShouldRetry(Exception exception);
    }
}
