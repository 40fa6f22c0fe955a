/*
 * Stand-in for the cpepmon kernel minifilter driver's communication port, as 012's CpepmonBridge
 * reaches it through fltlib.dll (FilterConnectCommunicationPort, FilterGetMessage,
 * FilterReplyMessage, FilterSendMessage) and kernel32 (GetOverlappedResult, CloseHandle,
 * RtlZeroMemory, RtlMoveMemory), plus shlwapi's PathIsNetworkPath; mapped in by dllmaps.
 *
 * The driver's file events come from a feeder (cpepmon-feed): each line of a file put into the
 * spool folder ($CPEPMON_SPOOL, default cpepmon_spool/ beside this library) names one event,
 * "kind<TAB>pid<TAB>path[<TAB>key=value...]", and becomes the notification struct of
 * CpepmonBridge.DriverStructs.cs that the bridge's FilterGetMessage receives. Kinds: new, rename,
 * exclusive, append, nonlocal, run, access, volume. Keys: md5, sha1 (of the file), pmd5 (of the
 * process), ppath, origname, signer, reason (FileNotificationReason flags), sig (signature id; when
 * absent, the id of the first configured file-type signature whose magic bytes stand at its offset
 * in the file, or 0xFFFF where none does),
 * copied (original of a local copy), from (old name of a renamed file), vol (VolumeType of a
 * run), noreply (a run that needs no answer). The file's size and attributes and the process's
 * path and start time are read here. Files keep a database index (DbIndex) by path, as the
 * driver's table does.
 *
 * Every notification, reply (allow/deny/sync), finish-processing request (with the file's FsType)
 * and configured signature is one line in
 * $CPEPMON_LOG (default cpepmon_replies.log beside this library). A map request maps the file
 * read-only (mmap) and answers with its address; unmap releases it.
 */
#define _GNU_SOURCE
#include <dirent.h>
#include <dlfcn.h>
#include <errno.h>
#include <libgen.h>
#include <limits.h>
#include <poll.h>
#include <stdarg.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/inotify.h>
#include <sys/mman.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>
#include <fcntl.h>
#include "../SA/sa_utf16.h"   /* sa_utf16_to_utf8 */

typedef uint16_t wchar16;

#define S_OK 0u
#define HR_IO_PENDING 0x800703E5u
#define HR_FILE_NOT_FOUND 0x80070002u
#define HR_ACCESS_DENIED 0x80070005u
#define HR_INVALID_HANDLE 0x80070006u
#define HR_INVALIDARG 0x80070057u
#define HR_INSUFFICIENT_BUFFER 0x8007007Au
#define HR_NOT_FOUND 0x80070490u
#define HR_NO_WAITER_FOR_REPLY 0x80070578u   /* what the bridge takes for "the driver gave up waiting" */
#define STATUS_PENDING 0x103u
#define STATUS_CANCELLED 0xC0000120u
#define STATUS_BUFFER_TOO_SMALL 0xC0000023u
#define ERROR_INVALID_HANDLE 6
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_OPERATION_ABORTED 995
#define ERROR_IO_INCOMPLETE 996

/* CpepmonBridge.NotificationType */
enum { NewFile = 1, Rename, ExclusiveAccess, AppendToProcessingFile, AccessToNonLocalFile,
       RunNonLocalProcess, AccessToProcessingFile, NewVolumeDetected };
/* TeControlMessageWrapper.ControlTypeEnum */
enum { TE_CTRL_SET_ENABLE = 0x8004, TE_CTRL_FILE_SIGNATURE_CONFIGURE = 0x8008, TE_CTRL_CLEAR_FILE_SIGNATURES = 0x800C,
       TE_CTRL_FINISH_FILE_PROCESSING = 0x800D,
       TE_CTRL_GET_LATEST_FILE_NAME = 0x800F, TE_CTRL_GET_MAP_FILE = 0x8010, TE_CTRL_UNMAP_FILE = 0x8011 };

#define FILTER_MESSAGE_HEADER_SIZE 16   /* ULONG ReplyLength; (pad) ULONGLONG MessageId */
#define FILTER_REPLY_HEADER_SIZE 16     /* NTSTATUS Status; (pad) ULONGLONG MessageId */
#define TE_REPLY_ACCESS_SIZE 9          /* TE_REPLY_HEADER (ReplyType, TotalSize) + AllowAccess */
#define TE_CONTROL_MESSAGE_SIZE 24      /* ControlCode, Param, (Int64) InputBufferPtr, InputBufferSize */
#define TE_MAP_FILE_RESPONSE_SIZE 24    /* BaseAddress @0, ViewSize @8, FileSize @12, DbIndex @20 */
#define TE_FILE_SIGNATURE_CONFIG_SIZE 24 /* MagicBytes @2 (offset), length @4, OffsetInFile @6, FsType @18, SignatureId @22 */

