/* Stand-in for mpr.dll: WNetAddConnection2W checks that the share can be reached with smbclient
 * and maps no drive (there are no drive letters here); WNetCancelConnection2W has nothing to
 * cancel. */
#include "standin.h"

#define ERROR_BAD_NET_NAME 67
#define ERROR_INVALID_PARAMETER 87

typedef struct {
    uint32_t dwScope, dwType, dwDisplayType, dwUsage;
    uint16_t *lpLocalName, *lpRemoteName, *lpComment, *lpProvider;
} NETRESOURCEW;

uint32_t WNetAddConnection2W(NETRESOURCEW *resource, const uint16_t *password, const uint16_t *username, uint32_t flags)
{
    if (!resource || !resource->lpRemoteName) return ERROR_INVALID_PARAMETER;
    char *remote = utf16_to_utf8(resource->lpRemoteName), out[4096];
    for (char *p = remote; *p; p++) if (*p == '\\') *p = '/';
    char *argv[] = { "smbclient", remote, "-N", "-c", "exit", NULL };
    int status = run_capture(argv, out, sizeof out);
    free(remote);
    return status == 0 ? 0 : ERROR_BAD_NET_NAME;
}

uint32_t WNetCancelConnection2W(const uint16_t *name, uint32_t flags, int force)
{
    return 0;
}
