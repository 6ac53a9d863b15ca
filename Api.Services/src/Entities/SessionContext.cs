/*
 * Serializable holder for the list of sessions in ContextData; Sessions starts null.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;


namespace Api.Services.Entities
{
    [DataContract]
    [KnownType(typeof(SessionInfo))]
    public class SessionContext
    {
        #region Public Properties...
        [DataMember]
        public List<SessionInfo> Sessions { get; set; }
        #endregion
    }
}
