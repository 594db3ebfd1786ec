/*
 * Stand-in for the Windows IP Helper API (iphlpapi.dll) on Linux.
 *
 * Exports only what the service's SocketEnumerator and the doctor's EStats probe call:
 * GetExtendedTcpTable / GetExtendedUdpTable (owner-PID tables, AF_INET and AF_INET6) and
 * SetPerTcpConnectionEStats / GetPerTcpConnectionEStats (the data counters), with the Windows
 * signatures, table and row layouts and return codes. The tables come from the kernel's own
 * /proc/net/{tcp,tcp6,udp,udp6}, each socket's owner from the socket:[inode] links under
 * /proc/<pid>/fd, and the data counters from the kernel's tcp_info via NETLINK_SOCK_DIAG.
 * Built by stubs/iphlpapi/iphlpapi.targets when not on Windows.
 */
#include <dirent.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <fcntl.h>
#include <unistd.h>
#include <arpa/inet.h>
#include <sys/socket.h>
#include <linux/netlink.h>
#include <linux/rtnetlink.h>
#include <linux/sock_diag.h>
#include <linux/inet_diag.h>
#include <linux/tcp.h>

#define NO_ERROR 0
#define ERROR_INVALID_PARAMETER 87
#define ERROR_NOT_SUPPORTED 50
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NOT_FOUND 1168
#define WIN_AF_INET 2
#define WIN_AF_INET6 23
#define TCP_TABLE_OWNER_PID_ALL 5
#define UDP_TABLE_OWNER_PID 1
#define TcpConnectionEstatsData 1

typedef uint32_t DWORD;

typedef struct { DWORD State, LocalAddr, LocalPort, RemoteAddr, RemotePort; } MIB_TCPROW;
typedef struct { DWORD State, LocalAddr, LocalPort, RemoteAddr, RemotePort, OwningPid; } MIB_TCPROW_OWNER_PID;
typedef struct {
    uint8_t LocalAddr[16]; DWORD LocalScopeId, LocalPort;
    uint8_t RemoteAddr[16]; DWORD RemoteScopeId, RemotePort, State, OwningPid;
} MIB_TCP6ROW_OWNER_PID;
typedef struct { DWORD LocalAddr, LocalPort, OwningPid; } MIB_UDPROW_OWNER_PID;
typedef struct { uint8_t LocalAddr[16]; DWORD LocalScopeId, LocalPort, OwningPid; } MIB_UDP6ROW_OWNER_PID;

typedef struct {
    uint64_t DataBytesOut, DataSegsOut, DataBytesIn, DataSegsIn, SegsOut, SegsIn;
    DWORD SoftErrors, SoftErrorReason, SndUna, SndNxt, SndMax;
    uint64_t ThruBytesAcked;
    DWORD RcvNxt;
    uint64_t ThruBytesReceived;
} TCP_ESTATS_DATA_ROD_v0;

/* One socket of a /proc/net table; addresses in network byte order, ports in host order. */
typedef struct {
    uint8_t laddr[16], raddr[16];
    uint16_t lport, rport;
    DWORD state, pid;
    unsigned long inode;
} entry;

/* Linux TCP states (include/net/tcp_states.h numbering, as /proc shows them) to MIB_TCP_STATE. */
static const DWORD mib_state[] = { 0, 5, 3, 4, 6, 7, 11, 1, 8, 10, 2, 9, 4 };

static int is_v4_mapped(const uint8_t *a)
{
    static const uint8_t prefix[12] = { 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0xff, 0xff };
    return memcmp(a, prefix, 12) == 0;
}

static void parse_addr(const char *hex, uint8_t *out)
{
    /* /proc prints each 32-bit word of the address as the host reads it, so copying the parsed
       word back into memory restores network byte order. */
    size_t words = strlen(hex) / 8;
    memset(out, 0, 16);
    for (size_t i = 0; i < words && i < 4; i++) {
        char w[9];
        memcpy(w, hex + i * 8, 8);
        w[8] = 0;
        uint32_t v = (uint32_t)strtoul(w, NULL, 16);
        memcpy(out + i * 4, &v, 4);
    }
}

/* Appends the rows of one /proc/net file. v4 != 0 keeps IPv4 rows (and IPv4-mapped rows of an
   IPv6 file, turned into IPv4, as Windows lists a dual-mode socket's IPv4 connection); v4 == 0
   keeps the native IPv6 rows. */
