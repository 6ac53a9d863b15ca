/*
 * Event contract mapping string keys to EnrollmentCookie values.
 */
using System.Collections.Generic;

namespace Api.Messages.Events
{
    public interface EnrollmentCookieReceived
    {
        Dictionary<string, EnrollmentCookie> UserCookies { get; set; }
    }
}