/* CpepmonBridge's FileSignatureType */
static const char *const fs_types[] = { "Unknown", "Executable", "Document", "Archive" };

typedef struct {           /* OVERLAPPED / NativeOverlapped */
    uintptr_t Internal, InternalHigh;
    uint32_t Offset, OffsetHigh;
    void *hEvent;
} OVERLAPPED;

typedef struct msg { struct msg *next; uint32_t size; unsigned char data[]; } msg;
typedef struct waiter { struct waiter *next; uint64_t id; uint32_t db; char kind[12]; char *path; } waiter;
typedef struct mapping { struct mapping *next; void *base; size_t len; } mapping;

typedef struct port {
    struct port *next;
    pthread_mutex_t mu;
    pthread_cond_t cv;
    int closed, users;
    msg *head, *tail;
    void *get_buf; uint32_t get_size; OVERLAPPED *get_ov;
    waiter *waiting;
    mapping *maps;
    uint64_t next_id;
    int ino, wake[2];
    pthread_t watcher;
    char spool[PATH_MAX];
} port;

typedef struct { uint32_t db; char *path; } dbentry;
typedef struct sig { struct sig *next; uint16_t id; int64_t offset; uint16_t len; unsigned char bytes[]; } sig;

static pthread_mutex_t g_mu = PTHREAD_MUTEX_INITIALIZER;
static port *g_ports;
static dbentry *g_db;
static uint32_t g_dbn;
static sig *g_sigs;     /* the configured file-type signatures, in the order they came */

/* A file beside this library, or the path the environment variable names. */
static void setting(const char *env, const char *name, char *path)
{
    const char *v = getenv(env);
    if (v && *v) { snprintf(path, PATH_MAX, "%s", v); return; }
    Dl_info info;
    char lib[PATH_MAX];
    dladdr((void *)setting, &info);
    snprintf(lib, sizeof lib, "%s", info.dli_fname);
    snprintf(path, PATH_MAX, "%s/%s", dirname(lib), name);
}

static void log_line(const char *fmt, ...)
{
    static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;
    char path[PATH_MAX], stamp[32];
    setting("CPEPMON_LOG", "cpepmon_replies.log", path);
    time_t t = time(NULL);
    strftime(stamp, sizeof stamp, "%Y-%m-%dT%H:%M:%SZ", gmtime(&t));
    pthread_mutex_lock(&mu);
    FILE *f = fopen(path, "a");
    if (f) {
        va_list ap;
        va_start(ap, fmt);
        fprintf(f, "%s ", stamp);
        vfprintf(f, fmt, ap);
        fputc('\n', f);
        va_end(ap);
        fclose(f);
    }
    pthread_mutex_unlock(&mu);
}

/* UTF-8 to UTF-16 into out (n units with the terminator); returns the units written, without it. */
static size_t to_utf16(const char *s, wchar16 *out)
{
    size_t i = 0;
    for (const unsigned char *p = (const unsigned char *)s; *p; ) {
        uint32_t c = *p++;
        if (c >= 0xC0) {
            int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : 1;
            c &= 0x3F >> more;
            for (; more && (*p & 0xC0) == 0x80; more--)
                c = (c << 6) | (*p++ & 0x3F);
        }
        if (c > 0xFFFF) {
            c -= 0x10000;
            if (out) { out[i] = 0xD800 | (c >> 10); out[i + 1] = 0xDC00 | (c & 0x3FF); }
            i += 2;
        } else {
            if (out) out[i] = (wchar16)c;
            i++;
        }
    }
    if (out) out[i] = 0;
    return i;
}

/* A device path from the bridge: "\??\" (NT) prefix dropped. */
static const char *local_path(const char *p)
{
    return strncmp(p, "\\??\\", 4) == 0 ? p + 4 : p;
}

/* The driver's table of files: the index of a path, added when new. */
static uint32_t db_index(const char *path, int add)
{
    uint32_t r = 0xFFFFFFFF;
    pthread_mutex_lock(&g_mu);
    for (uint32_t i = g_dbn; i-- > 0; )
        if (strcmp(g_db[i].path, path) == 0) { r = g_db[i].db; break; }
    if (r == 0xFFFFFFFF && add) {
        g_db = realloc(g_db, (g_dbn + 1) * sizeof *g_db);
        g_db[g_dbn] = (dbentry){ g_dbn + 1, strdup(path) };
        r = ++g_dbn;
    }
    pthread_mutex_unlock(&g_mu);
    return r;
}

