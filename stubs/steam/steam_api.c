// Stand-in for the Steam client library steam_api64 (flat C API): lobbies, friends, rich presence and
// P2P packets shared by the game instances on this machine. Nothing leaves 127.0.0.1.
//
// Settings (environment of each game instance):
//   STEAM_STANDIN_USER=<id>:<persona name>  this instance's Steam user; unset = Steam isn't running
//   STEAM_STANDIN_FRIENDS=<id>,<id>,...     this user's friends
//   STEAM_STANDIN_DIR=<folder>              shared state, default /tmp/steam-standin
//   STEAM_STANDIN_APPID=<n>                 the game's app id, default 480
// State: <dir>/lobby_<id> and <dir>/user_<id>, "key value" lines (values %XX-escaped), read and written
// under flock(<dir>/lock). Each user listens on a loopback TCP port (in its user file); packets are
// framed [from u64][channel i32][length u32][bytes]; a sender's packets are held until the receiver accepts
// its P2P session. Asynchronous calls complete at once and are collected through ISteamUtils call results.
// Extra export: SteamStandIn_TakeInvite (the overlay's "accept invite"), used by the toolkit stand-in.
#include <stdbool.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <poll.h>
#include <pthread.h>
#include <signal.h>
#include <unistd.h>
#include <arpa/inet.h>
#include <netinet/in.h>
#include <netinet/tcp.h>
#include <sys/file.h>
#include <sys/socket.h>
#include <sys/stat.h>

#define API __attribute__((visibility("default")))
typedef uint64_t u64;
enum { MAXM = 64, MAXD = 48, MAXF = 64, MAXR = 16, MAXI = 16 };

typedef struct { int type, max, joinable, n, nd; u64 owner, mem[MAXM]; char key[MAXD][64], val[MAXD][512]; } Lobby;
typedef struct { int pid, port, nr, ni; u64 lobby, inv[MAXI][2]; char name[128], rk[MAXR][64], rv[MAXR][256]; } User;

static int inited = -1, lockfd = -1, lsock = -1, nfriends, appid = 480;
static u64 me, friends[MAXF];
static char dir[400], myname[128];
static char ifaces[5];

static void esc(FILE *f, const char *s) {
    if (!*s) { fputc('%', f); return; }   // lone % = empty
    for (; *s; s++) if ((unsigned char)*s <= ' ' || *s == '%') fprintf(f, "%%%02X", (unsigned char)*s); else fputc(*s, f);
}
static void unesc(char *d, const char *s, size_t cap) {
    size_t n = 0; unsigned x;
    for (; *s && n + 1 < cap; s++)
        if (*s == '%') { if (sscanf(s + 1, "%2x", &x) == 1) { d[n++] = (char)x; s += 2; } } else d[n++] = *s;
    d[n] = 0;
}
static void path(char *p, const char *kind, u64 id) { snprintf(p, 512, "%s/%s_%llu", dir, kind, (unsigned long long)id); }
static void lk(void) { flock(lockfd, LOCK_EX); }
static void ulk(void) { flock(lockfd, LOCK_UN); }

