/* Stand-in for the netapi32.dll calls of 011 DirectoryExtensions (Windows only). Mapped for Mono
   by the <dllmap> entries in Api.Services.dll.config.
   This machine is in no Windows domain and joined to no Azure AD tenant: it answers as Windows
   does for a machine in the workgroup "WORKGROUP", with no Azure AD join information. */
#include <stdlib.h>
#include <string.h>
#include <stdint.h>

enum { NetSetupUnknownStatus, NetSetupUnjoined, NetSetupWorkgroupName, NetSetupDomainName };

int NetGetJoinInformation(const uint16_t *server, uint16_t **name, int *status)
{
    static const char workgroup[] = "WORKGROUP";
    size_t i, length = strlen(workgroup);
    uint16_t *buffer = calloc(length + 1, sizeof(uint16_t));
    if (buffer == NULL)
        return 8; /* ERROR_NOT_ENOUGH_MEMORY */
    for (i = 0; i < length; i++)
        buffer[i] = (uint16_t)workgroup[i];
    *name = buffer;
    *status = NetSetupWorkgroupName;
    return 0;
}

int NetApiBufferFree(void *buffer)
{
    free(buffer);
    return 0;
}

/* S_OK with no join information: the machine is not joined to Azure AD. */
int NetGetAadJoinInformation(const uint16_t *tenantId, void **joinInfo)
{
    *joinInfo = NULL;
    return 0;
}

void NetFreeAadJoinInformation(void *joinInfo)
{
    free(joinInfo);
}
