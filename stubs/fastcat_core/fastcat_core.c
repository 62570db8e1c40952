/*
 * Stand-in for the native library fastcat_core on Linux (the real engine drives phones
 * over USB: AOA, RNDIS, usbmux, and relays their traffic; it can't be had here).
 * Exports what FastCat's FastCatCore binding calls and reports through its callback
 * as (tag, line), UTF-8:
 *  - relay: a real TCP relay on 127.0.0.1:<port>; every client is one relayed connection
 *    whose bytes are sent back and counted both ways; once a second the status line
 *    "在线设备 N · ↓ x/s ↑ y/s · 累计 ↓ a ↑ b · 运行 hh:mm:ss".
 *  - usb / ios: device events read from the file named by FASTCAT_CORE_FEED, one
 *    "<tag> <line>" a line (tag relay, ios-host or rndis-host), reported as appended.
 */
#include <arpa/inet.h>
#include <errno.h>
#include <fcntl.h>
#include <netinet/in.h>
#include <poll.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

typedef void (*line_cb)(const char *tag, const char *line);

static pthread_mutex_t emit_lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_mutex_t state_lock = PTHREAD_MUTEX_INITIALIZER;
static line_cb callback;
static volatile int active;      /* reporting allowed: set by a start, cleared by stop_all */
static volatile int stopping;

static int relay_running, feed_running;
static int listen_fd = -1;
static pthread_t accept_thread, status_thread, feed_thread;
static time_t relay_started;
static long long total_down, total_up;   /* ↓ sent to the client, ↑ received from it */
static int open_conns;
static int conn_fds[256];

static char ios_ids[64][64];
static int ios_count;

static void emit(const char *tag, const char *line)
{
    pthread_mutex_lock(&emit_lock);
    if (active && callback) callback(tag, line);
    pthread_mutex_unlock(&emit_lock);
}

void fastcat_init(line_cb cb)
{
    pthread_mutex_lock(&emit_lock);
    callback = cb;
    pthread_mutex_unlock(&emit_lock);
}

/* ---------------- relay ---------------- */

static void fmt_bytes(char *out, size_t n, long long v, const char *suffix)
{
    static const char *units[] = { "B", "KB", "MB", "GB" };
    int u = 0;
    long long scale = 1;
    while (u < 3 && v >= scale * 1024) { scale *= 1024; u++; }
    if (u == 0) snprintf(out, n, "%lld %s%s", v, units[0], suffix);
    else {
        long long tenths = v * 10 / scale;
        snprintf(out, n, "%lld.%lld %s%s", tenths / 10, tenths % 10, units[u], suffix);
    }
}

static void *conn_main(void *arg)
{
    int fd = (int)(long)arg;
    char buf[65536];
    for (;;) {
        ssize_t n = recv(fd, buf, sizeof buf, 0);
        if (n <= 0) break;
        pthread_mutex_lock(&state_lock);
        total_up += n;
        pthread_mutex_unlock(&state_lock);
        ssize_t off = 0;
        while (off < n) {
            ssize_t w = send(fd, buf + off, n - off, MSG_NOSIGNAL);
            if (w <= 0) { off = -1; break; }
            off += w;
            pthread_mutex_lock(&state_lock);
            total_down += w;
            pthread_mutex_unlock(&state_lock);
        }
        if (off < 0) break;
    }
    pthread_mutex_lock(&state_lock);
    for (int i = 0; i < open_conns; i++)
        if (conn_fds[i] == fd) { conn_fds[i] = conn_fds[--open_conns]; break; }
    pthread_mutex_unlock(&state_lock);
    close(fd);
    return NULL;
}

static void *accept_main(void *arg)
{
    (void)arg;
    while (!stopping) {
        struct pollfd p = { listen_fd, POLLIN, 0 };
        if (poll(&p, 1, 200) <= 0) continue;
        int fd = accept(listen_fd, NULL, NULL);
        if (fd < 0) continue;
        pthread_mutex_lock(&state_lock);
        if (open_conns >= 256) { pthread_mutex_unlock(&state_lock); close(fd); continue; }
        conn_fds[open_conns++] = fd;
        pthread_mutex_unlock(&state_lock);
        pthread_t t;
        if (pthread_create(&t, NULL, conn_main, (void *)(long)fd) == 0) pthread_detach(t);
    }
    return NULL;
}

static void *status_main(void *arg)
{
    (void)arg;
    long long last_down = 0, last_up = 0;
    while (!stopping) {
        for (int i = 0; i < 10 && !stopping; i++) usleep(100000);
        if (stopping) break;
        pthread_mutex_lock(&state_lock);
        long long down = total_down, up = total_up;
        int n = open_conns;
        pthread_mutex_unlock(&state_lock);
        long run = (long)(time(NULL) - relay_started);
        char rd[32], ru[32], td[32], tu[32], line[256];
        fmt_bytes(rd, sizeof rd, down - last_down, "/s");
        fmt_bytes(ru, sizeof ru, up - last_up, "/s");
        fmt_bytes(td, sizeof td, down, "");
        fmt_bytes(tu, sizeof tu, up, "");
        snprintf(line, sizeof line, "在线设备 %d · ↓ %s ↑ %s · 累计 ↓ %s ↑ %s · 运行 %02ld:%02ld:%02ld",
                 n, rd, ru, td, tu, run / 3600, run / 60 % 60, run % 60);
        last_down = down; last_up = up;
        emit("relay", line);
    }
    return NULL;
}

