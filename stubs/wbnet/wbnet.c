// Stand-in for the mod's native transport library (wbnet.dll): carries messages between game instances
// on this machine over loopback TCP. The host listens on the address in the environment variable
// WBNET_BIND, "a.b.c.d[:port]" (default 127.0.0.1, port 0 = any free port). The join code is
// "WB" + 8 hex digits of the IPv4 address + 4 of the port + 2 of a checksum, e.g. WB7F0000019C4125;
// a guest connects only to 127.x.x.x or to its own WBNET_BIND address.
// Wire: frames of [u32 little-endian length][u8 type][payload], type 0 data, 1 ping, 2 pong, 3 bye (reason).
#include <arpa/inet.h>
#include <errno.h>
#include <fcntl.h>
#include <netinet/in.h>
#include <netinet/tcp.h>
#include <poll.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/socket.h>
#include <time.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))
#define MAXP 64
enum { F_DATA, F_PING, F_PONG, F_BYE };

typedef struct Ev { struct Ev *next; int kind, peer, len; unsigned char d[]; } Ev;
typedef struct { int id, fd, connecting, closing, rtt; double nextPing, closeBy; char bye[128];
    unsigned char *in, *out; int inlen, incap, outlen, outcap; } Peer;

static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;
static pthread_t th;
static int running, role, lfd = -1, wake[2] = { -1, -1 }, nextId = 1, np;
static Peer *peers[MAXP];
static Ev *qh, *qt;
static char ticket[32];

static double now_ms(void) { struct timespec t; clock_gettime(CLOCK_MONOTONIC, &t); return t.tv_sec * 1e3 + t.tv_nsec / 1e6; }

static void push(int kind, int peer, const void *d, int len)
{
    Ev *e = malloc(sizeof(Ev) + len + 1);
    e->next = NULL; e->kind = kind; e->peer = peer; e->len = len; memcpy(e->d, d, len);
    if (qt) qt->next = e; else qh = e;
    qt = e;
}
static void pushs(int kind, int peer, const char *s) { push(kind, peer, s, (int)strlen(s)); }
static void logf_(const char *fmt, ...) { char b[256]; va_list a; va_start(a, fmt); vsnprintf(b, sizeof b, fmt, a); va_end(a); pushs(4, -1, b); }

static void grow(unsigned char **b, int *cap, int need) { if (need > *cap) { *cap = need * 2; *b = realloc(*b, *cap); } }

static void frame(Peer *p, int type, const void *d, int len)
{
    grow(&p->out, &p->outcap, p->outlen + len + 5);
    unsigned char *o = p->out + p->outlen; unsigned n = len + 1;
    o[0] = n; o[1] = n >> 8; o[2] = n >> 16; o[3] = n >> 24; o[4] = type;
    memcpy(o + 5, d, len); p->outlen += len + 5;
}

static int flushf(Peer *p, int flags)
{
    while (p->outlen > 0 && !p->connecting) {
        ssize_t n = send(p->fd, p->out, p->outlen, MSG_NOSIGNAL | flags);
        if (n < 0) return errno == EAGAIN || errno == EWOULDBLOCK ? 0 : -1;
        memmove(p->out, p->out + n, p->outlen - n); p->outlen -= n;
    }
    return 0;
}
static int flush(Peer *p) { return flushf(p, MSG_DONTWAIT); }

static Peer *find(int id) { for (int i = 0; i < np; i++) if (peers[i]->id == id) return peers[i]; return NULL; }
static void poke(void) { if (wake[1] >= 0) { char c = 0; (void)!write(wake[1], &c, 1); } }

static Peer *add(int fd, int id)
{
    Peer *p = calloc(1, sizeof(Peer));
    p->fd = fd; p->id = id; p->rtt = -1;
    fcntl(fd, F_SETFL, fcntl(fd, F_GETFL) | O_NONBLOCK);
    int one = 1; setsockopt(fd, IPPROTO_TCP, TCP_NODELAY, &one, sizeof one);
    peers[np++] = p;
    return p;
}

