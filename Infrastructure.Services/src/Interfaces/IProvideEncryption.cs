/*
 * Declares byte-level encryption of outgoing message bodies and decryption of incoming ones, each
 * given that message's pipeline context.
 */
using NServiceBus.Pipeline;

namespace Infrastructure.Services.Interfaces
{
    public interface IProvideEncryption
    {
        byte[] Encrypt(byte[] value, IOutgoingPhysicalMessageContext context);

        byte[] Decrypt(byte[] encrypted, IIncomingPhysicalMessageContext context);
    }
}
