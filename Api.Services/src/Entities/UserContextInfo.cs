/*
 * Serializable per-user context with a state, an identifier and a string value; ContextData keeps
 * a list of these.
 */
using System;
using System.Runtime.Serialization;


namespace Api.Services.Entities
{
    [DataContract]
    [KnownType(typeof(ContextStates))]
    public class UserContextInfo
    {
        #region Constructors...
        public UserContextInfo() { }


        /// <summary>
        /// Copies only State, Identifier and Value, dropping RegionCode and RegionUri; a null
        /// existingContext throws NullReferenceException.
        /// </summary>
        public UserContextInfo(ContextInfo<string> existingContext)
        {
            State = existingContext.State;
            Identifier = existingContext.Identifier;
            Value = existingContext.Value;
        }
        #endregion


        #region Mutable Properties...
        [DataMember]
        public ContextStates State { get; set; }

        [DataMember]
        public String Identifier { get; set; }

        [DataMember]
        public String Value { get; set; }
        #endregion


        #region Overrides...
        /// <summary>
        /// Formats as "State: &lt;state&gt;, Data: &lt;value&gt;" and leaves out Identifier.
        /// </summary>
        public override string ToString() => string.Format("State: {0}, Data: {1}", State, Value);
        #endregion
    }
}
