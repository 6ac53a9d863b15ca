using Api.Services.Entities;
using System.Collections.Generic;

namespace Api.Services.Interfaces
{
    /// <summary>
    /// Provides an interface for certification functionality.
    /// </summary>
    public interface IProvideCertification
    {
        /// <summary>
        /// Gets certification authority chain.
        /// </summary>
        /// <returns>Authority chain as list of public keys</returns>
        List<string> GetAuthority();

        /// <summary>
        /// Generates a key pair using password as passphrase.
        /// </summary>
        /// <returns>Key pair</returns>
        KeyPairInfo GenerateKeyPair();
    }
}
