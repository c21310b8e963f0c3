/*
 * Stand-in for the Windows API on Linux: the iphlpapi functions PortWho imports. The rows come
 * from /proc/net/tcp, tcp6, udp and udp6, each row's owner is the process holding the socket's
 * inode among its /proc/<pid>/fd links, and the tables have the MIB_*_OWNER_PID layouts. Rows keep
 * the kernel's order, whatever the order argument asks.
 */
#include "win32.h"

#include <ctype.h>
#include <dirent.h>
#include <errno.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <arpa/inet.h>

#define AF_INET_WINDOWS 2
#define AF_INET6_WINDOWS 23
#define TCP_TABLE_OWNER_PID_LISTENER 3
#define UDP_TABLE_OWNER_PID 1
#define LINUX_TCP_LISTEN 0x0A
#define MIB_TCP_STATE_LISTEN 2

typedef struct { DWORD dwState, dwLocalAddr, dwLocalPort, dwRemoteAddr, dwRemotePort, dwOwningPid; } MIB_TCPROW_OWNER_PID;
typedef struct
{
    BYTE ucLocalAddr[16];
    DWORD dwLocalScopeId, dwLocalPort;
    BYTE ucRemoteAddr[16];
    DWORD dwRemoteScopeId, dwRemotePort, dwState, dwOwningPid;
} MIB_TCP6ROW_OWNER_PID;
typedef struct { DWORD dwLocalAddr, dwLocalPort, dwOwningPid; } MIB_UDPROW_OWNER_PID;
typedef struct { BYTE ucLocalAddr[16]; DWORD dwLocalScopeId, dwLocalPort, dwOwningPid; } MIB_UDP6ROW_OWNER_PID;

/* Every table is its entry count followed by the rows. */
#define TABLE_HEADER sizeof(DWORD)

typedef struct
{
    BYTE local[16], remote[16];
    DWORD localPort, remotePort, scopeId, pid;
    unsigned long inode;
} Socket;

/* Parses an address the kernel prints as 32-bit words in host order into network-order bytes. */
static void parse_address(const char *hex, BYTE *out, int words)
{
    for (int i = 0; i < words; i++)
    {
        char word[9] = {0};
        memcpy(word, hex + 8 * i, 8);
        uint32_t value = (uint32_t)strtoul(word, NULL, 16);
        memcpy(out + 4 * i, &value, 4);
    }
}

/* A link-local address's scope is the index of the interface that holds it (/proc/net/if_inet6). */
static DWORD scope_id(const BYTE *address)
{
    if (address[0] != 0xFE || (address[1] & 0xC0) != 0x80)
        return 0;
    FILE *interfaces = fopen("/proc/net/if_inet6", "r");
    char hex[33];
    unsigned index, scope = 0;
    while (interfaces && fscanf(interfaces, "%32s %x %*x %*x %*x %*s", hex, &index) == 2)
    {
        BYTE bytes[16];
        for (int i = 0; i < 16; i++)
            sscanf(hex + 2 * i, "%2hhx", &bytes[i]);
        if (memcmp(bytes, address, 16) == 0)
        {
            scope = index;
            break;
        }
    }
    if (interfaces)
        fclose(interfaces);
    return scope;
}

/* Fills each socket's pid with the first process found holding its inode; 0 when none is seen. */
static void find_owners(Socket *sockets, size_t count)
{
    DIR *proc = opendir("/proc");
    struct dirent *process;
    while (count && proc && (process = readdir(proc)))
    {
        if (!isdigit((unsigned char)process->d_name[0]))
            continue;
        char path[600], target[64];
        snprintf(path, sizeof path, "/proc/%s/fd", process->d_name);
        DIR *fds = opendir(path);
        struct dirent *fd;
        while (fds && (fd = readdir(fds)))
        {
            snprintf(path, sizeof path, "/proc/%s/fd/%s", process->d_name, fd->d_name);
            ssize_t length = readlink(path, target, sizeof target - 1);
            unsigned long inode;
            if (length <= 0)
                continue;
            target[length] = 0;
            if (sscanf(target, "socket:[%lu]", &inode) != 1)
                continue;
            for (size_t i = 0; i < count; i++)
                if (sockets[i].inode == inode && !sockets[i].pid)
                    sockets[i].pid = (DWORD)strtoul(process->d_name, NULL, 10);
        }
        if (fds)
            closedir(fds);
    }
    if (proc)
        closedir(proc);
}

/* Reads one /proc/net table, owners not yet found; listeners_only keeps TCP's listening sockets.
   Returns the socket count with *sockets allocated, or -1 with the Win32 error in *error. */
