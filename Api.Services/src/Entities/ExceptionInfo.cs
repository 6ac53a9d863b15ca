/*
 * Describes one error as a field name, a code, a message and whether the operation may be retried;
 * the constructor supplies all four values.
 */
using System;



namespace Api.Services.Entities
{
    public class ExceptionInfo
    {
        #region Constructors...
        public ExceptionInfo(string field, string code, string message, bool retryable)
        {
            Field = field;
            Code = code;
            Message = message;
            Retryable = retryable;
        }
        #endregion


        #region Public Properties...
        public String Field { get; set; }
        
        public String Code { get; set; }

        public String Message { get; set; }

        public Boolean Retryable { get; set; }
        #endregion
    }
}
