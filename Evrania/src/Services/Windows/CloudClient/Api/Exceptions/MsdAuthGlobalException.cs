using System;
using System.Collections.Generic;
using System.Linq;
using Evrania.Services.Windows.Interfaces.Data.Authentication;

namespace Evrania.Services.Windows.CloudClient.Api.Exceptions
{
    /// <summary>
    /// Exception indicating we encountered an error with the API.
    /// </summary>
    public class MsdAuthGlobalException : MsdAuthException
    {
        /// <summary>
        /// The auth state the triggered the exception. 
        /// </summary>
        public AuthState AuthState { get; private set; }

        /// <summary>
        /// Constructor for the exception.
        /// </summary>
        /// <param name="states">The collection of auth methods that we know about.</param>
        public MsdAuthGlobalException(IEnumerable<AuthMethod> states)
            : base(String.Empty)
        {
            // This overload never sets a global status; the effective method type is pinned to
            // None.
            this.AuthState = CreateAuthState( states, AuthMethodType.None );
        }

        /// <summary>
        /// Constructor for the exception.
        /// </summary>
        /// <param name="globalStatus">The overall status for the authentication process.</param>
        /// <param name="states">The collection of auth methods that we know about.</param>
        public MsdAuthGlobalException(GlobalAuthStatus globalStatus, IEnumerable<AuthMethod> states)
            : base(String.Empty)
        {
            // Unlike the other overloads, this one leaves EffectiveMethodType unset.
            this.AuthState = CreateAuthState( globalStatus, states );
        }

        /// <summary>
        /// Constructor for the exception when no method is known yet.
        /// </summary>
        /// <param name="globalStatus">The overall status for the authentication process.</param>
        public MsdAuthGlobalException(GlobalAuthStatus globalStatus)
            : this(globalStatus, new AuthMethod[0])
        {
        }

        /// <summary>
        /// Constructor for the exception.
        /// </summary>
        /// <param name="state">The authentication state that we need to tell the user about</param>
        public MsdAuthGlobalException(AuthState state)
            : base(String.Empty)
        {
            // Rejecting null here keeps AuthState non-null for every constructor, so ToString and
            // callers can rely on it.
            if (state == null)
                throw new ArgumentNullException("state");
            this.AuthState = state;
        }

        /// <summary>
        /// Function to determine if attention is required and what attention is required for a given state.
        /// </summary>
        /// <param name="states">The states of each authentication type.</param>
        /// <param name="effectiveAuthMethodType">The current authentication method for which we're requesting an AuthState</param>
        public static AuthState CreateAuthState(IEnumerable<AuthMethod> states, AuthMethodType effectiveAuthMethodType)
        {
            var authState = new AuthState(states);
            // The attention message is computed from the freshly built state, so it must come
            // after construction and before the object is handed out.
            authState.AttentionMessageId = ExplainAttention(authState);
            authState.EffectiveMethodType = effectiveAuthMethodType;
            return authState;
        }

        /// <summary>
        /// Create a formatted AuthState.
        /// </summary>
        /// <param name="globalStatus">The result of trying to start authentication.</param>
        /// <param name="states">The states of each authentication type.</param>
        public static AuthState CreateAuthState(GlobalAuthStatus globalStatus, IEnumerable<AuthMethod> states)
        {
            var authState = new AuthState( globalStatus, states );
            authState.AttentionMessageId = ExplainAttention( authState );
            return authState;
        }

        /// <summary>
        /// Function to determine the reason for the AuthState being requesting attention.
        /// </summary>
        /// <param name="state">The result of trying to start authentication.</param>
        private static String ExplainAttention(AuthState state)
        {
            // Null Methods, or every method that can hold a credential needing one, counts as
            // "nothing supplied". An empty list also lands here, since both counts are zero.
            if ( state.Methods == null || state.Methods.Count( m => AuthMethod.CanHaveCredential( m.Type ) ) == state.Methods.Count( m => m.AuthStatus == AuthMethodStatus.NeedCredential ) )
            {
                // Even in that case, a message is returned only when the state asks for attention;
                // otherwise control falls through to the default id.
                if ( state.RequiresAttention )
                    return "AuthState_NoCredentialsWereSupplied";
            }
            else if ( state.Methods != null && state.Methods.Any( m => m.AuthStatus == AuthMethodStatus.InvalidCredential )
                    &&
                    state.Methods != null && state.Methods.Any( m => m.AuthStatus == AuthMethodStatus.NeedCredential ) )
                return "AuthState_SomeCredentialsAreInvalidAndOtherArentSupplied";
            else if ( state.Methods != null && state.Methods.Any( m => m.AuthStatus == AuthMethodStatus.InvalidCredential ) )
                return "LocalizationStringId.AuthState_SomeCredentialsAreInvalid";
            else if ( state.Methods != null && state.Methods.Any( m => m.AuthStatus == AuthMethodStatus.NeedCredential ) )
                return "LocalizationStringId.AuthState_SomeCredentialsWereNotSupplied";
            // Reached when nothing matched, or when all credentials were missing but no attention
            // was required.
            return "LocalizationStringId.Default";
        }

        /// <summary>
        /// String representation for the object.
        /// </summary>
        /// <returns>The message text for display</returns>
        public override string ToString()
        {
            return Message + "|" + AuthState;
        }
    }
}
