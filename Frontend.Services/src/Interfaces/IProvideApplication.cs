namespace Frontend.Services.Interfaces
{
    /// <summary>
    /// The running WPF application whose dispatcher the presentation uses.
    /// </summary>
    public interface IProvideApplication
    {
    }
}
