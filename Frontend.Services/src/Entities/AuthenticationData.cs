/*
 * Groups the authentication steps (discovery, basic, federated and logged-in) as one secondary
 * panel. Active holds an IActiveAuthenticationData, the interface that the discovery, basic and
 * logged-in types implement. Active and all four steps are data members.
 */
using System.Runtime.Serialization;
using Frontend.Services.Frameworks.Data;

namespace Frontend.Services.Entities
{
    [DataContract]
    public class AuthenticationData : SecondaryDataBase
    {
        [DataMember]
        private IActiveAuthenticationData _active;

        public IActiveAuthenticationData Active
        {
            get { return _active; }
            set { SetProperty(ref _active, value); }
        }

        [DataMember]
        public AuthenticationDiscoveryData Discovery { get; set; }

        [DataMember]
        public AuthenticationBasicData Basic { get; set; }

        [DataMember]
        public AuthenticationFederatedData Federated { get; set; }

        [DataMember]
        public AuthenticationLoggedData Logged { get; set; }
    }
}