/* The latest name of an index (after renames), or NULL. */
static char *db_path(uint32_t db)
{
    char *r = NULL;
    pthread_mutex_lock(&g_mu);
    if (db >= 1 && db <= g_dbn) r = strdup(g_db[db - 1].path);
    pthread_mutex_unlock(&g_mu);
    return r;
}

static void db_rename(uint32_t db, const char *path)
{
    pthread_mutex_lock(&g_mu);
    if (db >= 1 && db <= g_dbn) { free(g_db[db - 1].path); g_db[db - 1].path = strdup(path); }
    pthread_mutex_unlock(&g_mu);
}

/* The id of the first signature whose magic bytes stand at its offset in the file, or 0xFFFF. */
static uint16_t signature_of(const char *path)
{
    uint16_t id = 0xFFFF;
    unsigned char buf[256];
    int fd = open(path, O_RDONLY | O_CLOEXEC);
    pthread_mutex_lock(&g_mu);
    for (sig *s = g_sigs; s && fd >= 0 && id == 0xFFFF; s = s->next)
        if (s->len <= sizeof buf && pread(fd, buf, s->len, s->offset) == s->len && memcmp(buf, s->bytes, s->len) == 0)
            id = s->id;
    pthread_mutex_unlock(&g_mu);
    if (fd >= 0) close(fd);
    return id;
}

static void put16(unsigned char *b, size_t o, uint16_t v) { memcpy(b + o, &v, 2); }
static void put32(unsigned char *b, size_t o, uint32_t v) { memcpy(b + o, &v, 4); }
static void put64(unsigned char *b, size_t o, uint64_t v) { memcpy(b + o, &v, 8); }

/* Notification under construction: the struct, then its strings at offsets from its start. */
typedef struct { unsigned char *b; size_t n; } nbuf;

static uint32_t add_bytes(nbuf *m, const void *p, size_t len)
{
    uint32_t off = m->n;
    m->b = realloc(m->b, m->n + len);
    memcpy(m->b + m->n, p, len);
    m->n += len;
    return off;
}

/* Sets the offset field at pos; called with the append as argument, so the buffer is read after it. */
static void at(nbuf *m, size_t pos, uint32_t off) { put32(m->b, pos, off); }

static uint32_t add_wstr(nbuf *m, const char *s)
{
    size_t n = to_utf16(s, NULL);
    wchar16 *w = malloc((n + 1) * 2);
    to_utf16(s, w);
    uint32_t off = add_bytes(m, w, (n + 1) * 2);
    free(w);
    return off;
}

/* Hex digest → bytes at an offset, or 0 (absent) when there is none. */
static uint32_t add_hex(nbuf *m, const char *hex, size_t len)
{
    unsigned char d[20];
    if (!hex || strlen(hex) != len * 2) return 0;
    for (size_t i = 0; i < len; i++) {
        unsigned v;
        if (sscanf(hex + 2 * i, "%2x", &v) != 1) return 0;
        d[i] = v;
    }
    return add_bytes(m, d, len);
}

static const char *opt(char **keys, int n, const char *key)
{
    size_t k = strlen(key);
    for (int i = 0; i < n; i++)
        if (strncmp(keys[i], key, k) == 0 && (keys[i][k] == '=' || keys[i][k] == 0))
            return keys[i][k] == '=' ? keys[i] + k + 1 : "";
    return NULL;
}

/* The process's image and start time (FILETIME, UTC) from /proc. */
static void process_info(uint32_t pid, char *exe, uint64_t *filetime)
{
    char p[64], buf[4096];
    *filetime = 0;
    snprintf(p, sizeof p, "/proc/%u/exe", pid);
    ssize_t n = readlink(p, exe, PATH_MAX - 1);
    exe[n > 0 ? n : 0] = 0;
    snprintf(p, sizeof p, "/proc/%u/stat", pid);
    FILE *f = fopen(p, "r");
    if (!f) return;
    n = fread(buf, 1, sizeof buf - 1, f);
    fclose(f);
    buf[n > 0 ? n : 0] = 0;
    char *s = strrchr(buf, ')');
    unsigned long long start = 0, btime = 0;
    for (int field = 2; s && field < 22; field++) s = strchr(s + 1, ' ');
    if (!s || sscanf(s + 1, "%llu", &start) != 1) return;
    f = fopen("/proc/stat", "r");
    while (f && fgets(buf, sizeof buf, f))
        if (sscanf(buf, "btime %llu", &btime) == 1) break;
    if (f) fclose(f);
    uint64_t ns = (uint64_t)btime * 10000000ull + start * (10000000ull / sysconf(_SC_CLK_TCK));
    *filetime = ns + 116444736000000000ull;
}

