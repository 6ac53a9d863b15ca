using System;

namespace Evrania.Services.Windows.Interfaces.Data.Authentication
{
    using System.Runtime.Serialization;

    /// <summary>
    /// Represents data required for single-sign-on authentication process.
    /// </summary>
    [DataContract]
    public class SingleSignOnData
    {
        /// <summary>
        /// Initializes a new instance of the SingleSignOnData class.
        /// </summary>
        /// <param name="idpUrl">The identity provider URL.</param>
        /// <param name="expectedRedirect">The expeted redirect.</param>
        public SingleSignOnData(string idpUrl, string expectedRedirect)
        {
            // Both values are required, so an instance never holds a blank URL.
            if (string.IsNullOrWhiteSpace(idpUrl))
                throw new ArgumentException("IDP Url cannot be null or empty", "idpUrl");

            if (string.IsNullOrWhiteSpace(expectedRedirect))
                throw new ArgumentException("Expected redirect cannot be null or empty", "expectedRedirect");

            // The setters are private, so the values can change only through this constructor or
            // deserialization.
            IdpUrl = idpUrl;
            ExpectedRedirect = expectedRedirect;
        }

        /// <summary>
        /// Gets or sets the identity provider URL.
        /// </summary>
        [DataMember]
        public string IdpUrl { get; private set; }

        /// <summary>
        /// Gets or sets the expected redirect.
        /// </summary>
        [DataMember]
        public string ExpectedRedirect { get; private set; }

        /// <summary>
        /// Displays the content of the SingleSignOnData as string.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // Both URLs appear verbatim in the output, so any query strings they carry end up
            // wherever this string is logged.
            return string.Format("IdpUrl: {0}, Expected Redirect: {1}",
                IdpUrl,
                ExpectedRedirect);
        }
    }
}
