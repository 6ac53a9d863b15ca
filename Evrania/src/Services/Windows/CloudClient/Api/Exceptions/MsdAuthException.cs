/*
 * Authentication exception whose message constructor is protected, so only subclasses create it
 * directly; the public constructor serves runtime deserialization.
 */
using System;
using System.Runtime.Serialization;
using System.Security.Authentication;

namespace Evrania.Services.Windows.CloudClient.Api.Exceptions
{
    [Serializable]
    public class MsdAuthException : AuthenticationException
    {
        protected MsdAuthException(string message) : base(message)
        {
        }

        public MsdAuthException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
