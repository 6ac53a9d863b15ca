using System.Collections.Generic;
using Api.Messages.Entities;

namespace Api.Messages.Responses
{
    /// <summary>
    /// Response contract mapping each string key to a list of HashDetails.
    /// </summary>
    public interface HashResponse
    {
        Dictionary<string, List<HashDetails>> UserHashes { get; set; }
    }
}
