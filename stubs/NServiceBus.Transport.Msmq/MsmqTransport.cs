// Stand-in for NServiceBus.Transport.Msmq: MSMQ is a Windows service and its transport is not served.
// Messages travel through NServiceBus core's LearningTransport instead, in one folder that every
// process started from the same binaries folder shares (<base directory>/.learningtransport).
using System;
using System.Collections.Generic;
using System.IO;
using NServiceBus.Settings;
using NServiceBus.Transport;

namespace NServiceBus
{
    public class MsmqTransport : TransportDefinition
    {
        public static string StorageDirectory => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".learningtransport");

        public override string ExampleConnectionStringForErrorMessage => string.Empty;

        public override bool RequiresConnectionString => false;

        public override TransportInfrastructure Initialize(SettingsHolder settings, string connectionString)
        {
            if (!settings.HasExplicitValue("LearningTransport.StoragePath"))
                settings.Set("LearningTransport.StoragePath", StorageDirectory);
            return new LearningTransport().Initialize(settings, connectionString);
        }
    }

    public static class MsmqConfigurationExtensions
    {
        /// <summary>Dead-letter queues are an MSMQ feature; the folder transport has none, so nothing changes.</summary>
        public static TransportExtensions<MsmqTransport> DisableDeadLetterQueueing(this TransportExtensions<MsmqTransport> transport)
        {
            return transport;
        }

        /// <summary>Message labels are an MSMQ feature; the folder transport has none, so nothing changes.</summary>
        public static TransportExtensions<MsmqTransport> ApplyLabelToMessages(this TransportExtensions<MsmqTransport> transport, Func<IReadOnlyDictionary<string, string>, string> labelGenerator)
        {
            return transport;
        }
    }
}
