using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Api.Services.Entities;
using Api.Services.Interfaces;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;

namespace Api.Services.Frameworks.Certification
{
    /// <summary>
    /// Makes the key pair an endpoint certificate is requested for, and reads the cloud's
    /// authority certificates from the machine's root store, all as PEM text.
    /// </summary>
    public class CertificationProvider : IProvideCertification
    {
        public List<string> GetAuthority()
        {
            return new CertificationStore().GetAuthority().Select(certificate => ToPem(DotNetUtilities.FromX509Certificate(certificate))).ToList();
        }

        /// <summary>A 2048-bit RSA key pair: the public key as "PUBLIC KEY" PEM, the private key as "RSA PRIVATE KEY" PEM.</summary>
        public KeyPairInfo GenerateKeyPair()
        {
            var generator = new RsaKeyPairGenerator();
            generator.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
            var pair = generator.GenerateKeyPair();

            return new KeyPairInfo
            {
                Public = ToPem(pair.Public),
                Private = ToPem(pair)
            };
        }

        private static string ToPem(object value)
        {
            using (var writer = new StringWriter())
            {
                var pem = new PemWriter(writer);
                pem.WriteObject(value);
                pem.Writer.Flush();
                return writer.ToString().Replace("\r\n", "\n");
            }
        }
    }
}