static bool load_user(u64 id, User *u) {
    char p[512], line[4096], a[64], b[1600], c[1600]; memset(u, 0, sizeof *u);
    path(p, "user", id); FILE *f = fopen(p, "r"); if (!f) return false;
    while (fgets(line, sizeof line, f)) {
        int k = sscanf(line, "%63s %1599s %1599s", a, b, c);
        if (k < 2) continue;
        if (!strcmp(a, "pid")) u->pid = atoi(b);
        else if (!strcmp(a, "port")) u->port = atoi(b);
        else if (!strcmp(a, "lobby")) u->lobby = strtoull(b, 0, 10);
        else if (!strcmp(a, "name")) unesc(u->name, b, sizeof u->name);
        else if (!strcmp(a, "rp") && k == 3 && u->nr < MAXR) { unesc(u->rk[u->nr], b, 64); unesc(u->rv[u->nr++], c, 256); }
        else if (!strcmp(a, "invite") && k == 3 && u->ni < MAXI) { u->inv[u->ni][0] = strtoull(b, 0, 10); u->inv[u->ni++][1] = strtoull(c, 0, 10); }
    }
    fclose(f); return true;
}
static void save_user(u64 id, const User *u) {
    char p[512]; path(p, "user", id); FILE *f = fopen(p, "w"); if (!f) return;
    fprintf(f, "pid %d\nport %d\nlobby %llu\nname ", u->pid, u->port, (unsigned long long)u->lobby); esc(f, u->name);
    for (int i = 0; i < u->nr; i++) { fputs("\nrp ", f); esc(f, u->rk[i]); fputc(' ', f); esc(f, u->rv[i]); }
    for (int i = 0; i < u->ni; i++) fprintf(f, "\ninvite %llu %llu", (unsigned long long)u->inv[i][0], (unsigned long long)u->inv[i][1]);
    fputc('\n', f); fclose(f);
}
static bool live(u64 id) {
    User u; if (id == me) return inited == 1;
    return load_user(id, &u) && u.pid > 0 && (kill(u.pid, 0) == 0 || errno == EPERM);
}
static void save_lobby(u64 id, const Lobby *l) {
    char p[512]; path(p, "lobby", id);
    if (l->n == 0) { unlink(p); return; }
    FILE *f = fopen(p, "w"); if (!f) return;
    fprintf(f, "type %d\nmax %d\njoinable %d\nowner %llu\n", l->type, l->max, l->joinable, (unsigned long long)l->owner);
    for (int i = 0; i < l->n; i++) fprintf(f, "member %llu\n", (unsigned long long)l->mem[i]);
    for (int i = 0; i < l->nd; i++) { fputs("data ", f); esc(f, l->key[i]); fputc(' ', f); esc(f, l->val[i]); fputc('\n', f); }
    fclose(f);
}
// Reads a lobby, dropping members whose game has gone (the next member becomes owner; no one left = no lobby).
static bool load_lobby(u64 id, Lobby *l) {
    char p[512], line[4096], a[64], b[1600], c[1600]; memset(l, 0, sizeof *l);
    path(p, "lobby", id); FILE *f = fopen(p, "r"); if (!f) return false;
    int n0 = 0;
    while (fgets(line, sizeof line, f)) {
        int k = sscanf(line, "%63s %1599s %1599s", a, b, c);
        if (k < 2) continue;
        if (!strcmp(a, "type")) l->type = atoi(b);
        else if (!strcmp(a, "max")) l->max = atoi(b);
        else if (!strcmp(a, "joinable")) l->joinable = atoi(b);
        else if (!strcmp(a, "owner")) l->owner = strtoull(b, 0, 10);
        else if (!strcmp(a, "member") && n0++ < MAXM) { u64 m = strtoull(b, 0, 10); if (live(m)) l->mem[l->n++] = m; }
        else if (!strcmp(a, "data") && k == 3 && l->nd < MAXD) { unesc(l->key[l->nd], b, 64); unesc(l->val[l->nd++], c, 512); }
    }
    fclose(f);
    bool own = false; for (int i = 0; i < l->n; i++) own |= l->mem[i] == l->owner;
    if (!own) l->owner = l->n ? l->mem[0] : 0;
    if (l->n != n0 || !own) save_lobby(id, l);
    return l->n > 0;
}
static void set_my_lobby(u64 lobby) { User u; load_user(me, &u); u.lobby = lobby; save_user(me, &u); }

// ---- P2P: a listener thread fills a queue; sends go over one outgoing connection per peer ----------
typedef struct Pkt { struct Pkt *next; u64 from; int ch; uint32_t len; unsigned char data[]; } Pkt;
static Pkt *qhead, *qtail;
static pthread_mutex_t qmu = PTHREAD_MUTEX_INITIALIZER;
static struct { u64 id; int fd; } outc[MAXF];
static int nout;

