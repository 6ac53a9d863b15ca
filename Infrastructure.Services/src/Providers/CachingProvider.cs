namespace Infrastructure.Services.Providers
{
    using System;
    using System.Runtime.Caching;
    using Interfaces;
    using NServiceBus.Logging;

    /// <summary>
    /// Two-level cache: memory first, then the repository, with keys lowercased so "Key" and "key"
    /// name the same entry.
    /// </summary>
    public class CachingProvider : IProvideCaching
    {
        public CachingProvider(IProvideRepository repositoryProvider)
        {
            RepositoryProvider = repositoryProvider;
        }

        private IProvideRepository RepositoryProvider { get; set; }

        private static ILog Log
        {
            get { return LogManager.GetLogger<CachingProvider>(); }
        }

        /// <summary>
        /// Load an entry from the memory cache, else from the state repository.
        /// </summary>
        /// <typeparam name="T">The type of entry.</typeparam>
        /// <param name="key">Key to search in the memory cache.</param>
        /// <returns>The found entry, else, the default value.</returns>
        public T Get<T>(string key)
        {
            // A null key throws here, before either store is touched.
            key = FormatKey(key);
            if (MemoryCache.Default.Contains(key))
            {
                return (T)MemoryCache.Default.Get(key);
            }
            var result = RepositoryProvider.Load<T>(key);
            // A missing entry is not cached, so each lookup for it goes back to the repository.
            if (ReferenceEquals(result, null))
            {
                return default(T);
            }

            // A CacheItemPolicy with nothing set never expires, so entries stay until the memory
            // cache evicts them.
            MemoryCache.Default.Set(key, result, new MemoryCacheItemPolicy());
            return result;
        }

        /// <summary>
        /// Saves an entry to the state repository and the memory cache.
        /// </summary>
        /// <typeparam name="T">The type of entry.</typeparam>
        /// <param name="key">Key to save this entry.</param>
        /// <param name="value">The data to save.</param>
        public void Set<T>(string key, T value)
        {
            key = FormatKey(key);
            // The repository is written before the memory cache.
            RepositoryProvider.Save<T>(key, value);
            MemoryCache.Default.Set(key, value, new MemoryCacheItemPolicy());
        }

        private string FormatKey(string key)
        {
            return key.ToLower();
        }

        /// <summary>
        /// Memory cache configuration for the service.
        /// </summary>
        private class MemoryCacheItemPolicy : CacheItemPolicy
        {
            public MemoryCacheItemPolicy()
            {
            }
        }
    }
}
