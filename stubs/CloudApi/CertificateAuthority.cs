// Part of the cloud API stand-in: its certificate authority. A root and an issuing authority are
// made on first start and kept in CloudApi.Received/; the root is added to this machine's trusted
// root store, where the agent looks for its authorities. Endpoint certificates are issued for the
// public key the agent posts, signed by the issuing authority.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.X509.Extension;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using BcCertificate = Org.BouncyCastle.X509.X509Certificate;
using X509Extension = Org.BouncyCastle.Asn1.X509.X509Extension;
using Org.BouncyCastle.X509;

namespace CloudApi
{
    internal class CertificateAuthority
    {
        private const string RootSubject = "C=GB, O=Evrania Services Ltd, CN=Evrania Root Certificate Authority";
        private const string IssuerSubject = "C=GB, O=Evrania Services Ltd, CN=Evrania Endpoint Issuing Authority";

        private readonly SecureRandom random = new SecureRandom();
        private readonly AsymmetricCipherKeyPair issuerKey;
        private readonly BcCertificate issuer;

        public CertificateAuthority(string folder)
        {
            Directory.CreateDirectory(folder);
            var (rootKey, root) = LoadOrCreate(Path.Combine(folder, "root-ca.pem"), RootSubject, null, null);
            (issuerKey, issuer) = LoadOrCreate(Path.Combine(folder, "issuing-ca.pem"), IssuerSubject, rootKey, root);
            Trust(root);
        }

        public string IssuerPem => ToPem(issuer);

        /// <summary>An endpoint certificate for the posted public key, with the account code, device id and version extensions.</summary>
        public BcCertificate Issue(string publicKeyPem, string accountCode, string deviceId, int version, DateTime notAfter)
        {
            var publicKey = (AsymmetricKeyParameter)new PemReader(new StringReader(publicKeyPem)).ReadObject();

            // The agent reads these extensions' values as plain ASCII, so each value is the text
            // itself rather than a DER-encoded string.
            var extensions = new Dictionary<DerObjectIdentifier, X509Extension>
            {
                [new DerObjectIdentifier("2.5.29.980")] = new X509Extension(false, new DerOctetString(Encoding.ASCII.GetBytes(accountCode))),
                [new DerObjectIdentifier("2.5.29.982")] = new X509Extension(false, new DerOctetString(Encoding.ASCII.GetBytes(deviceId ?? string.Empty))),
                [new DerObjectIdentifier("2.5.29.984")] = new X509Extension(false, new DerOctetString(Encoding.ASCII.GetBytes(version.ToString())))
            };

            var signer = new Asn1SignatureFactory("SHA256WITHRSA", issuerKey.Private, random);
            var tbs = new V3TbsCertificateGenerator();
            tbs.SetSerialNumber(new DerInteger(new BigInteger(64, random)));
            tbs.SetIssuer(issuer.SubjectDN);
            tbs.SetSubject(new X509Name($"O=Evrania Services Ltd, CN={deviceId}"));
            tbs.SetStartDate(new Time(DateTime.UtcNow.AddMinutes(-5)));
            tbs.SetEndDate(new Time(notAfter));
            tbs.SetSubjectPublicKeyInfo(SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(publicKey));
            tbs.SetSignature((AlgorithmIdentifier)signer.AlgorithmDetails);
            tbs.SetExtensions(new X509Extensions(extensions));
            var certificate = tbs.GenerateTbsCertificate();

            var calculator = signer.CreateCalculator();
            var encoded = certificate.GetDerEncoded();
            calculator.Stream.Write(encoded, 0, encoded.Length);
            calculator.Stream.Dispose();
            var signature = ((IBlockResult)calculator.GetResult()).Collect();

            return new BcCertificate(new X509CertificateStructure(certificate, (AlgorithmIdentifier)signer.AlgorithmDetails, new DerBitString(signature)));
        }

        public static string ToPem(object value)
        {
            using (var writer = new StringWriter())
            {
                var pem = new PemWriter(writer);
                pem.WriteObject(value);
                pem.Writer.Flush();
                return writer.ToString().Replace("\r\n", "\n");
            }
        }

        private (AsymmetricCipherKeyPair, BcCertificate) LoadOrCreate(string file, string subject, AsymmetricCipherKeyPair signerKey, BcCertificate signer)
        {
            if (File.Exists(file))
            {
                var reader = new PemReader(new StreamReader(file));
                var certificate = (BcCertificate)reader.ReadObject();
                var key = (AsymmetricCipherKeyPair)reader.ReadObject();
                reader.Reader.Dispose();
                return (key, certificate);
            }

            var keyGenerator = new RsaKeyPairGenerator();
            keyGenerator.Init(new KeyGenerationParameters(random, 2048));
            var pair = keyGenerator.GenerateKeyPair();

            var generator = new X509V3CertificateGenerator();
            generator.SetSerialNumber(new BigInteger(64, random));
            generator.SetIssuerDN(signer?.SubjectDN ?? new X509Name(subject));
            generator.SetSubjectDN(new X509Name(subject));
            generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            generator.SetNotAfter(DateTime.UtcNow.AddYears(10));
            generator.SetPublicKey(pair.Public);
            generator.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(true));
            generator.AddExtension(X509Extensions.KeyUsage, true, new KeyUsage(KeyUsage.KeyCertSign | KeyUsage.CrlSign | KeyUsage.DigitalSignature));
            var made = generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", (signerKey ?? pair).Private, random));

            File.WriteAllText(file, ToPem(made) + ToPem(pair));
            return (pair, made);
        }

        /// <summary>
        /// Adds the root to the machine's trusted roots, as the agent's installer would: to the
        /// store X509Store reads, and, under the OpenSSL subject-hash name, to the one Mono's
        /// certificate checks read (/usr/share/.mono/new-certs/Trust).
        /// </summary>
        private static void Trust(BcCertificate root)
        {
            try
            {
                var certificate = new X509Certificate2(root.GetEncoded());
                var store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadWrite);
                if (store.Certificates.Find(X509FindType.FindByThumbprint, certificate.Thumbprint, false).Count == 0)
                    store.Add(certificate);
                store.Close();

                var pem = Path.GetTempFileName();
                File.WriteAllText(pem, ToPem(root));
                var openssl = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("openssl", $"x509 -hash -noout -in {pem}") { RedirectStandardOutput = true, UseShellExecute = false });
                var hash = openssl.StandardOutput.ReadToEnd().Trim();
                openssl.WaitForExit();
                var trusted = "/usr/share/.mono/new-certs/Trust";
                if (Directory.Exists(trusted) && hash.Length == 8)
                    File.WriteAllText(Path.Combine(trusted, hash + ".0"), ToPem(root));
                File.Delete(pem);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"The root authority could not be added to the trusted roots: {ex.Message}");
            }
        }
    }
}
