namespace Evrania.Windows.Security.Sspi
{
    /// <summary>
    /// These strings are package names passed as pszPackage to AcquireCredentialsHandle and
    /// QuerySecurityPackageInfo, and they must match the names registered with Windows.
    /// </summary>
    public static class SecurityPackages
    {
        // Microsoft Kerberos security support provider (Microsoft Windows 2000 to Microsoft Windows Server 2003).
        // Microsoft Windows 2000 SP3 and Windows XP SP1
        public const string Kerberos = "Kerberos";

        // Microsoft negotiation security support provider. 
        // This package attempts to automatically select between the Kerberos security support provider or the NTLM security support provider.
        // Microsoft Windows 2000 SP3 and Windows XP SP1
        public const string Negotiate = "Negotiate";

        // NTLM security support provider
        // This package is used in 32-bit environments.
        // Microsoft Windows 2000 SP3 and Windows XP SP1
        public const string Ntlm = "NTLM";
    }
}
