namespace Infrastructure.Services.Interfaces
{
    /// <summary>
    /// Context handed to an <see cref="IHandleCommands{T}"/> handler.
    /// </summary>
    public interface ICommandHandlerContext
    {
    }
}
