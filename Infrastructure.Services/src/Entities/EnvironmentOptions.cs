/*
 * Environment switches; by default, process shutdown remains enabled.
 */
namespace Infrastructure.Services.Entities
{
    public class EnvironmentOptions
    {
        public bool DisableProcessShutdown { get; set; } = false;
    }
}
