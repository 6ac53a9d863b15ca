/*
 * Drives the client side of Windows integrated authentication through SSPI. The constructor
 * normalises the realm, acquires outbound credentials for Negotiate (falling back to NTLM on an
 * SspiException) and makes a first InitializeSecurityContext call against "HOST/" plus the realm,
 * leaving the output token readable as Base64. Each server challenge is then passed to
 * ProcessSpnegoResponse, which either continues the existing context with the server's token or
 * restarts with a new realm, and returns whether another round is expected. The credential and
 * context handles are shared state guarded by two flags, and Dispose or the finalizer releases
 * both, context first.
 */
using System;
using System.Runtime.InteropServices;
using Evrania.Windows.Security.Sspi.Model;
using NServiceBus.Logging;

namespace Evrania.Windows.Security.Sspi
{
    public class SspiContext : IDisposable
    {
        // ReSharper disable InconsistentNaming
        // ReSharper disable UnusedMember.Local
        private const int ISC_REQ_DELEGATE = 0x00000001;
        private const int ISC_REQ_MUTUAL_AUTH = 0x00000002;
        private const int ISC_REQ_REPLAY_DETECT = 0x00000004;
        private const int ISC_REQ_SEQUENCE_DETECT = 0x00000008;
        private const int ISC_REQ_CONFIDENTIALITY = 0x00000010;
        private const int ISC_REQ_USE_SESSION_KEY = 0x00000020;
        private const int ISC_REQ_PROMPT_FOR_CREDS = 0x00000040;
        private const int ISC_REQ_USE_SUPPLIED_CREDS = 0x00000080;
        private const int ISC_REQ_ALLOCATE_MEMORY = 0x00000100;
        private const int ISC_REQ_USE_DCE_STYLE = 0x00000200;
        private const int ISC_REQ_DATAGRAM = 0x00000400;
        private const int ISC_REQ_CONNECTION = 0x00000800;
        private const int ISC_REQ_CALL_LEVEL = 0x00001000;
        private const int ISC_REQ_FRAGMENT_SUPPLIED = 0x00002000;
        private const int ISC_REQ_EXTENDED_ERROR = 0x00004000;
        private const int ISC_REQ_STREAM = 0x00008000;
        private const int ISC_REQ_INTEGRITY = 0x00010000;
        private const int ISC_REQ_IDENTIFY = 0x00020000;
        private const int ISC_REQ_NULL_SESSION = 0x00040000;
        private const int ISC_REQ_MANUAL_CRED_VALIDATION = 0x00080000;
        private const int ISC_REQ_RESERVED1 = 0x00100000;
        private const int ISC_REQ_FRAGMENT_TO_FIT = 0x00200000;

        // ReSharper disable once InconsistentNaming
        private const int STANDARD_CONTEXT_ATTRIBUTES = ISC_REQ_CONFIDENTIALITY | ISC_REQ_REPLAY_DETECT | ISC_REQ_SEQUENCE_DETECT | ISC_REQ_CONNECTION;
        // ReSharper restore UnusedMember.Local
        // ReSharper restore InconsistentNaming

        private readonly ILog _log = LogManager.GetLogger(typeof(SspiContext));

        private string _targetName;
        private string _userName;
        /// <summary>
        /// _hasOutboundCred and _hasClientContext record whether _phCredential and _phContext hold
        /// live native handles, so each handle is released only once and the context steps can
        /// check their preconditions.
        /// </summary>
        private bool _hasOutboundCred;
        private SecurityHandle _phCredential;
        private bool _hasClientContext;
        private SecurityHandle _phContext;
        /// <summary>
        /// Latest output token from InitializeSecurityContext or CompleteAuthToken; null when no
        /// token was produced or after the context is deleted.
        /// </summary>
        private byte[] _token;
        /// <summary>
        /// Copied from the package's cbMaxToken and used to size every output buffer.
        /// </summary>
        private int _maxTokenSize;

        public SspiContext(string userName, string realm)
        {
            _userName = userName;

            PreInitializeSecurityContext(NormaliseRealm(realm));
        }

        ~SspiContext()
        {
            Dispose(false);
        }

