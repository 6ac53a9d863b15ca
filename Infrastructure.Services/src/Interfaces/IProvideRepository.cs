/*
 * Declares loading and saving content of a chosen type under a string key.
 */
namespace Infrastructure.Services.Interfaces
{
    public interface IProvideRepository
    {
        T Load<T>(string key);

        void Save<T>(string key, T content);
    }
}
