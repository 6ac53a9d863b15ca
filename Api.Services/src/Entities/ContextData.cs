/*
 * Holds the context sections of a CommunicationData message: a customer context with a string
 * value, a list of per-user contexts, an update context with an untyped value, and the session
 * holder.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;


namespace Api.Services.Entities
{
    [DataContract]
    [KnownType(typeof(ContextInfo<string>))]
    [KnownType(typeof(ContextInfo<object>))]
    [KnownType(typeof(UserContextInfo))]
    [KnownType(typeof(SessionContext))]
    public class ContextData
    {
        #region Constructors...
        /// <summary>
        /// All four properties start null.
        /// </summary>
        public ContextData() { }
        #endregion


        #region Public Properties...
        [DataMember]
        public ContextInfo<String> Customer { get; set; }

        [DataMember]
        public List<UserContextInfo> Users { get; set; }

        [DataMember]
        public ContextInfo<Object> Update { get; set; }

        [DataMember]
        public SessionContext Session { get; set; }
        #endregion
    }
}