/* Appends the process fields; offsets go to base+0 (name), +4 (original name), +8 (md5), +12
 * (signer); returns nothing. Name is "\??\<path>", as the bridge strips a 4-character NT prefix. */
static void add_process(nbuf *m, size_t base, uint32_t pid, char **keys, int nk, int always)
{
    char exe[PATH_MAX], nt[PATH_MAX + 8];
    uint64_t ft;
    process_info(pid, exe, &ft);
    const char *pp = opt(keys, nk, "ppath");
    if (pp) snprintf(exe, sizeof exe, "%s", pp);
    snprintf(nt, sizeof nt, "\\??\\%s", exe);
    char tmp[PATH_MAX];
    snprintf(tmp, sizeof tmp, "%s", exe);
    const char *orig = opt(keys, nk, "origname");
    const char *signer = opt(keys, nk, "signer");
    at(m, base, add_wstr(m, nt));
    at(m, base + 4, add_wstr(m, orig ? orig : *exe ? basename(tmp) : ""));
    uint32_t md5 = add_hex(m, opt(keys, nk, "pmd5"), 16);
    static const unsigned char no_md5[16];
    if (!md5 && always) md5 = add_bytes(m, no_md5, sizeof no_md5);   /* the bridge reads it unchecked */
    at(m, base + 8, md5);
    if (signer || always) at(m, base + 12, add_bytes(m, signer ? signer : "", strlen(signer ? signer : "") + 1));
    put32(m->b, base + 16, pid);
    put64(m->b, base + 20, ft);
}

static void enqueue(port *p, nbuf *m, uint32_t code, int reply, const char *kind, uint32_t db, const char *path, uint32_t pid);

/* One feeder line → one notification. */
static void feed_line(port *p, char *line)
{
    char *f[16];
    int n = 0;
    for (char *s = strtok(line, "\t\r\n"); s && n < 16; s = strtok(NULL, "\t\r\n")) f[n++] = s;
    if (n < 3) { if (n) log_line("feed skipped: '%s' (kind, pid, path expected)", f[0]); return; }
    const char *kind = f[0], *path = f[2];
    uint32_t pid = strtoul(f[1], NULL, 0);
    char **keys = f + 3;
    int nk = n - 3;
    nbuf m = { calloc(1, 74), 74 };
    uint32_t db = 0xFFFFFFFF;
    struct stat st;

    if (!strcmp(kind, "new") || !strcmp(kind, "rename") || !strcmp(kind, "nonlocal")) {
        uint32_t code = kind[0] == 'n' && kind[1] == 'e' ? NewFile : kind[0] == 'r' ? Rename : AccessToNonLocalFile;
        const char *from = opt(keys, nk, "from");
        if (code == Rename && from && (db = db_index(from, 0)) != 0xFFFFFFFF) db_rename(db, path);
        else db = db_index(path, 1);
        int have = stat(path, &st) == 0;
        uint32_t attr = 0;
        char tmp[PATH_MAX];
        snprintf(tmp, sizeof tmp, "%s", path);
        if (have && !(st.st_mode & S_IWUSR)) attr |= 0x1;        /* FILE_ATTRIBUTE_READONLY */
        if (basename(tmp)[0] == '.') attr |= 0x2;               /* FILE_ATTRIBUTE_HIDDEN */
        put32(m.b, 8, db);
        put16(m.b, 12, opt(keys, nk, "sig") ? strtoul(opt(keys, nk, "sig"), NULL, 0) : signature_of(path));
        put64(m.b, 14, have ? (uint64_t)st.st_size : 0);
        put32(m.b, 22, attr ? attr : 0x80);                     /* FILE_ATTRIBUTE_NORMAL */
        at(&m, 26, add_wstr(&m, path));
        at(&m, 30, add_hex(&m, opt(keys, nk, "md5"), 16));
        at(&m, 34, add_hex(&m, opt(keys, nk, "sha1"), 20));
        add_process(&m, 38, pid, keys, nk, 0);
        put32(m.b, 66, opt(keys, nk, "reason") ? strtoul(opt(keys, nk, "reason"), NULL, 0) : 0);
        if (opt(keys, nk, "copied")) at(&m, 70, add_wstr(&m, opt(keys, nk, "copied")));
        enqueue(p, &m, code, 1, kind, db, path, pid);
    } else if (!strcmp(kind, "exclusive") || !strcmp(kind, "append")) {
        db = db_index(path, 0);
        m.n = 12;
        put32(m.b, 8, db);
        enqueue(p, &m, kind[0] == 'e' ? ExclusiveAccess : AppendToProcessingFile, kind[0] == 'e', kind, db, path, pid);
    } else if (!strcmp(kind, "run") || !strcmp(kind, "access")) {
        int run = kind[0] == 'r';
        m.n = 40;
        if (run) {
            put32(m.b, 8, opt(keys, nk, "vol") ? strtoul(opt(keys, nk, "vol"), NULL, 0) : 3); /* TeVolumeNetwork */
            char *keys2[18];
            char pp[PATH_MAX + 8];
            memcpy(keys2, keys, nk * sizeof *keys);
            snprintf(pp, sizeof pp, "ppath=%s", path);
            keys2[nk] = pp;                         /* the process is the file that runs */
            add_process(&m, 12, pid, opt(keys, nk, "ppath") ? keys : keys2, opt(keys, nk, "ppath") ? nk : nk + 1, 1);
        } else {
            db = db_index(path, 0);
            put32(m.b, 8, db);
            add_process(&m, 12, pid, keys, nk, 1);
        }
        enqueue(p, &m, run ? RunNonLocalProcess : AccessToProcessingFile, !(run && opt(keys, nk, "noreply")), kind, db, path, pid);
    } else if (!strcmp(kind, "volume")) {
        wchar16 c = (unsigned char)path[0];
        m.n = 8;
        add_bytes(&m, &c, 2);
        enqueue(p, &m, NewVolumeDetected, 0, kind, db, path, pid);
    } else {
        log_line("feed skipped: unknown kind '%s'", kind);
        free(m.b);
    }
}

