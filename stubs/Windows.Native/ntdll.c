/* Stand-in for the ntdll.dll call of 011 CommunicationExtensions (Windows only). Mapped for Mono
   by the <dllmap> entries in Api.Services.dll.config.
   RtlGetVersion: this machine runs no Windows version, so there is no Windows version to report
   and the call answers STATUS_NOT_IMPLEMENTED; the caller then names the system "Unknown". */
int RtlGetVersion(void *versionInformation)
{
    return (int)0xC0000002;
}