static void push(u64 from, int ch, const void *d, uint32_t len) {
    Pkt *p = malloc(sizeof *p + len); p->next = 0; p->from = from; p->ch = ch; p->len = len; memcpy(p->data, d, len);
    pthread_mutex_lock(&qmu); if (qtail) qtail->next = p; else qhead = p; qtail = p; pthread_mutex_unlock(&qmu);
}
static bool readn(int fd, void *b, size_t n) {
    for (size_t g = 0; g < n;) { ssize_t r = recv(fd, (char *)b + g, n - g, 0); if (r <= 0) return false; g += r; }
    return true;
}
static void *rx(void *arg) {
    struct pollfd fds[MAXF + 1]; int n = 1; fds[0].fd = lsock; fds[0].events = POLLIN;
    for (;;) {
        if (poll(fds, n, -1) < 0) continue;
        if (fds[0].revents & POLLIN) { int c = accept(lsock, 0, 0); if (c >= 0 && n <= MAXF) { fds[n].fd = c; fds[n++].events = POLLIN; } else if (c >= 0) close(c); }
        for (int i = 1; i < n; i++) {
            if (!fds[i].revents) continue;
            unsigned char h[16]; u64 from; int32_t ch; uint32_t len; void *buf = 0;
            bool ok = readn(fds[i].fd, h, 16);
            if (ok) { memcpy(&from, h, 8); memcpy(&ch, h + 8, 4); memcpy(&len, h + 12, 4); buf = malloc(len ? len : 1); ok = readn(fds[i].fd, buf, len); }
            if (ok) push(from, ch, buf, len);
            free(buf);
            if (!ok) { close(fds[i].fd); fds[i--] = fds[--n]; }
        }
    }
    return arg;
}
static void drop_out(int i) { close(outc[i].fd); outc[i] = outc[--nout]; }
static int conn_to(u64 id) {
    for (int i = 0; i < nout; i++) if (outc[i].id == id) return i;
    User u; lk(); bool ok = load_user(id, &u) && u.pid > 0; ulk();
    if (!ok || nout >= MAXF) return -1;
    int fd = socket(AF_INET, SOCK_STREAM, 0), one = 1;
    struct sockaddr_in a = { .sin_family = AF_INET, .sin_port = htons(u.port), .sin_addr.s_addr = htonl(INADDR_LOOPBACK) };
    struct timeval tv = { 2, 0 };
    setsockopt(fd, IPPROTO_TCP, TCP_NODELAY, &one, sizeof one); setsockopt(fd, SOL_SOCKET, SO_SNDTIMEO, &tv, sizeof tv);
    if (connect(fd, (struct sockaddr *)&a, sizeof a) < 0) { close(fd); return -1; }
    outc[nout].id = id; outc[nout].fd = fd; return nout++;
}
static bool sendall(int fd, const void *b, size_t n) {
    for (size_t s = 0; s < n;) { ssize_t r = send(fd, (const char *)b + s, n - s, MSG_NOSIGNAL); if (r <= 0) return false; s += r; }
    return true;
}