static void read_table(const char *path, int v6file, int v4, int tcp, entry **rows, size_t *n, size_t *cap)
{
    FILE *f = fopen(path, "r");
    if (!f) return;
    char line[512], la[65], ra[65];
    unsigned lp, rp, st;
    unsigned long inode;
    if (!fgets(line, sizeof line, f)) { fclose(f); return; }
    while (fgets(line, sizeof line, f)) {
        if (sscanf(line, " %*d: %64[0-9A-Fa-f]:%X %64[0-9A-Fa-f]:%X %X %*s %*s %*s %*s %*s %lu",
                   la, &lp, ra, &rp, &st, &inode) != 6)
            continue;
        entry e = { .lport = (uint16_t)lp, .rport = (uint16_t)rp, .inode = inode };
        e.state = tcp && st < sizeof mib_state / sizeof mib_state[0] ? mib_state[st] : 0;
        parse_addr(la, e.laddr);
        parse_addr(ra, e.raddr);
        if (v6file) {
            if (is_v4_mapped(e.laddr) != (v4 != 0)) continue;
            if (v4) {
                memmove(e.laddr, e.laddr + 12, 4);
                memmove(e.raddr, e.raddr + 12, 4);
            }
        } else if (!v4) {
            continue;
        }
        if (*n == *cap) {
            *cap = *cap ? *cap * 2 : 64;
            *rows = realloc(*rows, *cap * sizeof(entry));
        }
        (*rows)[(*n)++] = e;
    }
    fclose(f);
}

static int cmp_inode(const void *a, const void *b)
{
    unsigned long x = *(const unsigned long *)a, y = *(const unsigned long *)b;
    return x < y ? -1 : x > y;
}

/* Finds each row's owning process by scanning every /proc/<pid>/fd for its socket:[inode]. Rows
   whose owner cannot be seen (no inode, or another user's process) keep PID 0. */
static void resolve_pids(entry *rows, size_t n)
{
    unsigned long *inodes = malloc((n ? n : 1) * sizeof *inodes);
    DWORD *owners = calloc(n ? n : 1, sizeof *owners);
    size_t m = 0, left;
    for (size_t i = 0; i < n; i++)
        if (rows[i].inode) inodes[m++] = rows[i].inode;
    qsort(inodes, m, sizeof *inodes, cmp_inode);
    left = m;
    DIR *proc = left ? opendir("/proc") : NULL;
    struct dirent *p;
    while (proc && left && (p = readdir(proc))) {
        char *end;
        long pid = strtol(p->d_name, &end, 10);
        if (*end || pid <= 0) continue;
        char path[64], link[64];
        snprintf(path, sizeof path, "/proc/%ld/fd", pid);
        DIR *fds = opendir(path);
        if (!fds) continue;
        struct dirent *fd;
        while (left && (fd = readdir(fds))) {
            ssize_t len = readlinkat(dirfd(fds), fd->d_name, link, sizeof link - 1);
            unsigned long ino;
            if (len <= 0) continue;
            link[len] = 0;
            if (sscanf(link, "socket:[%lu]", &ino) != 1) continue;
            unsigned long *hit = bsearch(&ino, inodes, m, sizeof *inodes, cmp_inode);
            if (hit && !owners[hit - inodes]) {
                owners[hit - inodes] = (DWORD)pid;
                left--;
            }
        }
        closedir(fds);
    }
    if (proc) closedir(proc);
    for (size_t i = 0; i < n; i++) {
        unsigned long *hit = rows[i].inode ? bsearch(&rows[i].inode, inodes, m, sizeof *inodes, cmp_inode) : NULL;
        rows[i].pid = hit ? owners[hit - inodes] : 0;
    }
    free(inodes);
    free(owners);
}

static int cmp_entry(const void *a, const void *b)
{
    const entry *x = a, *y = b;
    int c = memcmp(x->laddr, y->laddr, 16);
    if (c) return c;
    if (x->lport != y->lport) return x->lport < y->lport ? -1 : 1;
    c = memcmp(x->raddr, y->raddr, 16);
    if (c) return c;
    return x->rport < y->rport ? -1 : x->rport > y->rport;
}

static DWORD port_dword(uint16_t port) { return htons(port); }

/* Shared body of the two table calls: collects the rows, answers the sizing call, then writes
   DWORD dwNumEntries followed by the rows in the layout of the table class. */