// Closes and forgets peer i; a disconnect event with the reason unless it was kicked (already reported).
static void drop(int i, const char *reason)
{
    Peer *p = peers[i];
    if (!p->closing) pushs(2, p->id, p->bye[0] ? p->bye : reason);
    close(p->fd); free(p->in); free(p->out); free(p);
    peers[i] = peers[--np];
}

// Reads what has arrived; returns NULL while the link is up, else why it ended.
static const char *readp(Peer *p, char *why)
{
    const char *end = NULL;
    for (;;) {
        grow(&p->in, &p->incap, p->inlen + 65536);
        ssize_t n = recv(p->fd, p->in + p->inlen, p->incap - p->inlen, MSG_DONTWAIT);
        if (n == 0) { end = "The connection was closed"; break; }
        if (n < 0) { if (errno != EAGAIN && errno != EWOULDBLOCK) end = why, snprintf(why, 160, "Connection lost: %s", strerror(errno)); break; }
        p->inlen += n;
    }
    int off = 0;
    while (p->inlen - off >= 4) {
        unsigned char *f = p->in + off;
        int len = f[0] | f[1] << 8 | f[2] << 16 | f[3] << 24;
        if (p->inlen - off - 4 < len) break;
        unsigned char t = f[4], *d = f + 5; int dl = len - 1;
        if (p->closing) {}
        else if (t == F_DATA) push(3, p->id, d, dl);
        else if (t == F_PING) frame(p, F_PONG, d, dl);
        else if (t == F_PONG && dl == sizeof(double)) { double s; memcpy(&s, d, sizeof s); p->rtt = (int)(now_ms() - s + 0.5); }
        else if (t == F_BYE) snprintf(p->bye, sizeof p->bye, "%.*s", dl, (char *)d);
        off += 4 + len;
    }
    memmove(p->in, p->in + off, p->inlen - off); p->inlen -= off;
    return end ? end : flush(p) < 0 ? "Connection lost" : NULL;
}

static void *loop(void *arg)
{
    (void)arg;
    struct pollfd fds[MAXP + 2]; Peer *pp[MAXP]; char why[160];
    pthread_mutex_lock(&mu);
    while (running) {
        int n = 0, k = np;
        fds[n++] = (struct pollfd){ wake[0], POLLIN, 0 };
        fds[n++] = (struct pollfd){ lfd, POLLIN, 0 };
        for (int i = 0; i < k; i++) {
            pp[i] = peers[i];
            fds[n++] = (struct pollfd){ pp[i]->fd, pp[i]->connecting ? POLLOUT : POLLIN | (pp[i]->outlen ? POLLOUT : 0), 0 };
        }
        pthread_mutex_unlock(&mu);
        poll(fds, n, 50);
        pthread_mutex_lock(&mu);
        if (!running) break;
        if (fds[0].revents) { char b[64]; while (read(wake[0], b, sizeof b) > 0) {} }
        if (fds[1].revents & POLLIN) {
            struct sockaddr_in a; socklen_t al; int fd;
            while (np < MAXP && (al = sizeof a, fd = accept(lfd, (struct sockaddr *)&a, &al)) >= 0) {
                Peer *p = add(fd, nextId++);
                pushs(1, p->id, "");
                logf_("peer %d connected from %s:%d", p->id, inet_ntoa(a.sin_addr), ntohs(a.sin_port));
            }
        }
        double now = now_ms();
        for (int i = 0; i < k; i++) {
            Peer *p = pp[i]; short re = fds[i + 2].revents; const char *end = NULL;
            if (p->connecting) {
                if (!re) continue;
                int err = 0; socklen_t el = sizeof err;
                getsockopt(p->fd, SOL_SOCKET, SO_ERROR, &err, &el);
                if (err) { snprintf(why, sizeof why, "Couldn't connect to the host: %s", strerror(err)); end = why; }
                else { p->connecting = 0; pushs(1, p->id, ""); }
            }
            else if (re & (POLLIN | POLLHUP | POLLERR)) end = readp(p, why);
            if (!end && !p->connecting && !p->closing && now >= p->nextPing) { frame(p, F_PING, &now, sizeof now); p->nextPing = now + 1000; }
            if (!end && flush(p) < 0) end = "Connection lost";
            if (!end && p->closing && p->outlen == 0) shutdown(p->fd, SHUT_WR);
            if (!end && p->closing && now > p->closeBy) end = "closed";
            if (end) for (int j = 0; j < np; j++) if (peers[j] == p) { drop(j, end); break; }
        }
    }
    pthread_mutex_unlock(&mu);
    return NULL;
}

