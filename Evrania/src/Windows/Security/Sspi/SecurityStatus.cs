/*
 * Names the SSPI status codes returned by the native calls. Codes with the high bit set
 * (0x8009xxxx) are failures, and 0x0009031x codes are successes that ask for another round or a
 * completed token.
 */
namespace Evrania.Windows.Security.Sspi
{
    // SEC_SUCCEEDED
    // SEC_INFORMATION
    // SEC_WARNING
    // SEC_CONTINUE_NEEDED
    // SEC_COMPLETE_NEEDED
    // SEC_COMPLETE_AND_CONTINUE
    //
    // SEC_FAILED
    // ERROR
    // CRITICAL
    // FATAL
    // SERIOUS
    // CONTINUABLE
    internal enum SecurityStatus : long
    {
        // Success

        SEC_E_OK = 0x00000000L,

        /// <summary>
        /// This status needs both CompleteAuthToken and another InitializeSecurityContext round.
        /// </summary>
        SEC_I_COMPLETE_AND_CONTINUE = 0x00090314L,

        SEC_I_COMPLETE_NEEDED = 0x00090313L,

        SEC_I_CONTINUE_NEEDED = 0x00090312L,

        // Failure

        SEC_E_INSUFFICIENT_MEMORY = 0x80090300L,

        /// <summary>
        /// The native calls return int, so 0x80090304 arrives as a negative number. Cast it through
        /// uint before converting to this long-based enum, or it matches no member.
        /// </summary>
        SEC_E_INTERNAL_ERROR = 0x80090304L,

        SEC_E_INVALID_HANDLE = 0x80090301L,

        SEC_E_INVALID_TOKEN = 0x80090308L, // 0x00000008

        SEC_E_LOGON_DENIED = 0x8009030CL, // 0x00000005

        SEC_E_NO_AUTHENTICATING_AUTHORITY = 0x80090311L, // 0x00000015

        SEC_E_NO_CREDENTIALS = 0x8009030EL, // 0x0000000E

        SEC_E_TARGET_UNKNOWN = 0x80090303L,

        SEC_E_UNSUPPORTED_FUNCTION = 0x80090302L,

        SEC_E_WRONG_PRINCIPAL = 0x80090322L,

    }
}
