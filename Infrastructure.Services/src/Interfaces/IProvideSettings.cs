/*
 * Declares settings that are initialised for a service assembly name and then read by key, with a
 * default.
 */
namespace Infrastructure.Services.Interfaces
{
    public interface IProvideSettings
    {
        void Initialise(string serviceAssemblyFileName);

        T Get<T>(string key, T defaultValue = default);
    }
}
