/*
 * Encrypts outgoing message payloads with AES under one chosen key and decrypts incoming ones
 * under whichever configured key the message names. The constructor picks the current key from the
 * supplied collection by identifier. Encrypt stamps that identifier and a fresh random IV into the
 * outgoing headers, and Decrypt reads both headers back to choose the key and the IV. Decryption
 * searches the whole collection, so messages sent under an older key still decrypt while that key
 * stays listed. A missing key or a failed decryption is raised as an UnrecoverableException.
 */
namespace Infrastructure.Services.Providers
{
    using System;
    using System.Collections.ObjectModel;
    using System.IO;
    using System.Linq;
    using System.Security.Cryptography;

    using Interfaces;
    using Messages.Entities;
    using NServiceBus.Logging;
    using NServiceBus.Pipeline;

    using Frameworks;
    using Exceptions;

    /// <summary>
    /// Encrypts and decrypts message data with the configured encryption keys.
    /// </summary>
    public class EncryptionProvider : IProvideEncryption
    {
        private static readonly ILog Log = LogManager.GetLogger<EncryptionProvider>();
        /// <summary>
        /// identifier and key are the current key used for encrypting; keys holds every key an
        /// incoming message may name.
        /// </summary>
        private readonly string identifier = null;
        private readonly EncryptionKey key = null;
        private readonly ReadOnlyCollection<EncryptionKey> keys = null;

        /// <summary>
        /// Initializes an instance of <see cref="EncryptionProvider" />.
        /// </summary>
        /// <param name="identifier">The identifier of the currently used encryption key.</param>
        /// <param name="keys">A collection of the available keys.</param>
        public EncryptionProvider(string identifier, ReadOnlyCollection<EncryptionKey> keys)
        {
            Guard.AgainstNullAndEmpty(nameof(identifier), identifier);
            Guard.AgainstNull(nameof(keys), keys);
            Guard.AgainstNullAndEmpty(nameof(keys), keys);

            this.identifier = identifier;
            this.keys = keys;

            if (string.IsNullOrEmpty(identifier))
            {
                Log.Error(
                    "EncryptionProvider - No encryption key identifier configured. Messages with encrypted properties will fail to send. Add an encryption key identifier to the encryption provider configuration.");
            }

            // Identifiers are matched exactly and case sensitively; a missing match fails
            // construction, so Encrypt never runs without a key.
            key = this.keys.FirstOrDefault(k => k.Identifier == identifier);
            if (key == null)
            {
                throw new UnrecoverableException(
                    "EncryptionProvider - No encryption key for given encryption key identifier.");
            }
        }

        /// <summary>
        /// <see cref="IProvideEncryption.Encrypt" />.
        /// </summary>
        public byte[] Encrypt(byte[] value, IOutgoingPhysicalMessageContext context)
        {
            if (string.IsNullOrEmpty(identifier))
            {
                throw new UnrecoverableException("Encrypt - It is required to set the key identifier.");
            }

            // The identifier header lets the receiving Decrypt look up the same key by name.
            context.Headers["NServiceBus.RijndaelKeyIdentifier"] = identifier;
            // Each message gets its own IV, carried in a header beside the key identifier.
            var iv = new byte[16];
            // A cryptographic random generator fills the 16-byte IV, the AES block size, so equal
            // payloads encrypt to different bytes.
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(iv);
            }
            // The IV travels as Base64 text because header values are strings; only the ciphertext
            // is returned, with no IV prepended.
            context.Headers["NServiceBus.RijndaelIV"] = Convert.ToBase64String(iv);
            return Encrypt(value, key, iv);
        }

        /// <summary>
        /// Encrypts a byte array using Crypto Stream.
        /// </summary>
        private byte[] Encrypt(byte[] value, EncryptionKey key, byte[] iv)
        {
            byte[] encrypted = null;
            // AesCryptoServiceProvider defaults to CBC mode with PKCS7 padding, so a 20-byte value
            // encrypts to 32 bytes and an exact multiple of 16 gains a full extra block.
            using (var rijndael = new AesCryptoServiceProvider())
            {
                rijndael.KeySize = 256;
                // Assigning Key resets KeySize to the length of the key itself, so key.Value must
                // be 16, 24 or 32 bytes long.
                rijndael.Key = key.Value;
                rijndael.IV = iv;

                using (var stream = new MemoryStream())
                {
                    using (var encryptor = new CryptoStream(stream, rijndael.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        encryptor.Write(value, 0, value.Length);
                        // Closing the CryptoStream writes the final padded block, which a read
                        // before this point would miss. ToArray still works after the CryptoStream
                        // has closed the MemoryStream.
                        encryptor.Close();
                    }
                    encrypted = stream.ToArray();
                }
            }
            return encrypted;
        }

        /// <summary>
        /// <see cref="IProvideEncryption.Decrypt" />.
        /// </summary>
        public byte[] Decrypt(byte[] encrypted, IIncomingPhysicalMessageContext context)
        {
            string keyIdentifier;
            // Without the identifier no key can be chosen, so the message is rejected as
            // unrecoverable.
            if (!context.MessageHeaders.TryGetValue("NServiceBus.RijndaelKeyIdentifier", out keyIdentifier))
            {
                throw new UnrecoverableException(
                    "Encrypted message has no 'NServiceBus.RijndaelKeyIdentifier' header. Possibility of data corruption. Upgrade endpoints that send message with encrypted properties.");
            }

            // Searches all configured keys, not only the current one.
            var key = keys.FirstOrDefault(k => k.Identifier == keyIdentifier);
            if (key == null)
            {
                throw new UnrecoverableException(
                    "Decryption key not available for key identifier '" + keyIdentifier +
                    "'. Add this key to the encryption provider configuration. Key identifiers are case sensitive.");
            }

            // A message without the IV header was encrypted with the key's own IV.
            string iv;
            context.MessageHeaders.TryGetValue("NServiceBus.RijndaelIV", out iv);

            try
            {
                // The header's Base64 IV is decoded when present; otherwise the key's stored IV is
                // used.
                return Decrypt(encrypted, key, iv == null ? key.IV : Convert.FromBase64String(iv));
            }
            catch (CryptographicException cryptographicException)
            {
                // A wrong key or IV surfaces here, for example as a padding error, and is rethrown
                // as unrecoverable with the original as the inner exception.
                throw new UnrecoverableException("Unable to decrypt property using configured decryption key specified in key identifier header.", cryptographicException);
            }
        }

        /// <summary>
        /// Decrypts a byte array using Crypto Stream.
        /// </summary>
        private byte[] Decrypt(byte[] encrypted, EncryptionKey key, byte[] iv)
        {
            byte[] value = null;
            using (var rijndael = new AesCryptoServiceProvider())
            {
                rijndael.KeySize = 256;
                rijndael.Key = key.Value;
                rijndael.IV = iv;

                using (var stream = new MemoryStream())
                {
                    using (var decryptor = new CryptoStream(stream, rijndael.CreateDecryptor(), CryptoStreamMode.Write))
                    {
                        decryptor.Write(encrypted, 0, encrypted.Length);
                        // Closing checks and strips the PKCS7 padding of the last block, which is
                        // where a wrong key or IV usually raises CryptographicException.
                        decryptor.Close();
                    }
                    value = stream.ToArray();
                }
            }
            return value;
        }
    }
}
