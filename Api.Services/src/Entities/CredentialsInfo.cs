/*
 * Carries an email address, a password and the chosen login method as one serializable credentials
 * record.
 */
using System.Runtime.Serialization;


namespace Api.Services.Entities
{
    [DataContract]
    public class CredentialsInfo
    {
        #region Constructors...
        public CredentialsInfo(string emailAddress, string password, LoginMethods method)
        {
            EmailAddress = emailAddress;
            Password = password;
            Method = method;
        }
        #endregion


        #region Mutable Properties...
        [DataMember]
        public string EmailAddress { get; set; }
        
        /// <summary>
        /// The password is held and serialized as the plain string it was given.
        /// </summary>
        [DataMember]
        public string Password { get; set; }

        [DataMember]
        public LoginMethods Method { get; set; }
        #endregion
    }
}
