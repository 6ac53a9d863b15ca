/*
 * Interface for a trace record: a positive or negative state, a Guid identifier, name, endpoint,
 * sent time and an exception.
 */
using System;

namespace Infrastructure.Messages.Actions
{
    public interface SaveTrace
    {
        TraceStates State { get; set; }

        Guid Identifier { get; set; }

        string Name { get; set; }

        string Endpoint { get; set; }

        DateTime SentTime { get; set; }

        Exception Exception { get; set; }
    }

    public enum TraceStates
    {
        Positive,
        Negative
    }
}
