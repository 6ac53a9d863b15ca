/*
 * Declares a store that keeps a value of any type under a string key and returns it by that key.
 */
namespace Infrastructure.Services.Interfaces
{
    public interface IProvideCaching
    {
        T Get<T>(string key);

        void Set<T>(string key, T value);
    }
}