static long read_sockets(const char *file, int v6, int listeners_only, Socket **sockets, DWORD *error)
{
    FILE *table = fopen(file, "r");
    if (!table)
    {
        /* Without IPv6 the kernel has no tcp6 or udp6 table. */
        *error = v6 && errno == ENOENT ? ERROR_NOT_SUPPORTED : win32_error(errno);
        return -1;
    }
    char line[512], local[33], remote[33];
    unsigned localPort, remotePort, state;
    unsigned long inode;
    long count = 0, capacity = 0;
    *sockets = NULL;
    fgets(line, sizeof line, table); /* the column titles */
    while (fgets(line, sizeof line, table))
    {
        if (sscanf(line, " %*d: %32[0-9A-Fa-f]:%x %32[0-9A-Fa-f]:%x %x %*s %*s %*s %*s %*s %lu",
                   local, &localPort, remote, &remotePort, &state, &inode) != 6
            || (listeners_only && state != LINUX_TCP_LISTEN))
            continue;
        if (count == capacity)
        {
            Socket *grown = realloc(*sockets, (size_t)(capacity = capacity ? capacity * 2 : 16) * sizeof(Socket));
            if (!grown)
            {
                free(*sockets);
                fclose(table);
                *error = ERROR_NOT_ENOUGH_MEMORY;
                return -1;
            }
            *sockets = grown;
        }
        Socket *socket = &(*sockets)[count++];
        memset(socket, 0, sizeof *socket);
        parse_address(local, socket->local, v6 ? 4 : 1);
        parse_address(remote, socket->remote, v6 ? 4 : 1);
        /* The DWORD holds the port in network byte order in its first two bytes. */
        socket->localPort = htons((uint16_t)localPort);
        socket->remotePort = htons((uint16_t)remotePort);
        socket->scopeId = v6 ? scope_id(socket->local) : 0;
        socket->inode = inode;
    }
    fclose(table);
    return count;
}

/* Reads the sockets, then answers as Windows does: the size needed when the buffer is missing or
   too small, else the table. */
static DWORD get_table(void *table, DWORD *size, DWORD family, int tcp)
{
    if (!size || (family != AF_INET_WINDOWS && family != AF_INET6_WINDOWS))
        return ERROR_INVALID_PARAMETER;
    int v6 = family == AF_INET6_WINDOWS;
    const char *file = tcp ? (v6 ? "/proc/net/tcp6" : "/proc/net/tcp") : (v6 ? "/proc/net/udp6" : "/proc/net/udp");
    size_t rowSize = tcp ? (v6 ? sizeof(MIB_TCP6ROW_OWNER_PID) : sizeof(MIB_TCPROW_OWNER_PID))
                         : (v6 ? sizeof(MIB_UDP6ROW_OWNER_PID) : sizeof(MIB_UDPROW_OWNER_PID));
    Socket *sockets;
    DWORD error = ERROR_SUCCESS;
    long count = read_sockets(file, v6, tcp, &sockets, &error);
    if (count < 0)
        return error;

    size_t needed = TABLE_HEADER + (size_t)count * rowSize;
    if (!table || *size < needed)
    {
        free(sockets);
        *size = (DWORD)needed;
        return ERROR_INSUFFICIENT_BUFFER;
    }
    /* Only a table that fits needs its owners, so the size query skips the walk of every fd. */
    find_owners(sockets, (size_t)count);
    *(DWORD *)table = (DWORD)count;
    BYTE *rows = (BYTE *)table + TABLE_HEADER;
    for (long i = 0; i < count; i++)
    {
        Socket *s = &sockets[i];
        void *row = rows + (size_t)i * rowSize;
        if (tcp && !v6)
        {
            MIB_TCPROW_OWNER_PID *r = row;
            r->dwState = MIB_TCP_STATE_LISTEN;
            memcpy(&r->dwLocalAddr, s->local, 4);
            memcpy(&r->dwRemoteAddr, s->remote, 4);
            r->dwLocalPort = s->localPort;
            r->dwRemotePort = s->remotePort;
            r->dwOwningPid = s->pid;
        }
        else if (tcp)
        {
            MIB_TCP6ROW_OWNER_PID *r = row;
            memcpy(r->ucLocalAddr, s->local, 16);
            memcpy(r->ucRemoteAddr, s->remote, 16);
            r->dwLocalScopeId = s->scopeId;
            r->dwRemoteScopeId = 0;
            r->dwLocalPort = s->localPort;
            r->dwRemotePort = s->remotePort;
            r->dwState = MIB_TCP_STATE_LISTEN;
            r->dwOwningPid = s->pid;
        }
        else if (!v6)
        {
            MIB_UDPROW_OWNER_PID *r = row;
            memcpy(&r->dwLocalAddr, s->local, 4);
            r->dwLocalPort = s->localPort;
            r->dwOwningPid = s->pid;
        }
        else
        {
            MIB_UDP6ROW_OWNER_PID *r = row;
            memcpy(r->ucLocalAddr, s->local, 16);
            r->dwLocalScopeId = s->scopeId;
            r->dwLocalPort = s->localPort;
            r->dwOwningPid = s->pid;
        }
    }
    free(sockets);
    return ERROR_SUCCESS;
}

EXPORT DWORD GetExtendedTcpTable(void *tcpTable, DWORD *size, BOOL order, DWORD addressFamily,
                                 int tableClass, DWORD reserved)
{
    (void)order;
    (void)reserved;
    return tableClass == TCP_TABLE_OWNER_PID_LISTENER ? get_table(tcpTable, size, addressFamily, 1)
                                                      : ERROR_INVALID_PARAMETER;
}

EXPORT DWORD GetExtendedUdpTable(void *udpTable, DWORD *size, BOOL order, DWORD addressFamily,
                                 int tableClass, DWORD reserved)
{
    (void)order;
    (void)reserved;
    return tableClass == UDP_TABLE_OWNER_PID ? get_table(udpTable, size, addressFamily, 0)
                                             : ERROR_INVALID_PARAMETER;
}
