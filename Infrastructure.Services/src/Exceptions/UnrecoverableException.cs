namespace Infrastructure.Services.Exceptions
{
    using System;

    /// <summary>
    /// A failure that trying again will not mend.
    /// </summary>
    public class UnrecoverableException : Exception
    {
        public UnrecoverableException(string message) : base(message)
        {
        }

        public UnrecoverableException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