static int start(void)
{
    if (pipe(wake)) return -1;
    fcntl(wake[0], F_SETFL, O_NONBLOCK); fcntl(wake[1], F_SETFL, O_NONBLOCK);
    running = 1;
    return pthread_create(&th, NULL, loop, NULL) ? -1 : 0;
}

// The WBNET_BIND setting: address and port, in host byte order.
static void setting(unsigned *ip, unsigned *port)
{
    char b[64]; const char *s = getenv("WBNET_BIND");
    snprintf(b, sizeof b, "%s", s && *s ? s : "127.0.0.1");
    char *c = strchr(b, ':'); *port = 0;
    if (c) { *c = 0; *port = atoi(c + 1); }
    struct in_addr a; *ip = inet_aton(b, &a) ? ntohl(a.s_addr) : 0x7F000001;
}

static unsigned char sum(unsigned ip, unsigned port) { return (unsigned char)((ip >> 24) + (ip >> 16) + (ip >> 8) + ip + (port >> 8) + port) ^ 0x5A; }

EXPORT int wbnet_version(void) { return 1; }

EXPORT void wbnet_shutdown(void)
{
    pthread_mutex_lock(&mu);
    int was = running; running = 0;
    for (int i = 0; i < np; i++) {
        Peer *p = peers[i];
        if (!p->closing && !p->connecting) {
            frame(p, F_BYE, role == 1 ? "The host closed the session" : "The guest left", role == 1 ? 27 : 14);
            fcntl(p->fd, F_SETFL, fcntl(p->fd, F_GETFL) & ~O_NONBLOCK);
            struct timeval tv = { 0, 300000 }; setsockopt(p->fd, SOL_SOCKET, SO_SNDTIMEO, &tv, sizeof tv);
            flushf(p, 0);
        }
        shutdown(p->fd, SHUT_WR);
    }
    poke();
    pthread_mutex_unlock(&mu);
    if (was) pthread_join(th, NULL);
    // Wait briefly for the other sides to close too, so nothing we send is cut off by a reset.
    double until = now_ms() + 300;
    for (int i = 0; i < np; i++) {
        char b[4096]; struct pollfd f = { peers[i]->fd, POLLIN, 0 };
        while (now_ms() < until && poll(&f, 1, 20) >= 0) { if ((f.revents & POLLIN) && recv(f.fd, b, sizeof b, MSG_DONTWAIT) > 0) continue; if (f.revents) break; }
    }
    pthread_mutex_lock(&mu);
    while (np) { Peer *p = peers[--np]; close(p->fd); free(p->in); free(p->out); free(p); }
    while (qh) { Ev *e = qh; qh = e->next; free(e); }
    qt = NULL;
    if (lfd >= 0) close(lfd);
    if (wake[0] >= 0) { close(wake[0]); close(wake[1]); }
    lfd = wake[0] = wake[1] = -1; role = 0; ticket[0] = 0; nextId = 1;
    pthread_mutex_unlock(&mu);
}

EXPORT int wbnet_host(int mode)
{
    (void)mode;
    wbnet_shutdown();
    unsigned ip, port; setting(&ip, &port);
    struct sockaddr_in a = { .sin_family = AF_INET, .sin_port = htons(port), .sin_addr.s_addr = htonl(ip) };
    socklen_t al = sizeof a; int one = 1;
    lfd = socket(AF_INET, SOCK_STREAM, 0);
    setsockopt(lfd, SOL_SOCKET, SO_REUSEADDR, &one, sizeof one);
    if (bind(lfd, (struct sockaddr *)&a, sizeof a) || listen(lfd, 16) || getsockname(lfd, (struct sockaddr *)&a, &al)) {
        fprintf(stderr, "wbnet: can't listen on %08X:%u: %s\n", ip, port, strerror(errno));
        close(lfd); lfd = -1; return -1;
    }
    fcntl(lfd, F_SETFL, O_NONBLOCK);
    port = ntohs(a.sin_port);
    pthread_mutex_lock(&mu);
    role = 1;
    snprintf(ticket, sizeof ticket, "WB%08X%04X%02X", ip, port, sum(ip, port));
    logf_("listening on %s:%u", inet_ntoa(a.sin_addr), port);
    pushs(5, -1, ticket);
    pthread_mutex_unlock(&mu);
    return start();
}

