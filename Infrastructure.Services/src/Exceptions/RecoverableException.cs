namespace Infrastructure.Services.Exceptions
{
    using System;

    /// <summary>
    /// A failure after which a task is worth trying again (see DefaultRetryPolicy).
    /// </summary>
    public class RecoverableException : Exception
    {
        public RecoverableException(string message) : base(message)
        {
        }
    }
}
