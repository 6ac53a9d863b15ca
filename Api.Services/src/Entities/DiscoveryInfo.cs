/*
 * Reports the result of a discovery step. It holds either a region code and URI, optionally with
 * the email address and the allowed login methods, or an exception.
 */
using System;
using System.Collections.Generic;


namespace Api.Services.Entities
{
    public class DiscoveryInfo
    {
        #region Constructors...
        public DiscoveryInfo(String regionCode, String regionUri, String emailAddress, List<LoginMethods> methods)
        {
            RegionCode = regionCode;
            RegionUri = regionUri;
            EmailAddress = emailAddress;
            Methods = methods;
        }


        /// <summary>
        /// With this overload, EmailAddress and Methods stay null.
        /// </summary>
        public DiscoveryInfo(String regionCode, String regionUri)
        {
            RegionCode = regionCode;
            RegionUri = regionUri;
        }


        /// <summary>
        /// Only Exception is set here, so callers can recognise a failure by a non-null Exception.
        /// </summary>
        public DiscoveryInfo(Exception exception) => Exception = exception;
        #endregion


        #region Public Properties...
        public String RegionCode { get; set; }

        public String RegionUri { get; set; }

        public String EmailAddress { get; set; }

        public List<LoginMethods> Methods { get; set; }

        public Exception Exception { get; set; }
        #endregion
    }
}