static DWORD get_table(void *table, DWORD *size, int order, unsigned af, int tcp)
{
    if (!size) return ERROR_INVALID_PARAMETER;
    if (af != WIN_AF_INET && af != WIN_AF_INET6) return ERROR_INVALID_PARAMETER;
    int v4 = af == WIN_AF_INET;
    entry *rows = NULL;
    size_t n = 0, cap = 0;
    if (v4) read_table(tcp ? "/proc/net/tcp" : "/proc/net/udp", 0, 1, tcp, &rows, &n, &cap);
    read_table(tcp ? "/proc/net/tcp6" : "/proc/net/udp6", 1, v4, tcp, &rows, &n, &cap);

    size_t row_size = tcp ? (v4 ? sizeof(MIB_TCPROW_OWNER_PID) : sizeof(MIB_TCP6ROW_OWNER_PID))
                          : (v4 ? sizeof(MIB_UDPROW_OWNER_PID) : sizeof(MIB_UDP6ROW_OWNER_PID));
    DWORD needed = (DWORD)(sizeof(DWORD) + n * row_size);
    if (!table || *size < needed) {
        *size = needed;
        free(rows);
        return ERROR_INSUFFICIENT_BUFFER;
    }
    resolve_pids(rows, n);
    if (order) qsort(rows, n, sizeof(entry), cmp_entry);

    *(DWORD *)table = (DWORD)n;
    uint8_t *out = (uint8_t *)table + sizeof(DWORD);
    for (size_t i = 0; i < n; i++, out += row_size) {
        entry *e = &rows[i];
        if (tcp && v4) {
            MIB_TCPROW_OWNER_PID r = { e->state, 0, port_dword(e->lport), 0, port_dword(e->rport), e->pid };
            memcpy(&r.LocalAddr, e->laddr, 4);
            memcpy(&r.RemoteAddr, e->raddr, 4);
            memcpy(out, &r, sizeof r);
        } else if (tcp) {
            MIB_TCP6ROW_OWNER_PID r = { .LocalPort = port_dword(e->lport), .RemotePort = port_dword(e->rport),
                                        .State = e->state, .OwningPid = e->pid };
            memcpy(r.LocalAddr, e->laddr, 16);
            memcpy(r.RemoteAddr, e->raddr, 16);
            memcpy(out, &r, sizeof r);
        } else if (v4) {
            MIB_UDPROW_OWNER_PID r = { 0, port_dword(e->lport), e->pid };
            memcpy(&r.LocalAddr, e->laddr, 4);
            memcpy(out, &r, sizeof r);
        } else {
            MIB_UDP6ROW_OWNER_PID r = { .LocalPort = port_dword(e->lport), .OwningPid = e->pid };
            memcpy(r.LocalAddr, e->laddr, 16);
            memcpy(out, &r, sizeof r);
        }
    }
    free(rows);
    return NO_ERROR;
}

DWORD GetExtendedTcpTable(void *pTcpTable, DWORD *pdwSize, int bOrder, unsigned ulAf, int TableClass, unsigned Reserved)
{
    (void)Reserved;
    if (TableClass != TCP_TABLE_OWNER_PID_ALL) return ERROR_NOT_SUPPORTED;
    return get_table(pTcpTable, pdwSize, bOrder, ulAf, 1);
}

DWORD GetExtendedUdpTable(void *pUdpTable, DWORD *pdwSize, int bOrder, unsigned ulAf, int TableClass, unsigned Reserved)
{
    (void)Reserved;
    if (TableClass != UDP_TABLE_OWNER_PID) return ERROR_NOT_SUPPORTED;
    return get_table(pUdpTable, pdwSize, bOrder, ulAf, 0);
}

/* Asks the kernel (sock_diag, exact socket lookup) for the tcp_info of the connection a row
   names. Returns NO_ERROR, ERROR_NOT_FOUND when no such socket exists, or ERROR_NOT_SUPPORTED
   when the kernel cannot be asked. */
