/*
 * rawsock.c —— Windows 原始套接字 + SIO_RCVALL（LiveCapture，src/Net.cs）的替身。
 * 只为在 Linux + Mono 上运行，由 run.sh 经 LD_PRELOAD 载入 Mono：
 * socket(AF_INET, SOCK_RAW, 0) 换成只放行 IPv4 的 AF_PACKET/SOCK_DGRAM 套接字；
 * bind() 到某 IPv4 地址时改为绑定持有该地址的网卡（ETH_P_ALL，收发两个方向，
 * 与 SIO_RCVALL 一样）；SOL_IP 选项（IP_HDRINCL 等）与 SIO_RCVALL ioctl 直接答成功。
 * 于是 Receive 收到该网卡上进出的完整 IPv4 包。
 * 其余调用原样交给 libc（dlsym RTLD_NEXT）。
 */
#define _GNU_SOURCE
#include <arpa/inet.h>
#include <dlfcn.h>
#include <errno.h>
#include <ifaddrs.h>
#include <linux/filter.h>
#include <linux/if_ether.h>
#include <linux/if_packet.h>
#include <net/if.h>
#include <netinet/in.h>
#include <stdarg.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

#define SIO_RCVALL 0x98000001u
#define MAXFD 4096

static unsigned char ours[MAXFD];   /* 哪些 fd 是替换出来的包套接字 */

static int is_ours(int fd) { return fd >= 0 && fd < MAXFD && ours[fd]; }

#define REAL(name) static __typeof__(name) *real; if (!real) real = dlsym(RTLD_NEXT, #name)

int socket(int domain, int type, int protocol)
{
    REAL(socket);
    if (domain != AF_INET || (type & 0xf) != SOCK_RAW || protocol != 0)
        return real(domain, type, protocol);
    /* 协议 0：bind 之前什么都不收；过滤器只放行 IPv4 */
    static struct sock_filter code[] = {
        BPF_STMT(BPF_LD | BPF_H | BPF_ABS, SKF_AD_OFF + SKF_AD_PROTOCOL),
        BPF_JUMP(BPF_JMP | BPF_JEQ | BPF_K, ETH_P_IP, 0, 1),
        BPF_STMT(BPF_RET | BPF_K, 0x40000),
        BPF_STMT(BPF_RET | BPF_K, 0),
    };
    struct sock_fprog prog = { 4, code };
    int fd = real(AF_PACKET, SOCK_DGRAM | (type & ~0xf), 0);
    if (fd >= 0 && setsockopt(fd, SOL_SOCKET, SO_ATTACH_FILTER, &prog, sizeof prog) != 0)
    {
        close(fd);
        return -1;
    }
    if (fd >= 0 && fd < MAXFD) ours[fd] = 1;
    return fd;
}

int bind(int fd, const struct sockaddr *addr, socklen_t len)
{
    REAL(bind);
    if (!is_ours(fd) || addr->sa_family != AF_INET)
        return real(fd, addr, len);
    /* 找持有该地址的网卡 */
    struct ifaddrs *list, *i;
    unsigned index = 0;
    if (getifaddrs(&list) != 0) return -1;
    for (i = list; i && !index; i = i->ifa_next)
        if (i->ifa_addr && i->ifa_addr->sa_family == AF_INET &&
            ((struct sockaddr_in *)i->ifa_addr)->sin_addr.s_addr == ((const struct sockaddr_in *)addr)->sin_addr.s_addr)
            index = if_nametoindex(i->ifa_name);
    freeifaddrs(list);
    if (!index) { errno = EADDRNOTAVAIL; return -1; }
    struct sockaddr_ll ll;
    memset(&ll, 0, sizeof ll);
    ll.sll_family = AF_PACKET;
    ll.sll_protocol = htons(ETH_P_ALL);
    ll.sll_ifindex = index;
    return real(fd, (struct sockaddr *)&ll, sizeof ll);
}

int setsockopt(int fd, int level, int name, const void *value, socklen_t len)
{
    REAL(setsockopt);
    if (is_ours(fd) && level == SOL_IP) return 0;
    return real(fd, level, name, value, len);
}

int ioctl(int fd, unsigned long request, ...)
{
    REAL(ioctl);
    va_list ap;
    va_start(ap, request);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    /* Mono 把 32 位控制码符号扩展成 64 位，只比低 32 位 */
    if (is_ours(fd) && (unsigned)request == SIO_RCVALL) return 0;
    return real(fd, request, arg);
}

int close(int fd)
{
    REAL(close);
    if (is_ours(fd)) ours[fd] = 0;
    return real(fd);
}