// ---- init -------------------------------------------------------------------------------------------
static bool init(void) {
    if (inited >= 0) return inited == 1;
    inited = 0;
    const char *u = getenv("STEAM_STANDIN_USER"), *fr = getenv("STEAM_STANDIN_FRIENDS"), *d = getenv("STEAM_STANDIN_DIR"), *ap = getenv("STEAM_STANDIN_APPID");
    char *colon; if (!u || !(me = strtoull(u, &colon, 10)) || *colon != ':') return false;
    snprintf(myname, sizeof myname, "%s", colon + 1);
    for (const char *s = fr; s && *s && nfriends < MAXF; s += strcspn(s, ",") + (s[strcspn(s, ",")] ? 1 : 0))
        if ((friends[nfriends] = strtoull(s, 0, 10))) nfriends++;
    if (ap) appid = atoi(ap);
    snprintf(dir, sizeof dir, "%s", d && *d ? d : "/tmp/steam-standin");
    mkdir(dir, 0777);
    char p[512]; snprintf(p, sizeof p, "%s/lock", dir);
    if ((lockfd = open(p, O_CREAT | O_RDWR, 0666)) < 0) return false;
    struct sockaddr_in a = { .sin_family = AF_INET, .sin_addr.s_addr = htonl(INADDR_LOOPBACK) }; socklen_t al = sizeof a;
    lsock = socket(AF_INET, SOCK_STREAM, 0);
    if (bind(lsock, (struct sockaddr *)&a, sizeof a) < 0 || listen(lsock, 16) < 0 || getsockname(lsock, (struct sockaddr *)&a, &al) < 0) return false;
    pthread_t t; pthread_create(&t, 0, rx, 0); pthread_detach(t);
    User us; lk(); load_user(me, &us);   // pending invites survive a restart; presence does not
    us.pid = getpid(); us.port = ntohs(a.sin_port); us.lobby = 0; us.nr = 0; snprintf(us.name, sizeof us.name, "%s", myname);
    save_user(me, &us); ulk();
    inited = 1; return true;
}
API bool SteamAPI_Init(void) { return init(); }
API bool SteamAPI_IsSteamRunning(void) { return init(); }
API void SteamAPI_Shutdown(void) {
    if (inited != 1) return;
    User u; lk(); load_user(me, &u);
    if (u.lobby) { Lobby l; if (load_lobby(u.lobby, &l)) { int j = 0; for (int i = 0; i < l.n; i++) if (l.mem[i] != me) l.mem[j++] = l.mem[i]; l.n = j; if (l.owner == me) l.owner = j ? l.mem[0] : 0; save_lobby(u.lobby, &l); } }
    u.pid = 0; u.lobby = 0; u.nr = 0; save_user(me, &u); ulk();
    while (nout) drop_out(0);
    inited = 0;
}
API void *SteamAPI_SteamMatchmaking_v009(void) { return init() ? &ifaces[0] : 0; }
API void *SteamAPI_SteamNetworking_v006(void) { return init() ? &ifaces[1] : 0; }
API void *SteamAPI_SteamUtils_v010(void) { return init() ? &ifaces[2] : 0; }
API void *SteamAPI_SteamFriends_v018(void) { return init() ? &ifaces[3] : 0; }
API void *SteamAPI_SteamUser_v023(void) { return init() ? &ifaces[4] : 0; }
API u64 SteamAPI_ISteamUser_GetSteamID(void *s) { return init() ? me : 0; }
API uint32_t SteamAPI_ISteamUtils_GetAppID(void *s) { return appid; }

// ---- call results (LobbyCreated_t 513, LobbyEnter_t 504, LobbyMatchList_t 510; 8-byte packing) -------
static struct { u64 h; int cb, size; unsigned char d[24]; } calls[64];
static u64 nextcall = 1;
static u64 post(int cb, const void *d, int size) {
    int i = nextcall % 64; calls[i].h = nextcall; calls[i].cb = cb; calls[i].size = size; memcpy(calls[i].d, d, size);
    return nextcall++;
}
API bool SteamAPI_ISteamUtils_IsAPICallCompleted(void *s, u64 h, bool *failed) {
    bool ok = h && calls[h % 64].h == h; if (failed) *failed = !ok; return ok;
}
API bool SteamAPI_ISteamUtils_GetAPICallResult(void *s, u64 h, void *buf, int size, int cb, bool *failed) {
    int i = h % 64; bool ok = h && calls[i].h == h && calls[i].cb == cb && size >= calls[i].size;
    if (ok) { memcpy(buf, calls[i].d, calls[i].size); calls[i].h = 0; }
    if (failed) *failed = !ok; return ok;
}

// ---- matchmaking ------------------------------------------------------------------------------------
static const char *ring(const char *s) { static char b[8][512]; static int k; k = (k + 1) % 8; snprintf(b[k], 512, "%s", s); return b[k]; }

