/* Stand-in for Netapi32.dll: NetShareEnum level 1 lists a server's shares from
 * `smbclient -L //server -N -g` as SHARE_INFO_1 records with UTF-16 strings, in one block that
 * NetApiBufferFree frees. */
#include <stdio.h>
#include "standin.h"

#define ERROR_BAD_NETPATH 53
#define ERROR_INVALID_LEVEL 124

typedef struct {
    uint16_t *shi1_netname;
    uint32_t shi1_type;
    uint16_t *shi1_remark;
} SHARE_INFO_1;

static const char *types[] = { "Disk", "Printer", "Device", "IPC" };

uint32_t NetShareEnum(const uint16_t *servername, uint32_t level, uint8_t **bufptr, uint32_t prefmaxlen,
                      uint32_t *entriesread, uint32_t *totalentries, uint32_t *resume_handle)
{
    *bufptr = NULL;
    *entriesread = *totalentries = 0;
    if (level != 1) return ERROR_INVALID_LEVEL;

    char *server = utf16_to_utf8(servername), *name = server;
    while (*name == '\\') name++;
    size_t end = strlen(name);
    while (end > 0 && name[end - 1] == '\\') name[--end] = 0;
    char target[512], out[65536];
    snprintf(target, sizeof target, "//%s", name);
    free(server);
    char *argv[] = { "smbclient", "-L", target, "-N", "-g", NULL };
    int status = run_capture(argv, out, sizeof out);

    /* Lines are type|name|comment; the records come first, then the strings. */
    uint32_t count = 0;
    size_t size = 0;
    for (char *line = out; *line; line = strchr(line, '\n') ? strchr(line, '\n') + 1 : line + strlen(line)) {
        for (uint32_t t = 0; t < 4; t++) {
            size_t n = strlen(types[t]);
            if (strncmp(line, types[t], n) == 0 && line[n] == '|') {
                count++;
                size += sizeof(SHARE_INFO_1) + 2 * (strcspn(line, "\n") + 2);
            }
        }
    }
    if (count == 0 && status != 0) return ERROR_BAD_NETPATH;

    SHARE_INFO_1 *records = malloc(size + 1);
    uint16_t *strings = (uint16_t *)(records + count);
    uint32_t i = 0;
    for (char *line = strtok(out, "\n"); line; line = strtok(NULL, "\n")) {
        char *bar = strchr(line, '|'), *bar2 = bar ? strchr(bar + 1, '|') : NULL;
        if (!bar2) continue;
        for (uint32_t t = 0; t < 4; t++) {
            if ((size_t)(bar - line) == strlen(types[t]) && strncmp(line, types[t], strlen(types[t])) == 0) {
                records[i].shi1_type = t;
                records[i].shi1_netname = strings;
                strings = utf8_to_utf16(bar + 1, (size_t)(bar2 - bar - 1), strings);
                records[i].shi1_remark = strings;
                strings = utf8_to_utf16(bar2 + 1, strlen(bar2 + 1), strings);
                i++;
            }
        }
    }
    *bufptr = (uint8_t *)records;
    *entriesread = *totalentries = count;
    return 0;
}

uint32_t NetApiBufferFree(void *buffer)
{
    free(buffer);
    return 0;
}
