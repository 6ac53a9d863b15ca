using System.Runtime.Serialization;

namespace Api.Messages.Events
{
    [DataContract]
    public class ContextInfo
    {
        /// <summary>
        /// Runs only on direct construction; deserialisation sets IsValid without calling this.
        /// </summary>
        public ContextInfo(bool isValid)
        {
            IsValid = isValid;
        }

        /// <summary>
        /// Flag indicating whether the token is still valid
        /// </summary>
        [DataMember]
        public bool IsValid { get; set; }
    }
}
