/*
 * A log4net filter that drops framework noise: Quartz events below Warn and every NServiceBus
 * event are denied, and all others are accepted.
 */
using log4net.Core;
using log4net.Filter;

namespace Infrastructure.Services.Logging
{
    public class DependencyFilter : FilterSkeleton
    {
        public override FilterDecision Decide(LoggingEvent loggingEvent)
        {
            // Suppress logging of irrelevant framework messages
            if ((loggingEvent.LoggerName.StartsWith("Quartz.") && loggingEvent.Level < Level.Warn)
                || loggingEvent.LoggerName.StartsWith("NServiceBus."))
            {
                // The prefixes include the dot, so a logger named exactly Quartz is not matched.
                return FilterDecision.Deny;
            }
            return FilterDecision.Accept;
        }
    }
}
