/*
 * Adds two pipeline behaviors to an NServiceBus endpoint. One passes each outgoing physical
 * message body through the provider's Encrypt, and the other passes each incoming body through
 * Decrypt. Both do this before calling the rest of the pipeline. Both behaviors hold the single
 * provider instance given to EnableEncryption.
 */
using System;
using System.Threading.Tasks;
using Infrastructure.Services.Interfaces;
using NServiceBus;
using NServiceBus.Pipeline;

namespace Infrastructure.Services.Features.Encryption
{
    /// <summary>
    /// Encrypts the whole body of every outgoing message and decrypts every incoming one through
    /// the given encryption provider.
    /// </summary>
    public static class EncryptionConfigurationExtensions
    {
        public static void EnableEncryption(this EndpointConfiguration configuration, IProvideEncryption encryptionProvider)
        {
            configuration.Pipeline.Register(new EncryptBehavior(encryptionProvider), "Encrypts the outgoing message body.");
            configuration.Pipeline.Register(new DecryptBehavior(encryptionProvider), "Decrypts the incoming message body.");
        }

        private class EncryptBehavior : Behavior<IOutgoingPhysicalMessageContext>
        {
            private readonly IProvideEncryption provider;

            public EncryptBehavior(IProvideEncryption provider)
            {
                this.provider = provider;
            }

            public override Task Invoke(IOutgoingPhysicalMessageContext context, Func<Task> next)
            {
                // The body is replaced before next runs, so later stages see only the encrypted
                // bytes. The message context goes to the provider along with the body.
                context.UpdateMessage(provider.Encrypt(context.Body, context));
                return next();
            }
        }

        private class DecryptBehavior : Behavior<IIncomingPhysicalMessageContext>
        {
            private readonly IProvideEncryption provider;

            public DecryptBehavior(IProvideEncryption provider)
            {
                this.provider = provider;
            }

            public override Task Invoke(IIncomingPhysicalMessageContext context, Func<Task> next)
            {
                // Decrypting before next means the stages after this one, including
                // deserialization, receive the plain body.
                context.UpdateMessage(provider.Decrypt(context.Message.Body, context));
                return next();
            }
        }
    }
}
