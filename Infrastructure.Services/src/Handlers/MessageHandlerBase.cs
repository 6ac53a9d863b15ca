using Infrastructure.Services.Interfaces;

namespace Infrastructure.Services.Handlers
{
    /// <summary>
    /// Base of a service's NServiceBus message handlers: holds the environment they work in.
    /// </summary>
    public abstract class MessageHandlerBase
    {
        protected MessageHandlerBase(IDefineEnvironment environment)
        {
            Environment = environment;
        }

        public IDefineEnvironment Environment { get; set; }
    }
}