API u64 SteamAPI_ISteamMatchmaking_CreateLobby(void *s, int type, int max) {
    if (!init()) return 0;
    Lobby l; memset(&l, 0, sizeof l); l.type = type; l.max = max; l.joinable = 1; l.owner = me; l.mem[l.n++] = me;
    char p[512]; snprintf(p, sizeof p, "%s/seq", dir);
    lk(); FILE *f = fopen(p, "r+"); if (!f) f = fopen(p, "w+");
    unsigned seq = 0; if (fscanf(f, "%u", &seq) != 1) seq = 0; seq++;
    rewind(f); fprintf(f, "%u\n", seq); fclose(f);
    u64 id = 0x0186000000000000ULL | seq;
    save_lobby(id, &l); set_my_lobby(id); ulk();
    struct { int32_t r; u64 lobby; } res = { 1, id };
    return post(513, &res, sizeof res);
}
API u64 SteamAPI_ISteamMatchmaking_JoinLobby(void *s, u64 id) {
    if (!init()) return 0;
    Lobby l; int resp = 1; lk();
    if (!load_lobby(id, &l)) resp = 2;            // doesn't exist
    else {
        bool in = false; for (int i = 0; i < l.n; i++) in |= l.mem[i] == me;
        if (!in && !l.joinable) resp = 3;         // not allowed
        else if (!in && l.n >= l.max) resp = 4;   // full
        else if (!in) { l.mem[l.n++] = me; save_lobby(id, &l); }
        if (resp == 1) set_my_lobby(id);
    }
    ulk();
    struct { u64 lobby; uint32_t perm; bool locked; uint32_t resp; } res = { id, 0, false, (uint32_t)resp };
    return post(504, &res, sizeof res);
}
API void SteamAPI_ISteamMatchmaking_LeaveLobby(void *s, u64 id) {
    if (!init()) return;
    Lobby l; lk();
    if (load_lobby(id, &l)) {
        int j = 0; for (int i = 0; i < l.n; i++) if (l.mem[i] != me) l.mem[j++] = l.mem[i];
        l.n = j; if (l.owner == me) l.owner = j ? l.mem[0] : 0; save_lobby(id, &l);
    }
    User u; load_user(me, &u); if (u.lobby == id) { u.lobby = 0; save_user(me, &u); }
    ulk();
}
static bool get_lobby(u64 id, Lobby *l) { if (!init()) return false; lk(); bool ok = load_lobby(id, l); ulk(); return ok; }
API int SteamAPI_ISteamMatchmaking_GetNumLobbyMembers(void *s, u64 id) { static Lobby l; return get_lobby(id, &l) ? l.n : 0; }
API u64 SteamAPI_ISteamMatchmaking_GetLobbyMemberByIndex(void *s, u64 id, int i) { static Lobby l; return get_lobby(id, &l) && i >= 0 && i < l.n ? l.mem[i] : 0; }
API u64 SteamAPI_ISteamMatchmaking_GetLobbyOwner(void *s, u64 id) { static Lobby l; return get_lobby(id, &l) ? l.owner : 0; }
API const char *SteamAPI_ISteamMatchmaking_GetLobbyData(void *s, u64 id, const char *key) {
    static Lobby l; if (get_lobby(id, &l)) for (int i = 0; i < l.nd; i++) if (!strcmp(l.key[i], key)) return ring(l.val[i]);
    return "";
}
API bool SteamAPI_ISteamMatchmaking_SetLobbyData(void *s, u64 id, const char *key, const char *val) {
    static Lobby l; if (!init()) return false;
    lk(); bool ok = load_lobby(id, &l) && l.owner == me;
    if (ok) {
        int i = 0; while (i < l.nd && strcmp(l.key[i], key)) i++;
        if (i == MAXD) ok = false;
        else { if (i == l.nd) snprintf(l.key[l.nd++], 64, "%s", key); snprintf(l.val[i], 512, "%s", val); save_lobby(id, &l); }
    }
    ulk(); return ok;
}
API bool SteamAPI_ISteamMatchmaking_SetLobbyJoinable(void *s, u64 id, bool j) {
    static Lobby l; if (!init()) return false;
    lk(); bool ok = load_lobby(id, &l) && l.owner == me; if (ok) { l.joinable = j; save_lobby(id, &l); } ulk(); return ok;
}
API bool SteamAPI_ISteamMatchmaking_RequestLobbyData(void *s, u64 id) { static Lobby l; return get_lobby(id, &l); }
API bool SteamAPI_ISteamMatchmaking_InviteUserToLobby(void *s, u64 id, u64 user) {
    User u; if (!init()) return false;
    lk(); load_user(user, &u); bool ok = u.ni < MAXI;   // reaches a friend whose game isn't running, too
    if (ok) { u.inv[u.ni][0] = id; u.inv[u.ni++][1] = me; save_user(user, &u); }
    ulk(); return ok;
}
// The overlay's part: takes the oldest pending invite for this user (false when there is none).
API bool SteamStandIn_TakeInvite(u64 *lobby, u64 *from) {
    User u; if (!init()) return false;
    lk(); bool ok = load_user(me, &u) && u.ni > 0;
    if (ok) { *lobby = u.inv[0][0]; *from = u.inv[0][1]; memmove(u.inv, u.inv + 1, sizeof u.inv[0] * --u.ni); save_user(me, &u); }
    ulk(); return ok;
}

