/*
 * Mirrors SSPI credential-use flags for AcquireCredentialsHandle; Both equals Inbound | Outbound.
 */
using System.Security.Claims;

namespace Evrania.Windows.Security.Sspi
{
    internal enum CredentialUse : uint // native uint 
    {
        Inbound = 0x00000001,

        Outbound = 0x00000002,

        Both = 0x00000003,

        AutologonRestricted = 0x00000010,

        ProcessPolicyOnly = 0x00000020,
    }
}
