/*
 * Generic serializable context record made of a state, a region code and URI, an identifier and a
 * value of type T; ContextData uses it with string and object.
 */
using System;
using System.Runtime.Serialization;


namespace Api.Services.Entities
{
    [DataContract]
    [KnownType(typeof(ContextStates))]
    public class ContextInfo<T>
    {
        #region Constructors...
        public ContextInfo() { }
        #endregion


        #region Mutable Properties...
        [DataMember]
        public ContextStates State { get; set; }

        [DataMember]
        public String RegionCode { get; set; }

        [DataMember]
        public String RegionUri { get; set; }

        [DataMember]
        public String Identifier { get; set; }

        [DataMember]
        public T Value { get; set; }
        #endregion


        #region Overrides...
        /// <summary>
        /// With RegionCode eu, RegionUri u and Value v the text reads "State: &lt;state&gt;, Grid:
        /// eu -[u], Data: v", so the Grid label shows RegionCode.
        /// </summary>
        public override String ToString() => String.Format("State: {0}, Grid: {1} -[{2}], Data: {3}", State, RegionCode, RegionUri, Value);
        #endregion
    }
}