/* Completes the bridge's pending FilterGetMessage with the first queued message. Lock held. */
static void deliver_locked(port *p)
{
    if (!p->get_ov || !p->head) return;
    msg *m = p->head;
    if ((p->head = m->next) == NULL) p->tail = NULL;
    if (m->size > p->get_size) {
        p->get_ov->Internal = STATUS_BUFFER_TOO_SMALL;
        p->get_ov->InternalHigh = 0;
    } else {
        memcpy(p->get_buf, m->data, m->size);
        p->get_ov->InternalHigh = m->size;
        p->get_ov->Internal = 0;
    }
    p->get_ov = NULL;
    free(m);
    pthread_cond_broadcast(&p->cv);
}

static void enqueue(port *p, nbuf *m, uint32_t code, int reply, const char *kind, uint32_t db, const char *path, uint32_t pid)
{
    put32(m->b, 0, code);
    put32(m->b, 4, m->n);
    msg *q = calloc(1, sizeof *q + FILTER_MESSAGE_HEADER_SIZE + m->n);
    q->size = FILTER_MESSAGE_HEADER_SIZE + m->n;
    memcpy(q->data + FILTER_MESSAGE_HEADER_SIZE, m->b, m->n);
    free(m->b);
    pthread_mutex_lock(&p->mu);
    uint64_t id = ++p->next_id;
    put32(q->data, 0, reply ? FILTER_REPLY_HEADER_SIZE + TE_REPLY_ACCESS_SIZE : 0);
    put64(q->data, 8, id);
    if (reply) {
        waiter *w = calloc(1, sizeof *w);
        *w = (waiter){ p->waiting, id, db, "", strdup(path) };
        snprintf(w->kind, sizeof w->kind, "%s", kind);
        p->waiting = w;
    }
    log_line("notify msg=%llu kind=%s db=%d pid=%u reply=%s path=%s", (unsigned long long)id, kind,
             (int)db, pid, reply ? "wanted" : "none", path);
    if (p->tail) p->tail->next = q; else p->head = q;
    p->tail = q;
    deliver_locked(p);
    pthread_mutex_unlock(&p->mu);
}

static int by_name(const struct dirent **a, const struct dirent **b) { return strcmp((*a)->d_name, (*b)->d_name); }

