/*
 * Immutable pair of a retry count and a timeout value, with one shared Default instance.
 */
namespace Api.Services.Entities
{
    public class ResiliencePolicies
    {
        #region Constructors...
        public ResiliencePolicies(int retries, int timeout)
        {
            Retries = retries;
            Timeout = timeout;
        }
        #endregion


        #region Public Properties...
        public int Retries { get; }

        public int Timeout { get; }
        #endregion


        #region Static Accessors...
        /// <summary>
        /// Built once from RetryPolicies.Default and TimeoutPolicies.Default and shared by every
        /// caller; its get-only properties keep it unchanged.
        /// </summary>
        public static readonly ResiliencePolicies Default = new ResiliencePolicies(RetryPolicies.Default, TimeoutPolicies.Default);
        #endregion
    }
}