static DWORD query_tcp_info(const MIB_TCPROW *row, int family, struct tcp_info *info)
{
    struct {
        struct nlmsghdr nh;
        struct inet_diag_req_v2 req;
    } msg;
    memset(&msg, 0, sizeof msg);
    msg.nh.nlmsg_len = sizeof msg;
    msg.nh.nlmsg_type = SOCK_DIAG_BY_FAMILY;
    msg.nh.nlmsg_flags = NLM_F_REQUEST;
    msg.req.sdiag_family = (uint8_t)family;
    msg.req.sdiag_protocol = IPPROTO_TCP;
    msg.req.idiag_ext = 1 << (INET_DIAG_INFO - 1);
    msg.req.idiag_states = ~0u;
    msg.req.id.idiag_sport = (uint16_t)row->LocalPort;
    msg.req.id.idiag_dport = (uint16_t)row->RemotePort;
    msg.req.id.idiag_cookie[0] = msg.req.id.idiag_cookie[1] = INET_DIAG_NOCOOKIE;
    if (family == AF_INET) {
        msg.req.id.idiag_src[0] = row->LocalAddr;
        msg.req.id.idiag_dst[0] = row->RemoteAddr;
    } else {
        msg.req.id.idiag_src[2] = msg.req.id.idiag_dst[2] = htonl(0xffff);
        msg.req.id.idiag_src[3] = row->LocalAddr;
        msg.req.id.idiag_dst[3] = row->RemoteAddr;
    }

    int fd = socket(AF_NETLINK, SOCK_DGRAM | SOCK_CLOEXEC, NETLINK_SOCK_DIAG);
    if (fd < 0) return ERROR_NOT_SUPPORTED;
    struct sockaddr_nl kernel = { .nl_family = AF_NETLINK };
    DWORD rc = ERROR_NOT_SUPPORTED;
    long buf[2048];
    ssize_t len;
    if (sendto(fd, &msg, sizeof msg, 0, (struct sockaddr *)&kernel, sizeof kernel) == (ssize_t)sizeof msg &&
        (len = recv(fd, buf, sizeof buf, 0)) > 0) {
        struct nlmsghdr *h = (struct nlmsghdr *)buf;
        for (; NLMSG_OK(h, len); h = NLMSG_NEXT(h, len)) {
            if (h->nlmsg_type == NLMSG_ERROR) {
                rc = ERROR_NOT_FOUND;
                break;
            }
            if (h->nlmsg_type != SOCK_DIAG_BY_FAMILY) continue;
            struct inet_diag_msg *d = NLMSG_DATA(h);
            int alen = (int)(h->nlmsg_len - NLMSG_LENGTH(sizeof *d));
            for (struct rtattr *a = (struct rtattr *)(d + 1); RTA_OK(a, alen); a = RTA_NEXT(a, alen)) {
                if (a->rta_type != INET_DIAG_INFO) continue;
                size_t n = RTA_PAYLOAD(a) < sizeof *info ? RTA_PAYLOAD(a) : sizeof *info;
                memset(info, 0, sizeof *info);
                memcpy(info, RTA_DATA(a), n);
                if (n < offsetof(struct tcp_info, tcpi_bytes_sent) + sizeof info->tcpi_bytes_sent)
                    info->tcpi_bytes_sent = info->tcpi_bytes_acked; /* kernels before 5.5 */
                rc = NO_ERROR;
            }
            break;
        }
    }
    close(fd);
    return rc;
}

/* An IPv4 row may belong to an IPv4 socket or to a dual-mode IPv6 one. */
static DWORD connection_info(const MIB_TCPROW *row, struct tcp_info *info)
{
    DWORD rc = query_tcp_info(row, AF_INET, info);
    return rc == ERROR_NOT_FOUND ? query_tcp_info(row, AF_INET6, info) : rc;
}

/* Linux keeps these counters for every connection, so enabling collection only checks that the
   connection exists. */
DWORD SetPerTcpConnectionEStats(MIB_TCPROW *Row, int EstatsType, uint8_t *Rw, DWORD RwVersion, DWORD RwSize, DWORD Offset)
{
    (void)Offset;
    if (EstatsType != TcpConnectionEstatsData) return ERROR_NOT_SUPPORTED;
    if (!Row || !Rw || RwVersion != 0 || RwSize != 1) return ERROR_INVALID_PARAMETER;
    struct tcp_info info;
    return connection_info(Row, &info);
}

DWORD GetPerTcpConnectionEStats(MIB_TCPROW *Row, int EstatsType, uint8_t *Rw, DWORD RwVersion, DWORD RwSize,
                                void *Ros, DWORD RosVersion, DWORD RosSize, void *Rod, DWORD RodVersion, DWORD RodSize)
{
    (void)Ros; (void)RosVersion; (void)RosSize;
    if (EstatsType != TcpConnectionEstatsData) return ERROR_NOT_SUPPORTED;
    if (!Row || (Rw && (RwVersion != 0 || RwSize != 1)) ||
        (Rod && (RodVersion != 0 || RodSize != sizeof(TCP_ESTATS_DATA_ROD_v0))))
        return ERROR_INVALID_PARAMETER;
    struct tcp_info info;
    DWORD rc = connection_info(Row, &info);
    if (rc != NO_ERROR) return rc;
    if (Rw) *Rw = 1;
    if (Rod) {
        TCP_ESTATS_DATA_ROD_v0 d = {
            .DataBytesOut = info.tcpi_bytes_sent, .DataSegsOut = info.tcpi_data_segs_out,
            .DataBytesIn = info.tcpi_bytes_received, .DataSegsIn = info.tcpi_data_segs_in,
            .SegsOut = info.tcpi_segs_out, .SegsIn = info.tcpi_segs_in,
            .ThruBytesAcked = info.tcpi_bytes_acked, .ThruBytesReceived = info.tcpi_bytes_received,
        };
        memcpy(Rod, &d, sizeof d);
    }
    return NO_ERROR;
}