EXPORT int wbnet_join(const char *code, int mode)
{
    (void)mode;
    unsigned ip, port, ck, bip, bport; char tail;
    if (strlen(code) != 16 || strncasecmp(code, "WB", 2) || strspn(code + 2, "0123456789abcdefABCDEF") != 14
        || sscanf(code + 2, "%8x%4x%2x%c", &ip, &port, &ck, &tail) != 3 || ck != sum(ip, port) || !port) return -2;
    setting(&bip, &bport);
    if (ip >> 24 != 127 && ip != bip) return -2;
    wbnet_shutdown();
    struct sockaddr_in a = { .sin_family = AF_INET, .sin_port = htons(port), .sin_addr.s_addr = htonl(ip) };
    int fd = socket(AF_INET, SOCK_STREAM, 0);
    pthread_mutex_lock(&mu);
    role = 2;
    Peer *p = add(fd, 0);
    p->connecting = 1;
    logf_("connecting to %s:%u", inet_ntoa(a.sin_addr), port);
    if (connect(fd, (struct sockaddr *)&a, sizeof a) == 0) { p->connecting = 0; pushs(1, 0, ""); }
    else if (errno != EINPROGRESS) {
        char why[160]; snprintf(why, sizeof why, "Couldn't connect to the host: %s", strerror(errno));
        drop(0, why);
    }
    pthread_mutex_unlock(&mu);
    return start();
}

EXPORT int wbnet_ticket(unsigned char *buf, int cap)
{
    pthread_mutex_lock(&mu);
    int n = (int)strlen(ticket);
    if (n > cap) n = 0;
    memcpy(buf, ticket, n);
    pthread_mutex_unlock(&mu);
    return n;
}

EXPORT int wbnet_send(int peer, int reliable, const unsigned char *data, int len)
{
    (void)reliable;
    pthread_mutex_lock(&mu);
    Peer *p = find(peer); int r = -1;
    if (p && !p->closing) {
        frame(p, F_DATA, data, len);
        flush(p);
        if (p->outlen) poke();
        r = 1;
    }
    pthread_mutex_unlock(&mu);
    return r;
}

EXPORT int wbnet_poll(int *kind, int *peer, unsigned char *buf, int cap)
{
    pthread_mutex_lock(&mu);
    Ev *e = qh; int r = -1;
    if (e) {
        *kind = e->kind; *peer = e->peer; r = e->len;
        if (e->len > cap) r = -(e->len + 2);
        else { memcpy(buf, e->d, e->len); qh = e->next; if (!qh) qt = NULL; free(e); }
    }
    pthread_mutex_unlock(&mu);
    return r;
}

EXPORT int wbnet_rtt_ms(int peer, int *pathKind)
{
    pthread_mutex_lock(&mu);
    Peer *p = find(peer);
    int r = p ? p->rtt : -1;
    *pathKind = p ? 1 : 0;
    pthread_mutex_unlock(&mu);
    return r;
}

EXPORT void wbnet_kick(int peer)
{
    pthread_mutex_lock(&mu);
    Peer *p = find(peer);
    if (p && !p->closing) {
        const char *why = role == 1 ? "Kicked by the host" : "Dropped by the guest";
        frame(p, F_BYE, why, (int)strlen(why));
        flush(p);
        p->closing = 1; p->closeBy = now_ms() + 2000;
        pushs(2, peer, "Kicked");
        poke();
    }
    pthread_mutex_unlock(&mu);
}
