/* Stand-in for iphlpapi.dll: GetBestInterface gives the index of the interface whose address a UDP
 * socket connected to the destination gets. */
#include <arpa/inet.h>
#include <ifaddrs.h>
#include <net/if.h>
#include <netinet/in.h>
#include <stdint.h>
#include <sys/socket.h>
#include <unistd.h>

#define ERROR_NOT_FOUND 1168
#define ERROR_NETWORK_UNREACHABLE 1231

/* dest is the IPv4 address in network byte order. */
uint32_t GetBestInterface(uint32_t dest, uint32_t *index)
{
    struct sockaddr_in to = { .sin_family = AF_INET, .sin_port = htons(9), .sin_addr.s_addr = dest };
    struct sockaddr_in local;
    socklen_t length = sizeof local;
    int s = socket(AF_INET, SOCK_DGRAM, 0);
    if (s < 0) return ERROR_NETWORK_UNREACHABLE;
    int connected = connect(s, (struct sockaddr *)&to, sizeof to) == 0 && getsockname(s, (struct sockaddr *)&local, &length) == 0;
    close(s);
    if (!connected) return ERROR_NETWORK_UNREACHABLE;

    struct ifaddrs *all, *a;
    if (getifaddrs(&all) != 0) return ERROR_NOT_FOUND;
    uint32_t result = ERROR_NOT_FOUND;
    for (a = all; a; a = a->ifa_next) {
        if (a->ifa_addr && a->ifa_addr->sa_family == AF_INET
            && ((struct sockaddr_in *)a->ifa_addr)->sin_addr.s_addr == local.sin_addr.s_addr) {
            *index = if_nametoindex(a->ifa_name);
            result = 0;
            break;
        }
    }
    freeifaddrs(all);
    return result;
}