        /// <summary>
        /// Returns the realm unchanged when it has no slash; otherwise keeps the text before the
        /// first slash and appends whatever follows the first colon, if anything does. Example:
        /// "srv/a:88" has the slash at 3 and the colon at 5, giving "srv:88"; in "srv/a:" the colon
        /// is the last character, giving "srv". Null, empty or blank input throws
        /// ArgumentNullException.
        /// </summary>
        public static string NormaliseRealm(string realm)
        {
            if (string.IsNullOrWhiteSpace(realm)) { throw new ArgumentNullException("realm"); }

            var slash = realm.IndexOf("/");
            if (slash == -1) { return realm; }
            var colon = realm.IndexOf(":");
            if (colon == -1 || colon >= realm.Length - 1) { return realm.Substring(0, slash); }
            return string.Format("{0}:{1}", realm.Substring(0, slash), realm.Substring(colon + 1));
        }

        public string TokenAsBase64
        {
            get { return _token != null ? Convert.ToBase64String(_token) : null; }
        }

        /// <summary>
        /// Returns true when the server is expected to send another challenge. A token takes
        /// precedence over a realm; a null response, or one with neither, returns false and leaves
        /// the context untouched.
        /// </summary>
        public bool ProcessSpnegoResponse(SpnegoChallenge response)
        {
            if (response != null)
            {
                if (response.HasToken)
                {
                    return InitializeSecurityContext(response.Token);
                }

                if (response.HasRealm)
                {
                    return PreInitializeSecurityContext(response.Realm);
                }
            }

            return false;
        }

        private void AcquireCredentialsHandle(string accountName, string realm, string packageName, CredentialUse credentialUse)
        {
            // Unmanaged resource is freed here (hasOutboundCred set)
            FreeCredentialsHandle();

            // Package info is queried per call, so _maxTokenSize is refreshed for whichever
            // package is being acquired, Negotiate or the NTLM fallback.
            var packageInfo = QuerySecurityPackageInfo(packageName);
            _maxTokenSize = packageInfo.cbMaxToken;

            if (_log.IsDebugEnabled)
            {
                _log.Debug("AUTH: IWA - AcquireCredentialsHandle > Username: [" + _userName + "], accountName: [" + accountName + "], realm: [" + realm + "], packageName: [" +
                           packageName + "]");
            }

            long expiry;
            // With a null principal and null auth data, SSPI uses the caller's default logon
            // credentials.
            var status = (SecurityStatus)NativeMethods.AcquireCredentialsHandle(
                accountName,
                packageName,
                credentialUse,
                IntPtr.Zero,
                IntPtr.Zero,
                0,
                IntPtr.Zero,
                out _phCredential,
                out expiry);

            if (_log.IsDebugEnabled)
            {
                _log.Debug(string.Format("AUTH: IWA - AcquireCredentialsHandle < Username: [{0}], accountName: [{1}], realm: [{2}], Credential: [{3}], expiry: {4}, status: {5}",
                                         _userName,
                                         accountName,
                                         realm,
                                         _phCredential,
                                         expiry,
                                         status));
            }

            if (status != SecurityStatus.SEC_E_OK)
            {
                throw new SspiException(status);
            }
            // Set only after a successful call, so a failed acquisition leaves nothing for
            // FreeCredentialsHandle to release.
            _hasOutboundCred = true;
        }

        private static SecurityPackageInfo QuerySecurityPackageInfo(string packageName)
        {
            var pInfo = IntPtr.Zero;
            var status = (SecurityStatus)NativeMethods.QuerySecurityPackageInfo(packageName, out pInfo);
            if (status != SecurityStatus.SEC_E_OK)
            {
                throw new SspiException(status);
            }

            try
            {
                // The structure is read before FreeContextBuffer releases the native block, and
                // the finally frees that block even if reading throws.
                return Marshal.PtrToStructure<SecurityPackageInfo>(pInfo);
            }
            finally
            {
                NativeMethods.FreeContextBuffer(pInfo);
            }
        }

        private void FreeCredentialsHandle()
        {
            // The context is deleted before the credential it was created from; this also clears
            // _token.
            DeleteSecurityContext();

            if (_hasOutboundCred)
            {
                NativeMethods.FreeCredentialsHandle(ref _phCredential);
                _hasOutboundCred = false;
            }
        }

