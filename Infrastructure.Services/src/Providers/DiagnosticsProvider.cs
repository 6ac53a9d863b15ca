/*
 * Records named diagnostic values and trace events for the service and sends them as SaveProfile
 * and SaveTrace commands over the environment's message bus to the diagnostics endpoint. Both
 * ProfileAsync overloads share one in-memory profile list. Each call updates that list under a
 * lock, then sends a snapshot of every profile recorded so far, not only the ones just changed.
 * TraceAsync keeps no state: it logs the outcome and sends one message per call.
 */
namespace Infrastructure.Services.Providers
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Messages.Actions;
    using Interfaces;
    using Services.Entities;
    using NServiceBus;
    using System.Text;

    public class DiagnosticsProvider : IProvideDiagnostics
    {
        /// <summary>
        /// Guards the Profiles list both while it is updated and while it is copied into an
        /// outgoing message, because a send can overlap with other calls that add profiles.
        /// </summary>
        private readonly object _lock = new object();

        public DiagnosticsProvider(IDefineEnvironment environment)
        {
            Environment = environment;
        }

        private IDefineEnvironment Environment { get; set; }

        /// <summary>
        /// Created on the first update and never cleared; it grows by one entry for each distinct
        /// profile name.
        /// </summary>
        private List<ProfileData> Profiles { get; set; }

        /// <summary>
        /// Trace a profile with given name of a value into the database.
        /// </summary>
        /// <param name="name">Name of the profile.</param>
        /// <param name="value">Value of the profile.</param>
        public async Task ProfileAsync(string name, object value)
        {
            UpdateProfile(name, value);
            await PublishSaveProfileAsync();
        }

        /// <summary>
        /// Trace one or more profile from a dictionary of names and values into the database.
        /// </summary>
        /// <param name="properties">Dictionary of profile names and values.</param>
        public async Task ProfileAsync(Dictionary<string, object> properties)
        {
            // Every pair is recorded before a single message is sent, so a dictionary of three
            // values produces one SaveProfile message rather than three.
            foreach (KeyValuePair<string, object> pair in properties)
            {
                Environment.Log.Debug($"{pair.Key} {pair.Value}");
                UpdateProfile(pair.Key, pair.Value);
            }
            await PublishSaveProfileAsync();
        }

        public async Task TraceAsync(string name)
        {
            await TraceAsync(name, null);
        }

        public async Task TraceAsync(string name, Exception exception)
        {
            // The fresh identifier goes into both the log text and the message, so a log line can
            // be matched to the stored trace.
            Guid identifier = Guid.NewGuid();
            // A null exception marks success; any exception marks failure and is logged at error
            // level with its message.
            TraceStates state = exception != null ? TraceStates.Negative : TraceStates.Positive;
            string text = $"Trace {name} ({state}) ({identifier})";
            if (state == TraceStates.Positive)
            {
                Environment.Log.Debug(text);
            }
            else
            {
                Environment.Log.Error(text + " - " + exception.Message);
            }

            Environment.Log.Debug("Trace - SaveTrace message sent.");
            await Environment.MessageBus.Send<SaveTrace>("Evrania.Diagnostics", e =>
            {
                e.State = state;
                e.Identifier = identifier;
                e.Name = name;
                e.Endpoint = Environment.EndpointName;
                e.SentTime = DateTime.UtcNow;
                e.Exception = exception;
            });
        }

        /// <summary>
        /// Updates a profile in the list.
        /// </summary>
        /// <param name="name">Name of the profile.</param>
        /// <param name="value">Value of the profile.</param>
        private void UpdateProfile(string name, object value)
        {
            lock (_lock)
            {
                if (Profiles == null)
                {
                    Profiles = new List<ProfileData>();
                }

                // Names are compared with ordinal string equality, so names that differ only in
                // case become separate profiles; a repeated name overwrites the earlier value.
                var current = Profiles.FirstOrDefault(p => p.Name == name);
                if (current != null)
                {
                    current.Value = value;
                }
                else
                {
                    Profiles.Add(new ProfileData
                    {
                        Name = name,
                        Value = value
                    });
                }
            }
        }

        /// <summary>
        /// Publishes the SaveProfile message with the profiles.
        /// </summary>
        private async Task PublishSaveProfileAsync()
        {
            Environment.Log.Info("PublishSaveProfile - SaveProfile message sent.");
            await Environment.MessageBus.Send<SaveProfile>("Evrania.Diagnostics", e =>
            {
                e.Endpoint = Environment.EndpointName;
                // The list is copied inside the bus callback while the lock is held, so the
                // message carries a consistent snapshot even if another call is updating profiles
                // at the same time.
                lock (_lock)
                {
                    e.Profiles =
                        Profiles.Select(p => new ProfileInfo { Name = p.Name, Value = ConvertToString(p?.Value) })
                                .ToList();
                }
            });
        }

        /// <summary>
        /// Converts input to a string representation.
        /// </summary>
        /// <param name="input">Input.</param>
        public string ConvertToString<T>(T input)
        {
            try
            {
                if (input == null)
                {
                    return string.Empty;
                }

                // Collections are flattened to one item per line: a list of 1 and 2 becomes "1",
                // newline, "2", newline, and a null item yields an empty line. Strings are not
                // ICollection, so they fall through to ToString.
                if(input is ICollection)
                {
                    StringBuilder stringBuilder = new StringBuilder();
                    foreach (object collectionItem in (input as ICollection))
                    {
                         stringBuilder.AppendLine(collectionItem?.ToString());
                    }
                    return stringBuilder.ToString();
                }

                return input.ToString();
                
            }
            catch (Exception)
            {
                // A failing ToString is logged and mapped to an empty string, so one bad value
                // does not stop the whole profile message.
                Environment.Log.Error($"Failed to convert value [{input}] to string.");
                return string.Empty;
            }
        }
    }
}
