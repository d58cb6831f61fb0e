/* Stand-in for the one iphlpapi call the Portal Plugins Manager makes, GetExtendedTcpTable for IPv4
 * with TCP_TABLE_OWNER_PID_ALL (Winsock.GetAllTCPConnections), for Mono on Linux. The rows come
 * from /proc/net/tcp, each socket's owner from the /proc/<pid>/fd links to it. Mono maps
 * iphlpapi.dll to this library through the <dllmap> of the file named by MONO_CONFIG (see build.sh). */
#include <arpa/inet.h>
#include <dirent.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define ERROR_INSUFFICIENT_BUFFER 122

typedef struct
{
    unsigned int dwState, dwLocalAddr, dwLocalPort, dwRemoteAddr, dwRemotePort, dwOwningPid;
} Row;

/* MIB_TCP_STATE of each Linux state, indexed by the st column of /proc/net/tcp. */
static const unsigned int states[] = { 0, 5, 3, 4, 6, 7, 11, 1, 8, 10, 2, 9 };

static unsigned int owner(unsigned long inode)
{
    char link[64], path[600], target[64];
    DIR *proc = opendir("/proc"), *fds;
    struct dirent *p, *fd;
    unsigned int pid = 0;
    snprintf(link, sizeof link, "socket:[%lu]", inode);
    while (inode && !pid && (p = readdir(proc)))
    {
        snprintf(path, sizeof path, "/proc/%s/fd", p->d_name);
        if (p->d_name[0] < '1' || p->d_name[0] > '9' || !(fds = opendir(path)))
            continue;
        while (!pid && (fd = readdir(fds)))
        {
            ssize_t n;
            snprintf(path, sizeof path, "/proc/%s/fd/%s", p->d_name, fd->d_name);
            n = readlink(path, target, sizeof target - 1);
            if (n > 0 && (target[n] = 0, strcmp(target, link) == 0))
                pid = atoi(p->d_name);
        }
        closedir(fds);
    }
    closedir(proc);
    return pid;
}

static int compare(const void *a, const void *b)
{
    const Row *x = a, *y = b;
    unsigned int kx[] = { ntohl(x->dwLocalAddr), ntohs(x->dwLocalPort), ntohl(x->dwRemoteAddr), ntohs(x->dwRemotePort) };
    unsigned int ky[] = { ntohl(y->dwLocalAddr), ntohs(y->dwLocalPort), ntohl(y->dwRemoteAddr), ntohs(y->dwRemotePort) };
    for (int i = 0; i < 4; i++)
        if (kx[i] != ky[i])
            return kx[i] < ky[i] ? -1 : 1;
    return 0;
}

unsigned int GetExtendedTcpTable(void *pTcpTable, unsigned int *pdwSize, int bOrder, unsigned int ulAf, int TableClass, unsigned int Reserved)
{
    FILE *tcp = fopen("/proc/net/tcp", "r");
    Row *rows = NULL;
    unsigned int count = 0, size, localPort, remotePort, state;
    unsigned long inode;
    char line[512];
    Row row;
    fgets(line, sizeof line, tcp);
    while (fgets(line, sizeof line, tcp))
    {
        if (sscanf(line, " %*d: %x:%x %x:%x %x %*s %*s %*s %*s %*s %lu", &row.dwLocalAddr, &localPort,
                   &row.dwRemoteAddr, &remotePort, &state, &inode) != 6)
            continue;
        row.dwState = state < sizeof states / sizeof *states ? states[state] : 0;
        row.dwLocalPort = htons(localPort);
        row.dwRemotePort = htons(remotePort);
        row.dwOwningPid = inode; /* the owner once the size is known to fit */
        rows = realloc(rows, (count + 1) * sizeof row);
        rows[count++] = row;
    }
    fclose(tcp);

    size = sizeof count + count * sizeof row;
    if (!pTcpTable || *pdwSize < size)
    {
        *pdwSize = size;
        free(rows);
        return ERROR_INSUFFICIENT_BUFFER;
    }
    for (unsigned int i = 0; i < count; i++)
        rows[i].dwOwningPid = owner(rows[i].dwOwningPid);
    if (bOrder)
        qsort(rows, count, sizeof row, compare);
    memcpy(pTcpTable, &count, sizeof count);
    memcpy((char *)pTcpTable + sizeof count, rows, count * sizeof row);
    free(rows);
    return 0;
}