        // Falls back to NTLM when Negotiate is not available
        private bool PreInitializeSecurityContext(string realm)
        {
            // For example, the normalised realm "srv:88" gives the target name "HOST/srv:88".
            var targetName = "HOST/" + realm;

            try
            {
                AcquireCredentialsHandle(null, realm, SecurityPackages.Negotiate, CredentialUse.Outbound);
                return InitializeSecurityContext(targetName);
            }
            catch (SspiException e)
            {
                _log.Error("AUTH: IWA - PreInitializeSecurityContext, negotiate fialed", e);
                AcquireCredentialsHandle(null, realm, SecurityPackages.Ntlm, CredentialUse.Outbound);
                return InitializeSecurityContext(targetName);
            }
        }

        private bool InitializeSecurityContext(string targetName)
        {
            if (!_hasOutboundCred)
            {
                throw new InvalidOperationException("AcquireCredentialsHandle not called");
            }

            // A fresh handshake is started each time, so any previous context and its token are
            // discarded.
            DeleteSecurityContext();
            _targetName = targetName;
            var status = SecurityStatus.SEC_E_OK;

            // The using block frees the output buffer after ToArray has copied the token out.
            using (var pOutput = new SecurityBufferDescriptor(SecurityBufferType.Token, _maxTokenSize))
            {
                try
                {
                    if (_log.IsDebugEnabled)
                    {
                        _log.Debug(string.Format("AUTH: IWA - InitializeSecurityContext(A) > Username: [{0}], target: {1}, credential {2}", _userName, _targetName, _phCredential));
                    }
                    uint attrs;
                    long expiry;

                    // No existing context and no input buffer are passed, which makes this the
                    // first call of a handshake; the new handle is written to _phContext.
                    status = (SecurityStatus)NativeMethods.InitializeSecurityContext(
                        ref _phCredential,
                        IntPtr.Zero,
                        _targetName,
                        STANDARD_CONTEXT_ATTRIBUTES,
                        0, // Reserved 1
                        Endianness.Native,
                        IntPtr.Zero,
                        0, // Reserved 2
                        out _phContext,
                        pOutput,
                        out attrs,
                        out expiry // not used
                        );
                    if (_log.IsDebugEnabled)
                    {
                        _log.Debug(string.Format("AUTH: IWA - InitializeSecurityContext(A) < Username: [{0}], target: {1}, status: {2}, Context: {3}, pOutput: {4}b, pfContextAttr: {5}, ptsExpiry: {6}, pOutput: {7}", _userName, _targetName, status, _phContext, pOutput.ToArray()?.Length ?? 0, attrs, expiry, pOutput));
                    }
                }
                finally
                {
                    // Non-negative SECURITY_STATUS values are success or informational codes,
                    // meaning a context handle exists. Setting the flag in finally records this
                    // even if the debug logging throws.
                    _hasClientContext = (long)status >= 0;
                }

                // Only SEC_E_OK and SEC_I_CONTINUE_NEEDED pass here. Other non-negative codes also
                // throw, but _hasClientContext stays true, so that handle is still deleted later.
                if (status != SecurityStatus.SEC_E_OK && status != SecurityStatus.SEC_I_CONTINUE_NEEDED)
                {
                    throw new SspiException(status);
                }

                _token = pOutput.ToArray();
                // True means the token must be sent and the server's reply fed back through
                // ProcessSpnegoResponse.
                return (status == SecurityStatus.SEC_I_CONTINUE_NEEDED);
            }
        }

