/*
 * Keeps a per-service key/value store in memory and persists the whole set to one encrypted file
 * in the states directory. The file holds a 4-byte length, then the AES key protected with the
 * Windows data protection API for the current user, then a 12-byte nonce, then AES-GCM ciphertext
 * with a 128-bit tag over a JSON-serialized Hashtable. Load rereads the file and replaces the
 * whole table on each call. Save updates the table and rewrites the entire file with a new nonce.
 * One semaphore serializes both, so the file and the table are never touched concurrently.
 */
namespace Infrastructure.Services.Providers
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Runtime.Serialization.Json;
    using System.Security.AccessControl;
    using System.Security.Cryptography;
    using System.Security.Principal;
    using System.Threading;

    using Interfaces;
    using NServiceBus.Logging;
    using Org.BouncyCastle.Crypto;
    using Org.BouncyCastle.Crypto.Fips;
    using Org.BouncyCastle.Security;

    using Frameworks;

    public class RepositoryProvider : IProvideRepository
    {
        /// <summary>
        /// Shared by Load and Save; replaced as a whole each time Load reads the file successfully.
        /// </summary>
        private Hashtable Entries { get; set; } = new Hashtable();

        /// <summary>
        /// A count of one makes this a non-reentrant mutex, so code that already holds it must not
        /// call Load.
        /// </summary>
        private readonly SemaphoreSlim lck = new SemaphoreSlim(1);

        public RepositoryProvider(string service)
        {
            DirectoryInfo states = Directory.CreateDirectory(Constants.StatesDirectory);
            // For a service named orders, the path is the states directory plus orders.state2;
            // creating a directory that already exists does nothing.
            Repository = Path.Combine(states.FullName, service + ".state2");
        }

        private string Repository { get; set; }

        /// <summary>
        /// Null until a key is read from the file or generated; Save treats null as meaning the
        /// file has not been read yet.
        /// </summary>
        private byte[] KeyValue { get; set; }

        private static ILog Log
        {
            get
            {
                return LogManager.GetLogger<RepositoryProvider>();
            }
        }

        /// <summary>The types of the kept entries, which the serializer must know.</summary>
        private IEnumerable<Type> EntryTypes()
        {
            // DataContractJsonSerializer can only read or write object values whose types it was
            // given, so the types of the current values are passed as known types.
            return Entries.Values.Cast<object>().Select(v => v.GetType());
        }

        public T Load<T>(string key)
        {
            // No file means nothing has been saved yet; KeyValue stays null, so the next Save
            // creates a new key.
            if (!File.Exists(Repository))
            {
                return default(T);
            }

            lck.Wait();

            // Read from repository.
            try
            {
                using (var source = new FileStream(Repository, FileMode.Open, FileAccess.Read))
                {
                    byte[] nonce = new byte[12];
                    // The key is kept protected for the service's account, after its length; a file
                    // written before then starts with the key itself.
                    var length = new byte[4];
                    source.Read(length, 0, 4);
                    // The stored length is clamped to what the file can hold: a field of 2,000,000
                    // in a 100-byte file reads 96 bytes, and a negative field reads none.
                    var protectedKey = new byte[Math.Max(0, Math.Min(BitConverter.ToInt32(length, 0), (int)source.Length - 4))];
                    source.Read(protectedKey, 0, protectedKey.Length);
                    try
                    {
                        // Protection is tied to the current user account, so another account
                        // cannot unprotect the key and ends up in the catch below.
                        KeyValue = ProtectedData.Unprotect(protectedKey, null, DataProtectionScope.CurrentUser);
                    }
                    catch (CryptographicException)
                    {
                        // Rewinding lets the first 32 bytes be read as a raw 256-bit key, with the
                        // nonce directly after it.
                        source.Position = 0;
                        KeyValue = new byte[32];
                        source.Read(KeyValue, 0, 32);
                    }
                    // The nonce is read right after the key, which leaves the stream positioned at
                    // the ciphertext for the decryptor.
                    source.Read(nonce, 0, 12);
                    var builder = CryptoServicesRegistrar.CreateService<IAeadBlockCipherService>(new FipsAes.Key(KeyValue))
                                                         .CreateAeadDecryptorBuilder(FipsAes.Gcm.WithIV(nonce).WithMacSize(128));
                    using (var cipherStream = builder.BuildCipher(source).Stream)
                    {
                        // Adding T lets a value of the requested type be deserialized even when no
                        // entry of that type is in memory yet.
                        DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(Hashtable), EntryTypes().Concat(new[] { typeof(T) }).Distinct());
                        Entries = (Hashtable)ser.ReadObject(cipherStream);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any read failure, including a wrong key, is logged and returns the default;
                // Entries is assigned only after a successful read, so it keeps what it held
                // before.
                Log.Error("Load - Failed to load from the repository. " + ex.Message, ex);
                return default(T);
            }
            finally
            {
                lck.Release();
            }

            // The lookup runs on the freshly loaded table after the lock is released; a missing
            // key returns the default, for example null for reference types.
            if (!Entries.ContainsKey(key))
            {
                return default(T);
            }

            return (T)Entries[key];
        }

        public void Save<T>(string key, T content)
        {
            // Until the file has been read, its entries are read first so that they are kept.
            if (KeyValue == null)
            {
                // Load takes the semaphore itself, so it has to run before the Wait below; calling
                // it while holding the semaphore would block forever.
                Load<T>(key);
            }

            // Held across both the in-memory update and the file write, so concurrent Saves cannot
            // interleave.
            lck.Wait();

            // Save in Memory.
            if (Entries.ContainsKey(key))
            {
                // A duplicate key replaces the earlier value; a new key is added.
                Entries[key] = content;
            }
            else
            {
                Entries.Add(key, content);
            }

            // Save to file.
            try
            {
                // Still null only when no key could be obtained from the file, so a fresh 256-bit
                // key is generated here and reused for later writes.
                if (KeyValue == null)
                {
                    var keyGenerator = CryptoServicesRegistrar.CreateGenerator(FipsAes.KeyGen256, new SecureRandom());
                    KeyValue = keyGenerator.GenerateKey().GetKeyBytes();
                }

                var nonce = new byte[12];
                // A new random nonce for each write avoids reusing a GCM nonce under the same key.
                new SecureRandom().NextBytes(nonce);
                var builder = CryptoServicesRegistrar.CreateService<IAeadBlockCipherService>(new FipsAes.Key(KeyValue))
                                                     .CreateAeadEncryptorBuilder(FipsAes.Gcm.WithIV(nonce).WithMacSize(128));

                FileSecurity fileSecurity = new FileSecurity();
                // Where the accounts cannot be mapped (no Windows accounts under Mono), the file
                // keeps the permissions of its folder.
                try
                {
                    // The current account gets read and write rights and Administrators get full
                    // control; no other account receives an explicit rule.
                    fileSecurity.AddAccessRule(new FileSystemAccessRule(WindowsIdentity.GetCurrent().Name, FileSystemRights.Read | FileSystemRights.Write | FileSystemRights.AppendData | FileSystemRights.ReadExtendedAttributes | FileSystemRights.WriteExtendedAttributes | FileSystemRights.ReadAttributes | FileSystemRights.WriteAttributes | FileSystemRights.ReadPermissions, AccessControlType.Allow));
                    fileSecurity.AddAccessRule(new FileSystemAccessRule("Administrators", FileSystemRights.FullControl, AccessControlType.Allow));
                }
                catch (IdentityNotMappedException)
                {
                }

                // FileMode.Create truncates the file, so the whole table is rewritten each time;
                // FileShare.None blocks other opens during the write.
                using (var destination = new FileStream(Repository, FileMode.Create, FileSystemRights.Write, FileShare.None, 4096, FileOptions.None, fileSecurity))
                {
                    // The key is protected again on every write, producing the length-prefixed
                    // layout that the main Load path expects.
                    var protectedKey = ProtectedData.Protect(KeyValue, null, DataProtectionScope.CurrentUser);
                    destination.Write(BitConverter.GetBytes(protectedKey.Length), 0, 4);
                    destination.Write(protectedKey, 0, protectedKey.Length);
                    destination.Write(nonce, 0, nonce.Length);
                    using (var cipherStream = builder.BuildCipher(destination).Stream)
                    {
                        // Every entry's type is known to the serializer, not only this one's.
                        DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(Hashtable), EntryTypes().Distinct());
                        ser.WriteObject(cipherStream, Entries);
                    }
                }
            }
            catch (Exception ex)
            {
                // Write failures are only logged; the in-memory table still holds the new value.
                Log.Error("Save - Failed to save from the repository. " + ex.Message, ex);
            }
            finally
            {
                lck.Release();
            }
        }
    }
}
