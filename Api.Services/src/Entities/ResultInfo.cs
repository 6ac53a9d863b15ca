/*
 * Carries a list of user remediation results together with any exception raised while getting
 * them.
 */
using System;
using System.Collections.Generic;


namespace Api.Services.Entities
{
    public class ResultInfo
    {
        #region Constructors...
        /// <summary>
        /// Results and Exception stay null until they are set.
        /// </summary>
        public ResultInfo() { }


        public ResultInfo(List<UserRemediationResult> results, Exception exception)
        {
            Results = results;
            Exception = exception;
        }
        #endregion


        #region Mutable Properties...
        public List<UserRemediationResult> Results { get; set; }

        public Exception Exception { get; set; }
        #endregion
    }
}
