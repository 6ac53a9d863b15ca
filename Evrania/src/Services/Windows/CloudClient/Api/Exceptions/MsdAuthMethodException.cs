using System;
using Evrania.Services.Windows.Interfaces.Data.Authentication;

namespace Evrania.Services.Windows.CloudClient.Api.Exceptions
{
    /// <summary>
    /// A sign-in with one method failed; Method says which and how.
    /// </summary>
    [Serializable]
    public class MsdAuthMethodException : MsdAuthException
    {
        public MsdAuthMethodException(AuthMethod method, string message) : base(message)
        {
            Method = method;
        }

        public AuthMethod Method { get; private set; }
    }
}
