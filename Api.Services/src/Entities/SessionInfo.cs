using System.Runtime.Serialization;

namespace Api.Services.Entities
{
    /// <summary>
    /// Container for session information.
    /// </summary>
    [DataContract]
    [KnownType(typeof(ContextStates))]
    [KnownType(typeof(SessionStates))]
    [KnownType(typeof(ProtectionStates))]
    public class SessionInfo
    {
        /// <summary>
        /// Captures the state of the context.
        /// </summary>
        [DataMember]
        public ContextStates ContextState;

        /// <summary>
        /// Captures the state of the session.
        /// </summary>
        [DataMember]
        public SessionStates SessionState;

        /// <summary>
        /// Session identifier (if known).
        /// </summary>
        [DataMember]
        public uint SessionIdentifier;

        /// <summary>
        /// Security identifier (if known).
        /// </summary>
        [DataMember]
        public string SecurityIdentifier;

        /// <summary>
        /// Username of active session user ( with domain qualifier if user is a ad account).
        /// </summary>
        [DataMember]
        public string DomainQualifiedUsername;
        
        /// <summary>
        /// Username of active session user.
        /// </summary>
        [DataMember]
        public string Username;

        /// <summary>
        /// Local email address of the user associated with the session (if known).
        /// </summary>
        [DataMember]
        public string LocalEmailAddress;

        /// <summary>
        /// Remote email address of the user associated with the session (if known).
        /// </summary>
        [DataMember]
        public string RemoteEmailAddress;

        /// <summary>
        /// Protection status of the user associated with the session (if any).
        /// </summary>
        [DataMember]
        public ProtectionStates ProtectionState;

        /// <summary>
        /// Outputs value of info as serialised string.
        /// </summary>
        /// <returns>serialised string as string</returns>
        public override string ToString()
        {
            // The output includes email addresses and the security identifier, so anything logging
            // it records user identity data.
            return $"ContextState= {ContextState} SessionState= {SessionState} SessionIdentifier= {SessionIdentifier} SecurityIdentifier= {SecurityIdentifier} DomainQualifiedUsername= {DomainQualifiedUsername} LocalEmailAddress= {LocalEmailAddress} RemoteEmailAddress= {RemoteEmailAddress} ProtectionState= {ProtectionState} Username= {Username}";
        }
    }
}
