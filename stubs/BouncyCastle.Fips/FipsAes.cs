// Stand-in for the BouncyCastle FIPS API (not served): the members RepositoryProvider calls,
// handing the AES key generation and AES-GCM streams on to Portable.BouncyCastle.
using System.IO;
using Org.BouncyCastle.Crypto.Fips;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.IO;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace Org.BouncyCastle.Crypto.Fips
{
    public static class FipsAes
    {
        public static readonly KeyGenerationParameters KeyGen256 = new KeyGenerationParameters(256);

        public static readonly AuthenticationParameters Gcm = new AuthenticationParameters(null, 128);

        public class Key
        {
            private readonly byte[] keyBytes;

            public Key(byte[] keyBytes)
            {
                this.keyBytes = keyBytes;
            }

            public byte[] GetKeyBytes() => keyBytes;
        }

        public class KeyGenerationParameters
        {
            public KeyGenerationParameters(int size)
            {
                Size = size;
            }

            public int Size { get; }
        }

        public class KeyGenerator
        {
            private readonly KeyGenerationParameters parameters;
            private readonly SecureRandom random;

            public KeyGenerator(KeyGenerationParameters parameters, SecureRandom random)
            {
                this.parameters = parameters;
                this.random = random;
            }

            public Key GenerateKey()
            {
                var bytes = new byte[parameters.Size / 8];
                random.NextBytes(bytes);
                return new Key(bytes);
            }
        }

        public class AuthenticationParameters
        {
            public AuthenticationParameters(byte[] iv, int macSize)
            {
                IV = iv;
                MacSize = macSize;
            }

            public byte[] IV { get; }

            public int MacSize { get; }

            public AuthenticationParameters WithIV(byte[] iv) => new AuthenticationParameters(iv, MacSize);

            public AuthenticationParameters WithMacSize(int macSize) => new AuthenticationParameters(IV, macSize);
        }
    }
}

namespace Org.BouncyCastle.Crypto
{
    public interface IAeadBlockCipherService
    {
        ICipherBuilder CreateAeadEncryptorBuilder(FipsAes.AuthenticationParameters parameters);

        ICipherBuilder CreateAeadDecryptorBuilder(FipsAes.AuthenticationParameters parameters);
    }

    public interface ICipherBuilder
    {
        ICipher BuildCipher(Stream stream);
    }

    public interface ICipher
    {
        Stream Stream { get; }
    }

    public static class CryptoServicesRegistrar
    {
        public static T CreateService<T>(FipsAes.Key key) where T : class => new AesGcmService(key) as T;

        public static FipsAes.KeyGenerator CreateGenerator(FipsAes.KeyGenerationParameters parameters, SecureRandom random) => new FipsAes.KeyGenerator(parameters, random);

        private class AesGcmService : IAeadBlockCipherService
        {
            private readonly FipsAes.Key key;

            public AesGcmService(FipsAes.Key key)
            {
                this.key = key;
            }

            public ICipherBuilder CreateAeadEncryptorBuilder(FipsAes.AuthenticationParameters parameters) => new GcmBuilder(key, parameters, true);

            public ICipherBuilder CreateAeadDecryptorBuilder(FipsAes.AuthenticationParameters parameters) => new GcmBuilder(key, parameters, false);
        }

        private class GcmBuilder : ICipherBuilder, ICipher
        {
            private readonly FipsAes.Key key;
            private readonly FipsAes.AuthenticationParameters parameters;
            private readonly bool encrypt;

            public GcmBuilder(FipsAes.Key key, FipsAes.AuthenticationParameters parameters, bool encrypt)
            {
                this.key = key;
                this.parameters = parameters;
                this.encrypt = encrypt;
            }

            public Stream Stream { get; private set; }

            /// <summary>
            /// This object is both the builder and the cipher, so each call re-initialises it and
            /// returns it again, and a second call replaces the Stream the first caller holds. The
            /// FIPS library returns a separate cipher for each call.
            /// </summary>
            public ICipher BuildCipher(Stream stream)
            {
                var cipher = new BufferedAeadBlockCipher(new GcmBlockCipher(new AesEngine()));
                cipher.Init(encrypt, new AeadParameters(new KeyParameter(key.GetKeyBytes()), parameters.MacSize, parameters.IV));
                Stream = encrypt ? new CipherStream(stream, null, cipher) : new CipherStream(stream, cipher, null);
                return this;
            }
        }
    }
}
