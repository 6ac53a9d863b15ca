using System;
using System.Collections.Generic;
using Api.Messages.Entities;

namespace Api.Messages.Responses
{
    /// <summary>
    /// Response contract with an email address, its list of login methods, and an Exception
    /// property.
    /// </summary>
    public interface DiscoveryResponse
    {
        string EmailAddress { get; set; }
        List<LoginMethods> Methods { get; set; }
        Exception Exception { get; set; }
    }
}