/* Feeds every spool file (oldest name first) and deletes it. */
static void scan_spool(port *p)
{
    struct dirent **list;
    int n = scandir(p->spool, &list, NULL, by_name);
    for (int i = 0; i < n; i++) {
        char path[PATH_MAX + 256], line[8192];
        if (list[i]->d_name[0] != '.') {
            snprintf(path, sizeof path, "%s/%s", p->spool, list[i]->d_name);
            FILE *f = fopen(path, "r");
            while (f && fgets(line, sizeof line, f))
                feed_line(p, line);
            if (f) fclose(f);
            unlink(path);
        }
        free(list[i]);
    }
    if (n >= 0) free(list);
}

static void *watch(void *arg)
{
    port *p = arg;
    struct pollfd fds[2] = { { p->ino, POLLIN, 0 }, { p->wake[0], POLLIN, 0 } };
    char ev[4096];
    scan_spool(p);
    for (;;) {
        if (poll(fds, 2, -1) < 0 && errno == EINTR) continue;
        if (fds[1].revents) break;
        if (fds[0].revents && read(p->ino, ev, sizeof ev) > 0) scan_spool(p);
    }
    return NULL;
}

static port *lookup(void *h)
{
    pthread_mutex_lock(&g_mu);
    port *p = g_ports;
    while (p && p != h) p = p->next;
    if (p) {
        pthread_mutex_lock(&p->mu);
        p->users++;     /* a closed port is out of the list already */
        pthread_mutex_unlock(&p->mu);
    }
    pthread_mutex_unlock(&g_mu);
    return p;
}

static void release(port *p)
{
    pthread_mutex_lock(&p->mu);
    p->users--;
    pthread_cond_broadcast(&p->cv);
    pthread_mutex_unlock(&p->mu);
}

uint32_t FilterConnectCommunicationPort(const wchar16 *name, uint32_t options, const void *context,
                                        uint16_t contextSize, void *security, void **out)
{
    (void)options; (void)context; (void)contextSize; (void)security;
    char *n = sa_utf16_to_utf8(name);
    int ours = strcmp(n, "\\CPEP_FORENSIC_FILTER_PORT") == 0;
    free(n);
    if (!ours) return HR_FILE_NOT_FOUND;
    port *p = calloc(1, sizeof *p);
    pthread_mutex_init(&p->mu, NULL);
    pthread_cond_init(&p->cv, NULL);
    setting("CPEPMON_SPOOL", "cpepmon_spool", p->spool);
    mkdir(p->spool, 0777);
    p->ino = inotify_init1(IN_CLOEXEC);
    if (p->ino < 0 || inotify_add_watch(p->ino, p->spool, IN_CLOSE_WRITE | IN_MOVED_TO) < 0 || pipe(p->wake) < 0) {
        uint32_t hr = errno == ENOENT ? HR_FILE_NOT_FOUND : HR_ACCESS_DENIED;
        if (p->ino >= 0) close(p->ino);
        free(p);
        return hr;
    }
    pthread_mutex_lock(&g_mu);
    p->next = g_ports;
    g_ports = p;
    pthread_mutex_unlock(&g_mu);
    pthread_create(&p->watcher, NULL, watch, p);
    log_line("connect spool=%s", p->spool);
    *out = p;
    return S_OK;
}

/* The call pends (HRESULT of ERROR_IO_PENDING) and GetOverlappedResult waits for it; the bridge
 * always passes an OVERLAPPED. */
uint32_t FilterGetMessage(void *h, void *buffer, uint32_t size, OVERLAPPED *ov)
{
    if (!ov) return HR_INVALIDARG;
    port *p = lookup(h);
    if (!p) return HR_INVALID_HANDLE;
    pthread_mutex_lock(&p->mu);
    ov->Internal = STATUS_PENDING;
    ov->InternalHigh = 0;
    p->get_buf = buffer; p->get_size = size; p->get_ov = ov;
    deliver_locked(p);
    pthread_mutex_unlock(&p->mu);
    release(p);
    return HR_IO_PENDING;
}

int cpepmon_GetOverlappedResult(void *h, OVERLAPPED *ov, uint32_t *transferred, int wait)
{
    port *p = lookup(h);
    if (!p) { errno = ERROR_INVALID_HANDLE; return 0; }
    pthread_mutex_lock(&p->mu);
    while (ov->Internal == STATUS_PENDING && wait && !p->closed)
        pthread_cond_wait(&p->cv, &p->mu);
    int ok = ov->Internal == 0, err = 0;
    if (ov->Internal == STATUS_PENDING) {
        err = p->closed ? ERROR_OPERATION_ABORTED : ERROR_IO_INCOMPLETE;
        if (p->closed) { ov->Internal = STATUS_CANCELLED; p->get_ov = NULL; }
    } else if (!ok) err = ov->Internal == STATUS_CANCELLED ? ERROR_OPERATION_ABORTED : ERROR_INSUFFICIENT_BUFFER;
    if (transferred) *transferred = (uint32_t)ov->InternalHigh;
    pthread_mutex_unlock(&p->mu);
    release(p);
    errno = err;
    return ok;
}

