/*
 * Rewrites the enclosed message types header of incoming transport messages. When that header
 * names JObject and the message also carries an Evrania.EnclosedMessageTypes header, the second
 * header's value replaces it, so the named type is used instead.
 */
using NServiceBus;
using NServiceBus.MessageMutator;
using System;
using System.Threading.Tasks;

namespace Infrastructure.Services.Features.Scripting
{
    public class ScriptingMessageMutator : IMutateIncomingTransportMessages
    {
        public Task MutateIncoming(MutateIncomingTransportMessageContext context)
        {
            var headers = context.Headers;

            if (!headers.TryGetValue(Headers.EnclosedMessageTypes, out var typeString))
            {
                return Task.FromResult(0);
            }

            // This is a substring match, so any type string that contains JObject qualifies. In
            // every case that returns early, the headers are left untouched.
            if (!typeString.Contains("JObject"))
            {
                return Task.FromResult(0);
            }

            if (!headers.TryGetValue("Evrania.EnclosedMessageTypes", out var typeToken))
            {
                return Task.FromResult(0);
            }

            // The throw is reached only when the Evrania header exists but its value is null.
            headers[Headers.EnclosedMessageTypes] = typeToken ?? throw new Exception($"Could not determine type: {typeToken} in {typeString}");

            return Task.FromResult(0);
        }
    }
}