static int nf, maxres = 50, nres; static char fk[8][64], fv[8][512]; static int fc[8]; static u64 res[256];
API void SteamAPI_ISteamMatchmaking_AddRequestLobbyListStringFilter(void *s, const char *k, const char *v, int cmp) {
    if (nf < 8) { snprintf(fk[nf], 64, "%s", k); snprintf(fv[nf], 512, "%s", v); fc[nf++] = cmp; }
}
API void SteamAPI_ISteamMatchmaking_AddRequestLobbyListDistanceFilter(void *s, int f) {}
API void SteamAPI_ISteamMatchmaking_AddRequestLobbyListResultCountFilter(void *s, int n) { maxres = n < 256 ? n : 256; }
// Public, joinable lobbies whose data pass the string filters (0 equal, 3 not equal).
API u64 SteamAPI_ISteamMatchmaking_RequestLobbyList(void *s) {
    if (!init()) return 0;
    static Lobby l; nres = 0; lk();
    DIR *d = opendir(dir); struct dirent *e;
    while (d && (e = readdir(d)) && nres < maxres) {
        if (strncmp(e->d_name, "lobby_", 6)) continue;
        u64 id = strtoull(e->d_name + 6, 0, 10);
        if (!load_lobby(id, &l) || l.type != 2 || !l.joinable) continue;
        bool pass = true;
        for (int i = 0; i < nf; i++) {
            const char *v = ""; for (int j = 0; j < l.nd; j++) if (!strcmp(l.key[j], fk[i])) v = l.val[j];
            int c = strcmp(v, fv[i]); pass &= fc[i] == 3 ? c != 0 : fc[i] == 0 ? c == 0 : true;
        }
        if (pass) res[nres++] = id;
    }
    if (d) closedir(d);
    ulk(); nf = 0; maxres = 50;
    uint32_t n = nres; return post(510, &n, sizeof n);
}
API u64 SteamAPI_ISteamMatchmaking_GetLobbyByIndex(void *s, int i) { return i >= 0 && i < nres ? res[i] : 0; }

// ---- networking -------------------------------------------------------------------------------------
API bool SteamAPI_ISteamNetworking_SendP2PPacket(void *s, u64 to, const void *d, uint32_t len, int type, int ch) {
    if (!init()) return false;
    if (to == me) { push(me, ch, d, len); return true; }
    unsigned char h[16]; int32_t c = ch; memcpy(h, &me, 8); memcpy(h + 8, &c, 4); memcpy(h + 12, &len, 4);
    for (int tries = 0; tries < 2; tries++) {
        int i = conn_to(to); if (i < 0) return false;
        if (sendall(outc[i].fd, h, 16) && sendall(outc[i].fd, d, len)) return true;
        drop_out(i);    // peer restarted or gone: look its port up again once
    }
    return false;
}
// A user's packets are held until this side accepts a P2P session with them (AcceptP2PSessionWithUser).
static u64 accepted[MAXF]; static int nacc;
static bool is_acc(u64 u) { if (u == me) return true; for (int i = 0; i < nacc; i++) if (accepted[i] == u) return true; return false; }
static Pkt **find(int ch) {
    Pkt **p = &qhead; while (*p && ((*p)->ch != ch || !is_acc((*p)->from))) p = &(*p)->next; return p;
}
API bool SteamAPI_ISteamNetworking_IsP2PPacketAvailable(void *s, uint32_t *size, int ch) {
    pthread_mutex_lock(&qmu); Pkt *p = *find(ch); if (p && size) *size = p->len; pthread_mutex_unlock(&qmu);
    return p != 0;
}
API bool SteamAPI_ISteamNetworking_ReadP2PPacket(void *s, void *dest, uint32_t cap, uint32_t *size, u64 *from, int ch) {
    pthread_mutex_lock(&qmu);
    Pkt **pp = find(ch), *p = *pp, *prev = 0;
    if (p) {
        for (Pkt *q = qhead; q && q != p; q = q->next) prev = q;
        *pp = p->next; if (qtail == p) qtail = prev;
    }
    pthread_mutex_unlock(&qmu);
    if (!p) return false;
    memcpy(dest, p->data, p->len < cap ? p->len : cap);
    if (size) *size = p->len < cap ? p->len : cap;
    if (from) *from = p->from;
    free(p); return true;
}
API bool SteamAPI_ISteamNetworking_AcceptP2PSessionWithUser(void *s, u64 u) {
    if (!init()) return false;
    pthread_mutex_lock(&qmu); if (!is_acc(u) && nacc < MAXF) accepted[nacc++] = u; pthread_mutex_unlock(&qmu);
    return true;
}
API bool SteamAPI_ISteamNetworking_AllowP2PPacketRelay(void *s, bool allow) { return init(); }
API bool SteamAPI_ISteamNetworking_CloseP2PSessionWithUser(void *s, u64 u) {
    pthread_mutex_lock(&qmu);   // closing forgets the session and the packets still waiting from that user
    for (int i = 0; i < nacc; i++) if (accepted[i] == u) accepted[i--] = accepted[--nacc];
    for (Pkt **p = &qhead, *q; (q = *p);) if (q->from == u) { *p = q->next; free(q); } else p = &q->next;
    qtail = 0; for (Pkt *q = qhead; q; q = q->next) qtail = q;
    pthread_mutex_unlock(&qmu);
    for (int i = 0; i < nout; i++) if (outc[i].id == u) { drop_out(i); return true; }
    return false;
}