uint32_t FilterReplyMessage(void *h, const unsigned char *reply, uint32_t size)
{
    port *p = lookup(h);
    if (!p) return HR_INVALID_HANDLE;
    if (size < FILTER_REPLY_HEADER_SIZE + 8) { release(p); return HR_INVALIDARG; }
    uint64_t id;
    int32_t type;
    memcpy(&id, reply + 8, 8);
    memcpy(&type, reply + FILTER_REPLY_HEADER_SIZE, 4);
    pthread_mutex_lock(&p->mu);
    waiter **pw = &p->waiting, *w;
    while ((w = *pw) && w->id != id) pw = &w->next;
    if (w) *pw = w->next;
    pthread_mutex_unlock(&p->mu);
    release(p);
    if (!w) {
        log_line("reply msg=%llu unexpected (no message waits for it)", (unsigned long long)id);
        return HR_NO_WAITER_FOR_REPLY;
    }
    const char *answer = type == 1 ? "sync" : type != 0 ? "unknown"
                         : size > FILTER_REPLY_HEADER_SIZE + 8 && reply[FILTER_REPLY_HEADER_SIZE + 8] ? "allow" : "deny";
    log_line("reply msg=%llu kind=%s db=%d %s path=%s", (unsigned long long)id, w->kind, (int)w->db, answer, w->path);
    free(w->path);
    free(w);
    return S_OK;
}

uint32_t FilterSendMessage(void *h, const unsigned char *in, uint32_t inSize, void *out, uint32_t outSize, uint32_t *returned)
{
    port *p = lookup(h);
    if (!p) return HR_INVALID_HANDLE;
    uint32_t hr = S_OK, code, param, bufSize;
    int64_t bufPtr;
    if (returned) *returned = 0;
    if (inSize < TE_CONTROL_MESSAGE_SIZE) { release(p); return HR_INVALIDARG; }
    memcpy(&code, in, 4);
    memcpy(&param, in + 4, 4);
    memcpy(&bufPtr, in + 8, 8);
    memcpy(&bufSize, in + 16, 4);
    const unsigned char *buf = (const unsigned char *)(intptr_t)bufPtr;

    if (code == TE_CTRL_GET_MAP_FILE) {
        char *dev = sa_utf16_to_utf8((const wchar16 *)buf);
        const char *path = local_path(dev);
        int fd = open(path, O_RDONLY | O_CLOEXEC);
        struct stat st;
        if (outSize < TE_MAP_FILE_RESPONSE_SIZE) hr = HR_INSUFFICIENT_BUFFER;
        else if (fd < 0 || fstat(fd, &st) < 0) hr = errno == EACCES ? HR_ACCESS_DENIED : HR_FILE_NOT_FOUND;
        else {
            size_t len = st.st_size ? (size_t)st.st_size : 1;
            void *base = st.st_size ? mmap(NULL, len, PROT_READ, MAP_PRIVATE, fd, 0)
                                    : mmap(NULL, len, PROT_READ, MAP_PRIVATE | MAP_ANONYMOUS, -1, 0);
            if (base == MAP_FAILED) hr = HR_ACCESS_DENIED;
            else {
                mapping *mp = malloc(sizeof *mp);
                pthread_mutex_lock(&p->mu);
                *mp = (mapping){ p->maps, base, len };
                p->maps = mp;
                pthread_mutex_unlock(&p->mu);
                uint32_t db = param != 0xFFFFFFFF ? param : db_index(path, 1);
                unsigned char *r = out;
                uint64_t fs = st.st_size;
                uint64_t addr = (uintptr_t)base;
                memcpy(r, &addr, 8);
                put32(r, 8, fs > 0xFFFFFFFFull ? 0xFFFFFFFFu : (uint32_t)fs);
                put64(r, 12, fs);
                put32(r, 20, db);
                *returned = TE_MAP_FILE_RESPONSE_SIZE;
            }
        }
        if (fd >= 0) close(fd);
        free(dev);
    } else if (code == TE_CTRL_UNMAP_FILE) {
        pthread_mutex_lock(&p->mu);
        mapping **pm = &p->maps, *mp;
        while ((mp = *pm) && (int64_t)(uintptr_t)mp->base != bufPtr) pm = &mp->next;
        if (mp) *pm = mp->next;
        pthread_mutex_unlock(&p->mu);
        if (mp) { munmap(mp->base, mp->len); free(mp); }
        else hr = HR_INVALIDARG;
    } else if (code == TE_CTRL_GET_LATEST_FILE_NAME) {
        char *path = db_path(param);
        size_t n = path ? to_utf16(path, NULL) : 0;
        if (!path) hr = HR_NOT_FOUND;
        else if ((n + 1) * 2 > outSize) hr = HR_INSUFFICIENT_BUFFER;
        else { to_utf16(path, out); *returned = (n + 1) * 2; }
        free(path);
    } else if (code == TE_CTRL_FINISH_FILE_PROCESSING && buf && bufSize >= 12) {
        uint32_t db, fs;
        memcpy(&db, buf, 4);
        memcpy(&fs, buf + 8, 4);   /* DbIndex, Benign, (pad) FsType */
        char *path = db_path(db);
        log_line("finish db=%u benign=%d fstype=%s path=%s", db, buf[4] != 0, fs < 4 ? fs_types[fs] : "?", path ? path : "");
        free(path);
    } else if (code == TE_CTRL_CLEAR_FILE_SIGNATURES) {
        pthread_mutex_lock(&g_mu);
        for (sig *s = g_sigs, *n; s; s = n) { n = s->next; free(s); }
        g_sigs = NULL;
        pthread_mutex_unlock(&g_mu);
    } else if (code == TE_CTRL_FILE_SIGNATURE_CONFIGURE && buf && bufSize >= TE_FILE_SIGNATURE_CONFIG_SIZE) {
        uint16_t magic, len, id;
        uint32_t fs;
        int64_t offset;
        memcpy(&magic, buf + 2, 2);
        memcpy(&len, buf + 4, 2);
        memcpy(&offset, buf + 6, 8);
        memcpy(&fs, buf + 18, 4);
        memcpy(&id, buf + 22, 2);
        if (len && (uint32_t)magic + len <= bufSize) {   /* one by extension alone matches no bytes */
            sig *s = malloc(sizeof *s + len), **end = &g_sigs;
            *s = (sig){ NULL, id, offset, len };
            memcpy(s->bytes, buf + magic, len);
            pthread_mutex_lock(&g_mu);
            while (*end) end = &(*end)->next;
            *end = s;
            pthread_mutex_unlock(&g_mu);
        }
        log_line("signature id=%u offset=%lld bytes=%u fstype=%s", id, (long long)offset, len, fs < 4 ? fs_types[fs] : "?");
    } else if (code == TE_CTRL_SET_ENABLE) {
        log_line("enable mode=%u", param);
    }
    release(p);
    return hr;
}

