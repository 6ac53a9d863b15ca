/*
 * Checks the repository, caching and encryption providers against real state files. A cached value
 * must be written through to the service's state file, a save must merge with entries already on
 * disk, and a file altered by one bit must not load. The encryption provider must refuse an
 * identifier it has no key for. Each test uses a GUID-suffixed service name so its state file is
 * its own.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Runtime.Serialization;
using Infrastructure.Messages.Entities;
using Infrastructure.Services.Exceptions;
using Infrastructure.Services.Frameworks;
using Infrastructure.Services.Providers;
using Xunit;

namespace Backend.Tests.Infrastructure
{
    public class ProviderTests
    {
        [DataContract]
        public class Sample
        {
            [DataMember]
            public string Name { get; set; }
        }

        [Fact]
        public void A_cached_value_is_kept_in_the_state_file_across_new_providers()
        {
            // The "N" format gives 32 hex digits without dashes, making a new state file per run.
            var service = "Evrania.Cache" + Guid.NewGuid().ToString("N");
            new CachingProvider(new RepositoryProvider(service)).Set("SampleData", new Sample { Name = "kept" });

            // The state file is the service name plus ".state2" in Constants.StatesDirectory.
            Assert.True(File.Exists(Path.Combine(Constants.StatesDirectory, service + ".state2")));
            // Saved as "SampleData" and loaded as "sampledata", so this passes only if key lookup
            // ignores case.
            Assert.Equal("kept", new RepositoryProvider(service).Load<Sample>("sampledata").Name);
        }

        [DataContract]
        public class Other
        {
            [DataMember]
            public int Count { get; set; }
        }

        [Fact]
        public void A_save_keeps_the_entries_already_in_the_state_file_whatever_their_type()
        {
            var service = "Evrania.Kept" + Guid.NewGuid().ToString("N");
            new RepositoryProvider(service).Save("first", new Sample { Name = "kept" });

            // A new provider saves before it has loaded anything, then a value of another type.
            var provider = new RepositoryProvider(service);
            provider.Save("second", new Sample { Name = "second" });
            provider.Save("count", new Other { Count = 2 });

            // "first" was written by another provider instance, so it survives only if saving
            // merges with the file instead of replacing it.
            Assert.Equal("kept", provider.Load<Sample>("first").Name);
            // A value of a different type in the same file must load alongside the others.
            Assert.Equal(2, provider.Load<Other>("count").Count);
        }

        [Fact]
        public void A_state_file_changed_on_disk_is_not_loaded()
        {
            var service = "Evrania.Tampered" + Guid.NewGuid().ToString("N");
            new RepositoryProvider(service).Save("key", new Sample { Name = "kept" });
            var file = Path.Combine(Constants.StatesDirectory, service + ".state2");
            var bytes = File.ReadAllBytes(file);
            // Flips the lowest bit of the last byte; the load must then return null rather than
            // the stored value.
            bytes[bytes.Length - 1] ^= 1;
            File.WriteAllBytes(file, bytes);

            Assert.Null(new RepositoryProvider(service).Load<Sample>("key"));
        }

        [Fact]
        public void Encryption_refuses_a_missing_key_and_a_message_keyed_by_an_unknown_identifier()
        {
            var key = new EncryptionKey("k1", new byte[32], new byte[16]);
            var keys = new ReadOnlyCollection<EncryptionKey>(new[] { key });

            // "other" matches no key in the collection, whose only identifier is "k1".
            Assert.Throws<UnrecoverableException>(() => new EncryptionProvider("other", keys));
            Assert.Throws<ArgumentNullException>(() => new EncryptionProvider("", keys));
        }
    }
}
