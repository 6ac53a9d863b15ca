/*
 * Sends one instance of every handled message type from one test environment to another that
 * shares its keys, with every settable property filled, and checks each arrives with the same
 * values. Fill and Sample build values recursively by property type. Dump renders an instance as
 * text with properties ordered by name, so the text taken while sending can be compared with that
 * of the instance AnyMessageHandler recorded at the receiver. SendFilled is generic, so it is
 * closed over each type by reflection.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using Backend.Tests.Infrastructure;
using NServiceBus;
using Xunit;

namespace Backend.Tests.Messages
{
    /// <summary>
    /// Shares the "Environments" collection with EnvironmentTests, as both create environments and
    /// read AnyMessageHandler's static queue.
    /// </summary>
    [Collection("Environments")]
    public class MessageContractTests
    {
        /// <summary>Every message type that a handler of the code base handles.</summary>
        static readonly Type[] HandledMessages =
        {
            typeof(Api.Messages.Events.AddressUpdated), typeof(Api.Messages.Requests.AuthorisationRequest), typeof(Api.Messages.Responses.AuthorisationResponse),
            typeof(Api.Messages.Requests.AuthorisationUserRequest), typeof(Api.Messages.Responses.AuthorisationUserResponse), typeof(Api.Messages.Events.CertificateUpdated),
            typeof(Api.Messages.Events.ContextUpdated), typeof(Diagnostics.Messages.Responses.DiagnosticsResponse), typeof(Api.Messages.Requests.DiscoveryRequest),
            typeof(Api.Messages.Responses.DiscoveryResponse), typeof(Api.Messages.Events.DiscoveryUpdated), typeof(Frontend.Messages.Actions.DisplayDeviceEnrollmentToast),
            typeof(Frontend.Messages.Actions.DisplayNotification), typeof(Frontend.Messages.Actions.DisplayRemediationToast), typeof(Deployment.Messages.Events.DownloadCompleted),
            typeof(Deployment.Messages.Events.DownloadProgressed), typeof(Api.Messages.Actions.EnableAllUserProtection), typeof(Api.Messages.Actions.EnableUserProtection),
            typeof(Api.Messages.Requests.EnrollmentRequest), typeof(Diagnostics.Messages.Responses.ExportLogResponse), typeof(Api.Messages.Requests.FederationRequest),
            typeof(Api.Messages.Responses.FederationResponse), typeof(Api.Messages.Requests.HashRequest), typeof(Deployment.Messages.Requests.IEAddCookieRequest),
            typeof(Api.Messages.Events.LocalOverrideSettingsUpdated), typeof(Api.Messages.Requests.LoginRequest), typeof(Api.Messages.Responses.LoginResponse),
            typeof(Api.Messages.Requests.LogoutRequest), typeof(Api.Messages.Responses.LogoutResponse), typeof(Api.Messages.Events.NewUpdateAvailable),
            typeof(Api.Messages.Events.PolicyUpdated), typeof(Api.Messages.Events.PrincipalUpdated), typeof(Deployment.Messages.Events.ProductUpdated),
            typeof(Dns.Messages.Actions.ProtectionUpdated), typeof(Api.Messages.Requests.RefreshContainerDataRequest), typeof(Api.Messages.Requests.RemediationReportRequest),
            typeof(Api.Messages.Actions.RenewCertificate), typeof(global::Supervisor.Messages.Events.SessionUpdated), typeof(Api.Messages.Events.SettingsUpdated),
            typeof(Dns.Messages.Actions.ToggleProtection), typeof(Dns.Messages.Actions.UpdateDiagnosticsLogs), typeof(Api.Messages.Requests.UploadFileRequest),
            typeof(Diagnostics.Messages.Responses.UploadLogResponse), typeof(Deployment.Messages.Events.UserEnrollmentUpdated), typeof(Deployment.Messages.Actions.StartUpdate),
            typeof(Api.Messages.Responses.HashResponse), typeof(Api.Messages.Responses.RemediationReportResponse), typeof(Api.Messages.Responses.UploadFileResponse),
            typeof(Api.Messages.Events.EnrollmentCookieReceived), typeof(global::Infrastructure.Messages.Actions.SaveProfile), typeof(global::Infrastructure.Messages.Actions.SaveTrace),
        };

        [Fact]
        public void Every_handled_message_type_travels_between_endpoints_with_its_fields()
        {
            var sender = new TestEnvironment("Evrania.ContractSender");
            var keys = sender.GetEncodedEncryptionKeys().Split(' ');
            // The receiver is built with the sender's three key parts before either endpoint
            // starts.
            var receiver = new TestEnvironment("Evrania.ContractReceiver", keys[0], keys[1], keys[2]);
            sender.Initialise();
            receiver.Initialise();
            try
            {
                var sent = new Dictionary<Type, string>();
                foreach (var type in HandledMessages)
                {
                    // SendFilled is private and static, hence the NonPublic and Static flags, and
                    // is closed over each message type with MakeGenericMethod.
                    var send = typeof(MessageContractTests).GetMethod(nameof(SendFilled), BindingFlags.NonPublic | BindingFlags.Static).MakeGenericMethod(type);
                    // Result blocks until the send finishes, and the returned text is the dump
                    // taken inside the send callback.
                    sent[type] = ((Task<string>)send.Invoke(null, new object[] { sender.MessageBus })).Result;
                }

                // Waits up to the default 30 s for all types; on timeout the message names the
                // types not received.
                Assert.True(Wait.Until(() => HandledMessages.All(t => AnyMessageHandler.Has("Evrania.ContractReceiver", t))),
                    "not received: " + string.Join(", ", HandledMessages.Where(t => !AnyMessageHandler.Has("Evrania.ContractReceiver", t)).Select(t => t.Name)));
                foreach (var type in HandledMessages)
                    Assert.Equal(type.Name + sent[type], type.Name + Dump(AnyMessageHandler.Last("Evrania.ContractReceiver", type), 0));
            }
            finally
            {
                sender.MessageBus.Stop().Wait();
                receiver.MessageBus.Stop().Wait();
            }
        }

        static async Task<string> SendFilled<T>(IMessageSession session)
        {
            string dump = null;
            // The callback fills the instance that is then sent, and dump is taken from it right
            // after filling.
            await session.Send<T>("Evrania.ContractReceiver", m =>
            {
                Fill(m, typeof(T), 0);
                dump = Dump(m, 0);
            });
            return dump;
        }

        static void Fill(object target, Type type, int depth)
        {
            // GetSetMethod(true) includes non-public setters, so private setters are filled too;
            // properties without a setter are skipped.
            foreach (var property in Properties(type).Where(p => p.GetSetMethod(true) != null))
                property.SetValue(target, Sample(property.PropertyType, property.Name, depth + 1));
        }

        /// <summary>
        /// Examples: a string property "Name" gets "Name-value", an int gets 7 and an enum gets the
        /// last value Enum.GetValues returns; simple types are handled at any depth, composite ones
        /// only up to depth 4.
        /// </summary>
        static object Sample(Type type, string name, int depth)
        {
            var underlying = Nullable.GetUnderlyingType(type) ?? type;
            if (underlying == typeof(string)) return name + "-value";
            if (underlying == typeof(bool)) return true;
            if (underlying.IsEnum) return Enum.GetValues(underlying).Cast<object>().Last();
            // Reached only for primitives other than bool, which is handled above; each gets 7
            // converted to its own type.
            if (underlying.IsPrimitive) return Convert.ChangeType(7, underlying);
            // A fixed UTC time, so both sides dump the same instant.
            if (underlying == typeof(DateTime)) return new DateTime(2026, 12, 14, 10, 0, 0, DateTimeKind.Utc);
            if (underlying == typeof(Guid)) return new Guid("11111111-2222-3333-4444-555555555555");
            // Exception properties stay null; Dump renders any exception as "exception".
            if (underlying == typeof(Exception)) return null;
            // An object-typed property gets a string, so it carries as a simple value.
            if (underlying == typeof(object)) return name + "-object";
            // Past depth 4, composite types get null, which ends recursion through
            // self-referencing types.
            if (depth > 4) return null;
            if (underlying.IsGenericType && underlying.GetGenericTypeDefinition() == typeof(Dictionary<,>))
            {
                var dictionary = (IDictionary)Activator.CreateInstance(underlying);
                var arguments = underlying.GetGenericArguments();
                // One entry: for a Dictionary<string,int> property "Tags" the key is
                // Sample(string, "Tags-key") = "Tags-key-value" and the value is 7.
                dictionary.Add(Sample(arguments[0], name + "-key", depth), Sample(arguments[1], name, depth));
                return dictionary;
            }
            // Any other generic enumerable property gets a List<T> with one item, e.g.
            // "Items-item-value" for a string list named "Items".
            if (underlying.IsGenericType && typeof(IEnumerable).IsAssignableFrom(underlying))
            {
                var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(underlying.GetGenericArguments()[0]));
                list.Add(Sample(underlying.GetGenericArguments()[0], name + "-item", depth));
                return list;
            }
            // GetUninitializedObject skips constructors, so types without a parameterless
            // constructor can still be built before Fill sets them.
            var instance = FormatterServices.GetUninitializedObject(underlying);
            Fill(instance, underlying, depth);
            return instance;
        }

        static string Dump(object value, int depth)
        {
            if (value == null) return "null";
            // DateTime values are converted to UTC and written in round-trip format so both sides
            // print them alike.
            if (value is string || value.GetType().IsPrimitive || value is Enum || value is DateTime || value is Guid) return value is DateTime d ? d.ToUniversalTime().ToString("o") : value.ToString();
            if (value is Exception) return "exception";
            if (value is IDictionary dictionary) return "{" + string.Join(",", dictionary.Keys.Cast<object>().Select(k => Dump(k, depth) + ":" + Dump(dictionary[k], depth + 1))) + "}";
            // String is also IEnumerable, so it must be handled above before this branch.
            if (value is IEnumerable items) return "[" + string.Join(",", items.Cast<object>().Select(i => Dump(i, depth + 1))) + "]";
            // Uses the same interface choice as AnyMessageHandler, so sent and received instances
            // list the contract's properties rather than those of their runtime classes.
            var type = value.GetType().GetInterfaces().FirstOrDefault(i => i.Namespace != null && i.Namespace.Contains(".Messages.")) ?? value.GetType();
            return "(" + string.Join(";", Properties(type).Select(p => p.Name + "=" + Dump(p.GetValue(value), depth + 1))) + ")";
        }

        /// <summary>
        /// Public and non-public readable properties without indexers, sorted by name, so Fill and
        /// Dump follow one order whatever order reflection returns.
        /// </summary>
        static IEnumerable<PropertyInfo> Properties(Type type) =>
            type.GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).Where(p => p.GetIndexParameters().Length == 0 && p.GetGetMethod(true) != null).OrderBy(p => p.Name);
    }
}