        private bool InitializeSecurityContext(byte[] serverToken)
        {
            if (serverToken == null) { throw new ArgumentNullException("serverToken"); }

            // Requires a live context from the SPN overload; after DeleteSecurityContext this
            // throws.
            if (!_hasClientContext)
            {
                throw new InvalidOperationException("InitializeSecurityContext must be called with target SPN first");
            }
            var continueNeeded = false;

            using (var pOutput = new SecurityBufferDescriptor(SecurityBufferType.Token, _maxTokenSize))
            using (var pInput = new SecurityBufferDescriptor(SecurityBufferType.Token, serverToken))
            {
                try
                {
                    if (_log.IsDebugEnabled)
                    {
                        _log.Debug(string.Format("AUTH: IWA InitializeSecurityContext(B) > Username: [{0}], target: {1}, credential: {2}, context: {3}, input: {4}",
                                                 _userName, _targetName, _phCredential, _phContext, pInput));
                    }
                    uint attrs;
                    long expiry;

                    // _phContext is passed both as the existing context and as the target for the
                    // updated handle, so the context is continued in place.
                    var status = (SecurityStatus)NativeMethods.InitializeSecurityContext(
                        ref _phCredential,
                        ref _phContext,
                        _targetName,
                        STANDARD_CONTEXT_ATTRIBUTES,
                        0, // Reserved 1
                        Endianness.Native,
                        pInput,
                        0, // Reserved 2
                        ref _phContext,
                        pOutput,
                        out attrs,
                        out expiry // not used
                        );
                    if (_log.IsDebugEnabled)
                    {
                        _log.Debug(string.Format("AUTH: IWA InitializeSecurityContext(B) < Username: [{0}], target: {1}, status: {2}, phNewContext: {3}, pOutput: {4}b, pfContextAttr: {5}, ptsExpiry: {6}, pOutput: {7}",
                                                 _userName, _targetName, status, _phContext, pOutput.ToArray()?.Length ?? 0, attrs, expiry, pOutput));
                    }

                    switch (status)
                    {
                        // Handles SEC_E_OK and every status not listed below; any of those other
                        // than SEC_E_OK throws.
                        default:
                            if (status != SecurityStatus.SEC_E_OK)
                            {
                                throw new SspiException(status);
                            }
                            _token = pOutput.ToArray();
                            break;

                        case SecurityStatus.SEC_I_CONTINUE_NEEDED:
                            _token = pOutput.ToArray();
                            continueNeeded = true;
                            break;

                        // These statuses require CompleteAuthToken on this step's output token
                        // before it is sent, whether or not another round follows.
                        case SecurityStatus.SEC_I_COMPLETE_NEEDED:
                        case SecurityStatus.SEC_I_COMPLETE_AND_CONTINUE:
                        {
                            // The output token is copied into a separate descriptor for
                            // CompleteAuthToken, and the completed bytes are read from that copy
                            // rather than from pOutput.
                            var pOutput2 = new SecurityBufferDescriptor(SecurityBufferType.Token, pOutput.ToArray());

                            // SEC_I_COMPLETE_NEEDED ends the handshake and returns false, while
                            // SEC_I_COMPLETE_AND_CONTINUE expects another round and returns true.
                            continueNeeded = status == SecurityStatus.SEC_I_COMPLETE_AND_CONTINUE;

                            if (_log.IsDebugEnabled)
                            {
                                _log.Debug(string.Format("AUTH: IWA InitializeSecurityContext(B) > Username: [{0}], target: {1}, COMPLETING auth token (continue: {2})",
                                                        _userName, _targetName, continueNeeded));
                            }

                            try
                            {
                                var status2 = (SecurityStatus)NativeMethods.CompleteAuthToken(
                                    ref _phContext,
                                    pOutput2);

                                if (_log.IsDebugEnabled)
                                {
                                    _log.Debug(string.Format("AUTH: IWA InitializeSecurityContext(B) < Username: [{0}], target: {1}, COMPLETE status: {2}, pToken: {3}",
                                                             _userName, _targetName, status2, pOutput2));
                                }

                                if (status2 != SecurityStatus.SEC_E_OK)
                                {
                                    throw new SspiException(status2);
                                }
                                _token = pOutput2.ToArray();
                            }
                            finally
                            {
                                // pOutput2 is not in a using block, so it is released here whether
                                // CompleteAuthToken succeeds or throws.
                                pOutput2.Dispose();
                            }
                            break;
                        }
                    }
                }
                finally
                {
                    pInput?.Dispose();
                }
            }
            return continueNeeded;
        }

        private void DeleteSecurityContext()
        {
            // Clearing the token makes TokenAsBase64 return null until a later
            // InitializeSecurityContext call stores a new one.
            _token = null;

            if (_hasClientContext)
            {
                NativeMethods.DeleteSecurityContext(ref _phContext);
                _hasClientContext = false;
            }
        }

        /// <summary>
        /// IDispose is implemented to ensure the Win32 Credential and SecurityContext handles are released
        /// </summary>
        public void Dispose()
        {
            GC.SuppressFinalize(this);
            Dispose(true);
        }
        /// <summary>
        /// The disposing flag is ignored: explicit Dispose and the finalizer both free the context
        /// and then the credentials. Repeated calls do nothing further because
        /// FreeCredentialsHandle clears both flags.
        /// </summary>
        private void Dispose(bool disposing)
        {
            FreeCredentialsHandle();
        }
    }

}
