using System.Runtime.Serialization;

namespace Evrania.Services.Windows.Interfaces.Data.Authentication
{
    /// <summary>
    /// A sign-in method of a mailbox and how far an attempt with it got. ExtraValue carries what
    /// the method needs beside credentials, such as a realm.
    /// </summary>
    [DataContract]
    public class AuthMethod
    {
        public AuthMethod(AuthMethodType type) : this(type, AuthMethodStatus.NotTried, null)
        {
        }

        public AuthMethod(AuthMethodType type, string extraValue) : this(type, AuthMethodStatus.NotTried, extraValue)
        {
        }

        public AuthMethod(AuthMethodType type, AuthMethodStatus authStatus) : this(type, authStatus, null)
        {
        }

        public AuthMethod(AuthMethodType type, AuthMethodStatus authStatus, string extraValue)
        {
            Type = type;
            AuthStatus = authStatus;
            ExtraValue = extraValue;
        }

        [DataMember]
        public AuthMethodType Type { get; private set; }

        [DataMember]
        public AuthMethodStatus AuthStatus { get; private set; }

        [DataMember]
        public string ExtraValue { get; private set; }

        /// <summary>
        /// Whether the method signs in with a password the user types (basic cloud or AD).
        /// </summary>
        public static bool CanHaveCredential(AuthMethodType type)
        {
            return type == AuthMethodType.BasicCloud || type == AuthMethodType.BasicAd;
        }

        public override string ToString()
        {
            return ExtraValue == null ? $"{Type} ({AuthStatus})" : $"{Type} ({AuthStatus}, {ExtraValue})";
        }
    }
}