int fastcat_start_relay(int port)
{
    char line[160];
    if (relay_running) return 0;
    active = 1;
    stopping = 0;
    int fd = socket(AF_INET, SOCK_STREAM, 0);
    int one = 1;
    setsockopt(fd, SOL_SOCKET, SO_REUSEADDR, &one, sizeof one);
    struct sockaddr_in a;
    memset(&a, 0, sizeof a);
    a.sin_family = AF_INET;
    a.sin_port = htons((unsigned short)port);
    a.sin_addr.s_addr = htonl(INADDR_LOOPBACK);
    if (fd < 0 || bind(fd, (struct sockaddr *)&a, sizeof a) != 0 || listen(fd, 16) != 0) {
        snprintf(line, sizeof line, "listen on 127.0.0.1:%d failed: %s", port, strerror(errno));
        if (fd >= 0) close(fd);
        emit("relay", line);
        return -1;
    }
    listen_fd = fd;
    total_down = total_up = 0;
    relay_started = time(NULL);
    relay_running = 1;
    pthread_create(&accept_thread, NULL, accept_main, NULL);
    pthread_create(&status_thread, NULL, status_main, NULL);
    snprintf(line, sizeof line, "listening on 127.0.0.1:%d", port);
    emit("relay", line);
    return 0;
}

/* ---------------- device feed ---------------- */

static void note_ios_device(const char *line)
{
    const char *p = strstr(line, "device ");
    while (p) {
        const char *q = p + 7;
        if (*q >= '0' && *q <= '9') {
            while (*q >= '0' && *q <= '9') q++;
            if (q[0] == ' ' && q[1] == '(') {
                q += 2;
                size_t n = strspn(q, "0123456789abcdefABCDEF");
                if (n >= 6 && n < sizeof ios_ids[0]) {
                    char id[64];
                    memcpy(id, q, n);
                    id[n] = 0;
                    pthread_mutex_lock(&state_lock);
                    int known = 0;
                    for (int i = 0; i < ios_count; i++) if (strcasecmp(ios_ids[i], id) == 0) known = 1;
                    if (!known && ios_count < 64) strcpy(ios_ids[ios_count++], id);
                    pthread_mutex_unlock(&state_lock);
                }
                return;
            }
        }
        p = strstr(p + 1, "device ");
    }
}

static void feed_line(char *s)
{
    size_t n = strlen(s);
    if (n && s[n - 1] == '\r') s[n - 1] = 0;
    char *sp = strchr(s, ' ');
    if (!sp) return;
    *sp = 0;
    const char *tag = s, *line = sp + 1;
    if (strcmp(tag, "relay") && strcmp(tag, "ios-host") && strcmp(tag, "rndis-host")) return;
    if (strcmp(tag, "ios-host") == 0) note_ios_device(line);
    emit(tag, line);
}

static void *feed_main(void *arg)
{
    const char *path = (const char *)arg;
    int fd = -1, first = 1;
    off_t pos = 0;
    char buf[8192], pending[8192];
    size_t plen = 0;
    while (!stopping) {
        if (fd < 0) {
            fd = open(path, O_RDONLY);
            if (fd < 0) { first = 0; usleep(100000); continue; }
            pos = first ? lseek(fd, 0, SEEK_END) : 0;   /* from the end at start */
            first = 0;
        }
        struct stat st;
        if (fstat(fd, &st) == 0 && st.st_size < pos) { pos = 0; plen = 0; }   /* truncated */
        ssize_t n = pread(fd, buf, sizeof buf, pos);
        if (n <= 0) {
            struct stat now;
            if (stat(path, &now) != 0 || now.st_ino != st.st_ino) { close(fd); fd = -1; }   /* replaced */
            usleep(100000);
            continue;
        }
        pos += n;
        for (ssize_t i = 0; i < n; i++) {
            if (buf[i] == '\n') { pending[plen] = 0; feed_line(pending); plen = 0; }
            else if (plen < sizeof pending - 1) pending[plen++] = buf[i];
        }
    }
    if (fd >= 0) close(fd);
    free((void *)path);
    return NULL;
}

static int start_feed(void)
{
    active = 1;
    stopping = 0;
    if (feed_running) return 0;
    const char *path = getenv("FASTCAT_CORE_FEED");
    if (!path || !*path) return -1;
    feed_running = 1;
    pthread_create(&feed_thread, NULL, feed_main, strdup(path));
    return 0;
}

int fastcat_start_usb(void) { return start_feed(); }
int fastcat_start_ios(void) { return start_feed(); }

int fastcat_ios_device_count(void)
{
    pthread_mutex_lock(&state_lock);
    int n = ios_count;
    pthread_mutex_unlock(&state_lock);
    return n;
}

void fastcat_stop_all(void)
{
    pthread_mutex_lock(&emit_lock);
    active = 0;                     /* nothing is reported after this */
    pthread_mutex_unlock(&emit_lock);
    stopping = 1;
    if (relay_running) {
        pthread_join(accept_thread, NULL);
        pthread_join(status_thread, NULL);
        close(listen_fd);
        listen_fd = -1;
        pthread_mutex_lock(&state_lock);
        for (int i = 0; i < open_conns; i++) shutdown(conn_fds[i], SHUT_RDWR);
        pthread_mutex_unlock(&state_lock);
        for (int i = 0; i < 50; i++) {
            pthread_mutex_lock(&state_lock);
            int left = open_conns;
            pthread_mutex_unlock(&state_lock);
            if (!left) break;
            usleep(20000);
        }
        relay_running = 0;
    }
    if (feed_running) {
        pthread_join(feed_thread, NULL);
        feed_running = 0;
    }
    pthread_mutex_lock(&state_lock);
    ios_count = 0;
    pthread_mutex_unlock(&state_lock);
}
