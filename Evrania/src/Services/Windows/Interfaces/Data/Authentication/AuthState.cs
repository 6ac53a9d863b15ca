/*
 * Models the outcome of an authentication attempt as a list of per-method results plus a single
 * GlobalAuthStatus, serialized as a data contract. One constructor derives the global status from
 * the methods through GetFailureReason, which applies a fixed priority order to their statuses.
 * The others take the status as given, and one of them resets every method to NotTried. Success is
 * read from EffectiveMethodType, not GlobalStatus, while RequiresAttention and AttentionMethods
 * filter methods by the same five statuses. Equality and hashing compare the status, the effective
 * method and the method types only.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text;
using System.Runtime.Serialization;


namespace Evrania.Services.Windows.Interfaces.Data.Authentication
{
    /// <summary>
    /// Represents an authentication state.
    /// </summary>
    [DataContract]
    public class AuthState : IEquatable<AuthState>
    {
        /// <summary>
        /// Initializes a new instance of AuthState class.
        /// </summary>
        public AuthState()
        {
            EffectiveMethodType = AuthMethodType.None;
        }

        /// <summary>
        /// Initializes a new instance of AuthState class.
        /// </summary>
        public AuthState(IEnumerable<AuthMethod> states)
        {
            EffectiveMethodType = AuthMethodType.None;
            // ToArray copies the methods before GetFailureReason runs, so the source is enumerated
            // once and later changes to the caller's collection do not alter this state.
            Methods = states == null ? null : states.ToArray();
            // EffectiveMethodType stays None here, so Succeeded is false even when the derived
            // GlobalStatus is Succeeded.
            GlobalStatus = GetFailureReason(Methods);
            AttentionMessageId = "attention for authentication";
        }

        /// <summary>
        /// Initializes a new instance of AuthState class.
        /// </summary>
        public AuthState(IEnumerable<AuthMethod> states, AuthMethodType effectiveMethod, GlobalAuthStatus globalAuthStatus)
        {
            EffectiveMethodType = effectiveMethod;
            Methods = states != null ? states.ToArray() : null;
            GlobalStatus = globalAuthStatus;
            AttentionMessageId = "attention for authentication";
        }
        /// <summary>
        /// Initializes a new instance of AuthState class.
        /// </summary>
        public AuthState(GlobalAuthStatus failureReason, IEnumerable<AuthMethod> states)
            : this(failureReason, states, "attention for authentication")
        { }

        /// <summary>
        /// Initializes a new instance of AuthState class.
        /// </summary>
        public AuthState(GlobalAuthStatus failureReason, IEnumerable<AuthMethod> states, string attentionMessageId)
        {
            EffectiveMethodType = AuthMethodType.None;
            GlobalStatus = failureReason;
            if (states != null)
                Methods = states.Select((m) => new AuthMethod(m.Type, AuthMethodStatus.NotTried, m.ExtraValue)).ToArray();
            AttentionMessageId = attentionMessageId;
        }

        /// <summary>
        /// Determines whether the authentication succeeded.
        /// </summary>
        public bool Succeeded { get { return EffectiveMethodType != AuthMethodType.None; } }

        /// <summary>
        /// Determines whether the state requires the users attention.
        /// </summary>
        public bool RequiresAttention
        {
            // These five statuses must match the filter in AttentionMethods, otherwise
            // RequiresAttention could be true while AttentionMethods is empty.
            get
            {
                return Methods != null && Methods.Any((m) =>
                    m.AuthStatus == AuthMethodStatus.InvalidCredential ||
                    m.AuthStatus == AuthMethodStatus.NeedCredential ||
                    m.AuthStatus == AuthMethodStatus.AdministratorChangedLoginMethod ||
                    m.AuthStatus == AuthMethodStatus.RemoteWipeRequested ||
                    m.AuthStatus == AuthMethodStatus.DeviceTimeSkewed);
            }
        }

        public IEnumerable<AuthMethod> AttentionMethods
        {
            get
            {
                // Returns null for a missing or empty list, but an empty list when methods exist
                // and none need attention, so callers must handle both.
                if (Methods == null || Methods.Length == 0) return null;

                var methods = Methods.Where((m) =>
                    m.AuthStatus == AuthMethodStatus.InvalidCredential ||
                    m.AuthStatus == AuthMethodStatus.NeedCredential ||
                    m.AuthStatus == AuthMethodStatus.AdministratorChangedLoginMethod ||
                    m.AuthStatus == AuthMethodStatus.RemoteWipeRequested ||
                    m.AuthStatus == AuthMethodStatus.DeviceTimeSkewed);

                // ToList materializes the filter, so the result is a snapshot of the matching
                // methods at the time of the call.
                return methods.ToList();
            }
        }

        /// <summary>
        /// Gets or sets the global authentication status.
        /// </summary>
        [DataMember]
        public GlobalAuthStatus GlobalStatus
        {
            get;
            // The private setter keeps the status fixed after construction for callers outside the
            // class; the data contract serializer can still populate it on deserialization.
            private set;
        }

        /// <summary>
        /// Gets or sets the state of the auth methods available.
        /// </summary>
        [DataMember]
        public AuthMethod[] Methods
        {
            get;
            // Set only by the constructors. An empty array and null are treated alike by
            // AttentionMethods, RequiresAttention and GetFailureReason, but not by Equals.
            private set;
        }

        /// <summary>
        /// The method that actually succeeded; any value other than None makes Succeeded true.
        /// </summary>
        [DataMember]
        public AuthMethodType EffectiveMethodType { get; set; }

        [DataMember]
        public string AttentionMessageId { get; set; }

        [DataMember]
        public bool IsTwoStepAuthentication { get; set; }

        /// <summary>
        /// if someone uses a token, we may show the link to allow them to re-fetch their tokens.
        /// the tokens are tricky to get at, or are easier to copy the entire URL
        /// which is what this provides to them.
        /// </summary>
        [DataMember]
        public string RegistrationUrl { get; set; }

        /// <summary>
        /// gets or sets the verification code delivery method.
        /// </summary>
        [DataMember]
        public VerificationCodeDeliveryMethod VerificationCodeDeliveryMethod { get; set; }

        /// <summary>
        /// gets or sets the verification code delivery address.
        /// </summary>
        [DataMember]
        public string VerificationCodeDeliveryAddress { get; set; }       

        /// <summary>
        /// Checks run in a fixed order and the first match decides the result. Null or empty input
        /// gives NoAuthenticationMethodsAvailable.
        /// </summary>
        private static GlobalAuthStatus GetFailureReason(IEnumerable<AuthMethod> methods)
        {
            if (methods == null) return GlobalAuthStatus.NoAuthenticationMethodsAvailable;
            var states = new List<AuthMethod>(methods);
            if (states.Count == 0) return GlobalAuthStatus.NoAuthenticationMethodsAvailable;

            // A lone Integrated method maps Succeeded and NotTried directly; any other status on
            // it falls through to the general checks below.
            if (states.Count == 1 && states[0].Type == AuthMethodType.Integrated)
            {
                if (states[0].AuthStatus == AuthMethodStatus.Succeeded) return GlobalAuthStatus.Succeeded;
                if (states[0].AuthStatus == AuthMethodStatus.NotTried) return GlobalAuthStatus.Failed;
            }

            //For succeeded or forbidden status the one with the highest priority in case of mutliple 
            //occurrences is the first one.

            int successIndex = states.FindIndex((m) => m.AuthStatus == AuthMethodStatus.Succeeded);
            // Example: statuses [Forbidden, Succeeded] give forbiddenIndex 0 and successIndex 1,
            // so the earlier Forbidden wins and the result is Forbidden.
            int forbiddenIndex = states.FindIndex((m) => m.AuthStatus == AuthMethodStatus.Forbidden);

            if (successIndex != -1 && forbiddenIndex != -1)
                return successIndex < forbiddenIndex ? GlobalAuthStatus.Succeeded : GlobalAuthStatus.Forbidden;

            if (successIndex != -1)
                return GlobalAuthStatus.Succeeded;

            if (forbiddenIndex != -1)
                return GlobalAuthStatus.Forbidden;

            // This is checked before the per-status lists in either branch, so an invalid IP range
            // outranks credential and verification-code statuses.
            if (states.FirstOrDefault((m) => m.AuthStatus == AuthMethodStatus.InvalidIpRange) != null)
                return GlobalAuthStatus.NotFromValidIp;

            // The presence of any Integrated method selects this list. The LastOrDefault calls
            // only test whether some method has the status, so which method carries it does not
            // matter, only the order of the checks.
            if (states.FirstOrDefault((m) => m.Type == AuthMethodType.Integrated) != null)
            {
                if (states.LastOrDefault((m) => m.AuthStatus == AuthMethodStatus.AdministratorChangedLoginMethod) != null)
                    return GlobalAuthStatus.AdministratorChangedLoginMethod;
                if (states.LastOrDefault((m) => m.AuthStatus == AuthMethodStatus.VerificationCodeRequired) != null)
                    return GlobalAuthStatus.VerificationCodeRequired;
                if (states.LastOrDefault((m) => m.AuthStatus == AuthMethodStatus.VerificationCodeRequiredTotp) != null)
                    return GlobalAuthStatus.VerificationCodeRequiredTotp;
                if (states.LastOrDefault((m) => m.AuthStatus == AuthMethodStatus.NeedCredential) != null)
                    return GlobalAuthStatus.NeedCredential;
                if (states.LastOrDefault((m) => m.AuthStatus == AuthMethodStatus.InvalidCredential) != null)
                    return GlobalAuthStatus.InvalidCredential;
                if (states.LastOrDefault((m) => m.AuthStatus == AuthMethodStatus.RemoteWipeRequested) != null)
                    return GlobalAuthStatus.RemoteWipeRequested;
                if (states.LastOrDefault((m) => m.AuthStatus == AuthMethodStatus.SingleSignOnRequired) != null)
                    return GlobalAuthStatus.SingleSignOnRequired;
                if (states.LastOrDefault((m) => m.AuthStatus == AuthMethodStatus.NoInternetConnection) != null)
                    return GlobalAuthStatus.NoInternetConnection;
            }
            else //SSO
            {
                // This branch checks InvalidCredential before AdministratorChangedLoginMethod, the
                // reverse of the Integrated branch. It also tests several statuses the Integrated
                // branch skips; in that branch they fall through to the final Failed and Succeeded
                // checks.
                if (states.LastOrDefault((m) => m.AuthStatus == AuthMethodStatus.InvalidCredential) != null)
                    return GlobalAuthStatus.InvalidCredential;
                if (states.LastOrDefault((m) => m.AuthStatus == AuthMethodStatus.AdministratorChangedLoginMethod) != null)
                    return GlobalAuthStatus.AdministratorChangedLoginMethod;
                if (states.LastOrDefault((m) => m.AuthStatus == AuthMethodStatus.VerificationCodeRequired) != null)
                    return GlobalAuthStatus.VerificationCodeRequired;
                if (states.LastOrDefault((m) => m.AuthStatus == AuthMethodStatus.VerificationCodeRequiredTotp) != null)
                    return GlobalAuthStatus.VerificationCodeRequiredTotp;
                if (states.LastOrDefault((m) => m.AuthStatus == AuthMethodStatus.NeedCredential) != null)
                    return GlobalAuthStatus.NeedCredential;
                // A SingleSignOn method that was never tried also counts as requiring single
                // sign-on.
                if (states.LastOrDefault((m) => m.AuthStatus == AuthMethodStatus.SingleSignOnRequired || (m.Type == AuthMethodType.SingleSignOn && m.AuthStatus == AuthMethodStatus.NotTried)) != null)
                    return GlobalAuthStatus.SingleSignOnRequired;
                if (states.LastOrDefault((m) => m.AuthStatus == AuthMethodStatus.InvalidVerificationCode) != null)
                    return GlobalAuthStatus.InvalidVerificationCode;
                if (states.LastOrDefault((m) => m.AuthStatus == AuthMethodStatus.VerificationCodeExpired) != null)
                    return GlobalAuthStatus.VerificationCodeExpired;
                if (states.LastOrDefault((m) => m.AuthStatus == AuthMethodStatus.VerificationCodeTooManyAttempts) != null)
                    return GlobalAuthStatus.VerificationCodeTooManyAttempts;
                if (states.LastOrDefault((m) => m.AuthStatus == AuthMethodStatus.TwoStepAuthenticationNotSupported) != null)
                    return GlobalAuthStatus.TwoStepAuthenticationNotSupported;
                if (states.LastOrDefault((m) => m.AuthStatus == AuthMethodStatus.AccessKeyCannotBeRefreshed) != null)
                    return GlobalAuthStatus.AccessKeyCannotBeRefreshed;
                if (states.LastOrDefault((m) => m.AuthStatus == AuthMethodStatus.AccountLockedOut) != null)
                    return GlobalAuthStatus.AccountLockedOut;
                if (states.LastOrDefault((m) => m.AuthStatus == AuthMethodStatus.PasswordExpired) != null)
                    return GlobalAuthStatus.PasswordExpired;
                if (states.LastOrDefault((m) => m.AuthStatus == AuthMethodStatus.RemoteWipeRequested) != null)
                    return GlobalAuthStatus.RemoteWipeRequested;
                if (states.LastOrDefault((m) => m.AuthStatus == AuthMethodStatus.TooManyBindings) != null)
                    return GlobalAuthStatus.TooManyBindings;
                if (states.LastOrDefault((m) => m.AuthStatus == AuthMethodStatus.NoInternetConnection) != null)
                    return GlobalAuthStatus.NoInternetConnection;
            }

            // Reached when no earlier check matched; any Failed method gives Failed.
            if (states.LastOrDefault((m) => m.AuthStatus == AuthMethodStatus.Failed) != null)
                return GlobalAuthStatus.Failed;

            // Everything else counts as success. For example, a single method whose type is
            // neither Integrated nor SingleSignOn, with status NotTried, passes every check above
            // and yields Succeeded.
            return GlobalAuthStatus.Succeeded;
        }

        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            if (Object.ReferenceEquals(this, obj)) return true;
            // Requires exactly the same runtime type, so an instance of a derived class never
            // equals a base AuthState.
            if (GetType() != obj.GetType()) return false;
            return Equals(obj as AuthState);
        }

        public override int GetHashCode()
        {
            // Hashing only GlobalStatus stays consistent with Equals, which always requires equal
            // GlobalStatus; states sharing a status share a hash code.
            return GlobalStatus.GetHashCode();
        }

        public bool Equals(AuthState other)
        {
            if (other == null)
                return false;

            // Equals compares EffectiveMethodType, GlobalStatus, whether Methods is null, its
            // length and each method's Type in order. AuthStatus, ExtraValue, AttentionMessageId
            // and the other properties are ignored.
            if (EffectiveMethodType != other.EffectiveMethodType)
                return false;

            if (GlobalStatus != other.GlobalStatus ||
                (Methods == null && other.Methods != null) ||
                (Methods != null && other.Methods == null))
                return false;

            if (Methods != null && other.Methods != null)
            {
                if (Methods.Length != other.Methods.Length)
                    return false;
                // Methods are matched by position, so the same types in a different order make the
                // states unequal.
                for (int i = 0; i < Methods.Length; i++)
                    if (Methods[i].Type != other.Methods[i].Type)
                        return false;
            }

            return true;
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("[GlobalStatus = ");
            sb.Append(GlobalStatus);
            sb.Append(", EffectiveMethodType = ");
            sb.Append(EffectiveMethodType);
            sb.Append("] - Available methods: ");
            // Each method is followed by ", ", including the last, e.g. "[GlobalStatus = Failed,
            // EffectiveMethodType = None] - Available methods: a, b, ".
            if (Methods != null && Methods.Length > 0)
                foreach (AuthMethod m in Methods)
                {
                    sb.Append(m);
                    sb.Append(", ");
                }
            return sb.ToString();
        }
    }
}