int cpepmon_CloseHandle(void *h)
{
    pthread_mutex_lock(&g_mu);
    port **pp = &g_ports, *p;
    while ((p = *pp) && p != h) pp = &p->next;
    if (p) *pp = p->next;
    pthread_mutex_unlock(&g_mu);
    if (!p) { errno = ERROR_INVALID_HANDLE; return 0; }
    pthread_mutex_lock(&p->mu);
    p->closed = 1;
    p->get_ov = NULL;   /* the bridge frees its buffer once the port is gone */
    pthread_cond_broadcast(&p->cv);
    while (p->users) pthread_cond_wait(&p->cv, &p->mu);   /* woken waiters leave first */
    pthread_mutex_unlock(&p->mu);
    if (write(p->wake[1], "x", 1) < 0) { /* the watcher also ends at close of the pipe */ }
    pthread_join(p->watcher, NULL);
    close(p->wake[0]); close(p->wake[1]); close(p->ino);
    for (mapping *m = p->maps, *n; m; m = n) { n = m->next; munmap(m->base, m->len); free(m); }
    for (msg *m = p->head, *n; m; m = n) { n = m->next; free(m); }
    for (waiter *w = p->waiting, *n; w; w = n) { n = w->next; free(w->path); free(w); }
    pthread_cond_destroy(&p->cv);
    pthread_mutex_destroy(&p->mu);
    free(p);
    log_line("close");
    return 1;
}

void cpepmon_RtlZeroMemory(void *d, int32_t n) { memset(d, 0, (size_t)n); }
void cpepmon_RtlMoveMemory(void *d, const void *s, int32_t n) { memmove(d, s, (size_t)n); }

/* shlwapi: a UNC path (\\server\share) is a network path. */
int cpepmon_PathIsNetworkPath(const wchar16 *path)
{
    return path && path[0] == '\\' && path[1] == '\\';
}
