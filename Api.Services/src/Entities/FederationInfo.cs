/*
 * Carries the provider and redirect URLs of a federated sign-in, or the exception that stopped it.
 */
using System;


namespace Api.Services.Entities
{
    public class FederationInfo
    {
        #region Constructors...
        public FederationInfo(String providerUrl, String redirectUrl)
        {
            ProviderUrl = providerUrl;
            RedirectUrl = redirectUrl;
        }


        /// <summary>
        /// Only Exception is set here; both URLs stay null.
        /// </summary>
        public FederationInfo(Exception exception) => Exception = exception;
        #endregion


        #region Properties...
        public String ProviderUrl { get; set; }

        public String RedirectUrl { get; set; }

        public Exception Exception { get; set; }
        #endregion
    }
}
