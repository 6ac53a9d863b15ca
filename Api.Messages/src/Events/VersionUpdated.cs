/*
 * Interface-only message contract carrying one settable VersionInfo payload, with no behavior of
 * its own.
 */
using System;

namespace Api.Messages.Events
{
    public interface VersionUpdated
    {
        VersionInfo Version { get; set; }
    }

}