// ---- friends ----------------------------------------------------------------------------------------
API const char *SteamAPI_ISteamFriends_GetPersonaName(void *s) { return init() ? myname : ""; }
API int SteamAPI_ISteamFriends_GetFriendCount(void *s, int flags) { return init() ? nfriends : 0; }
API u64 SteamAPI_ISteamFriends_GetFriendByIndex(void *s, int i, int flags) { return i >= 0 && i < nfriends ? friends[i] : 0; }
API bool SteamAPI_ISteamFriends_HasFriend(void *s, u64 id, int flags) {
    for (int i = 0; i < nfriends; i++) if (friends[i] == id) return true;
    return false;
}
API const char *SteamAPI_ISteamFriends_GetFriendPersonaName(void *s, u64 id) {
    User u; if (id == me) return myname;
    if (!init()) return "";
    lk(); bool ok = load_user(id, &u); ulk();
    return ok ? ring(u.name) : "[unknown]";
}
// FriendGameInfo_t: game id (app id in the low 24 bits) at 0, ip at 8, ports at 12/14, lobby at 16.
API bool SteamAPI_ISteamFriends_GetFriendGamePlayed(void *s, u64 id, void *info) {
    User u; if (!init()) return false;
    lk(); bool ok = load_user(id, &u) && live(id); ulk();
    memset(info, 0, 24);
    if (!ok) return false;
    u64 g = (u64)appid; memcpy(info, &g, 8); memcpy((char *)info + 16, &u.lobby, 8);
    return true;
}
API bool SteamAPI_ISteamFriends_SetRichPresence(void *s, const char *k, const char *v) {
    User u; if (!init()) return false;
    lk(); load_user(me, &u);
    int i = 0; while (i < u.nr && strcmp(u.rk[i], k)) i++;
    if (!*v) { if (i < u.nr) { u.nr--; memmove(u.rk[i], u.rk[i + 1], 64 * (u.nr - i)); memmove(u.rv[i], u.rv[i + 1], 256 * (u.nr - i)); } }
    else if (i < MAXR) { if (i == u.nr) snprintf(u.rk[u.nr++], 64, "%s", k); snprintf(u.rv[i], 256, "%s", v); }
    save_user(me, &u); ulk(); return true;
}
// The overlay's invite dialog: this stand-in invites every friend.
API void SteamAPI_ISteamFriends_ActivateGameOverlayInviteDialog(void *s, u64 lobby) {
    for (int i = 0; i < nfriends; i++) SteamAPI_ISteamMatchmaking_InviteUserToLobby(s, lobby, friends[i]);
}
