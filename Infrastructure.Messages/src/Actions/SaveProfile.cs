/*
 * Interface exposing an endpoint string and a list of ProfileInfo name/value entries.
 */
using System.Collections.Generic;

namespace Infrastructure.Messages.Actions
{
    public interface SaveProfile
    {
        string Endpoint { get; set; }

        List<ProfileInfo> Profiles { get; set; }
    }
}
