/*
 * Carries the exception, if any, from a logging step.
 */
using System;


namespace Api.Services.Entities
{
    public class LogInfo
    {
        #region Constructors...
        /// <summary>
        /// Chains to the exception overload with null, so Exception starts null.
        /// </summary>
        public LogInfo()
            : this(null)
        {
        }
        public LogInfo(Exception exception) => Exception = exception;
        #endregion


        #region Public Properties...
        public Exception Exception { get; set; }
        #endregion
    }
}
