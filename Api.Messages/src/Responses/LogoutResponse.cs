/*
 * Declares a logout response contract: a result flag, a LogoutReasons value, and a list of user
 * identifier strings.
 */
using System.Collections.Generic;

namespace Api.Messages.Responses
{
    public interface LogoutResponse
    {
        bool Result { get; set; }
        LogoutReasons Reason { get; set; }
        List<string> UserIdentifiers { get; set; }
    }

    /// <summary>
    /// Unauthorised is 0 and so the default.
    /// </summary>
    public enum LogoutReasons
    {
        Unauthorised,
        DateTooSkewed,
        UserTriggered,
        Requested,
        Timeout,
        /// <summary>
        /// Values follow declaration order, so Unknown is 5.
        /// </summary>
        Unknown
    }
}
