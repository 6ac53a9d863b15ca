using System;

namespace Api.Messages.Responses
{
    /// <summary>
    /// Response contract with provider and redirect URL strings plus an Exception.
    /// </summary>
    public interface FederationResponse
    {
        string ProviderUrl { get; set; }
        string RedirectUrl { get; set; }
        Exception Exception { get; set; }
    }
}
