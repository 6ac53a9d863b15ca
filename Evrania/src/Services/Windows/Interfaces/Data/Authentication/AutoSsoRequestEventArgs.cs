/*
 * Event data carrying single sign-on data, fixed at construction, plus a settable SAML key; both
 * are data members, so the arguments can be serialized.
 */
using System;
using System.Runtime.Serialization;

namespace Evrania.Services.Windows.Interfaces.Data.Authentication
{
    [DataContract]
    public class AutoSsoRequestEventArgs : EventArgs
    {
        public AutoSsoRequestEventArgs(SingleSignOnData ssoData)
        {
            SsoData = ssoData;
        }

        [DataMember]
        public SingleSignOnData SsoData { get; private set; }

        [DataMember]
        public string SamlKey { get; set; }
    }
}
