using System.Runtime.Serialization;

namespace Api.Services.Frameworks.Contracts.Responses
{
    /// <summary>
    /// Encapsulates one of potentially many pieces of error data returned within a ResponseFailureData object.
    /// </summary>
    [DataContract]
    public sealed class ResponseErrorData
    {
        /// <summary>
        /// Gets the field name of the particular error data.
        /// </summary>
        [DataMember(Name = "field")]
        public string Field { get; set; }

        /// <summary>
        /// Gets the error code of the particular error data.
        /// </summary>
        [DataMember(Name = "code")]
        public string Code { get; set; }

        /// <summary>
        /// Gets the message of the particular error data.
        /// </summary>
        [DataMember(Name = "message")]
        public string Message { get; set; }

        /// <summary>
        /// Gets the retryable flag of the particular error data.
        /// </summary>
        [DataMember(Name = "retryable")]
        public bool Retryable { get; set; }
    }
}
