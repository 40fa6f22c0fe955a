/*
 * Stand-in for Wow64\antex_ctl.dll, the native anti-exploit engine that 001's TEAntexConnector
 * drives (ExternalFunctions). It keeps the policy it is given (also written to antex_policy.xml
 * beside this library) and, while started, watches the file antex_triggers beside this library:
 * each line "<attack type> <pid> [details]" written there is an exploit seen in that process. It
 * is reported through the registered callback with the process's path and start time (from
 * /proc) and the response that the policy's action asks for (audit for "ignore"/"detect",
 * prevent otherwise). Calls return 0 on success, an HRESULT otherwise.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <libgen.h>
#include <limits.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>

#define E_UNEXPECTED 0x8000FFFFu
#define E_INVALIDARG 0x80070057u

typedef uint16_t wchar16;

typedef struct {
    uint32_t detection;
    uint32_t processId;
    uint64_t processCreationTime;
    uint64_t code;
    wchar16 *dumpPath;
    wchar16 *processPath;
    uint32_t response;
    wchar16 *details;
} AntexIncidentInfo;

typedef void (*AntexNotificationCallback)(AntexIncidentInfo *info);

static AntexNotificationCallback notify;
static char *policy;
static pthread_mutex_t guard = PTHREAD_MUTEX_INITIALIZER;
static pthread_t watcher;
static volatile int running;

/* A file beside this library. */
static void beside(const char *name, char *path)
{
    Dl_info info;
    char lib[PATH_MAX];
    dladdr((void *)beside, &info);
    snprintf(lib, sizeof lib, "%s", info.dli_fname);
    snprintf(path, PATH_MAX, "%s/%s", dirname(lib), name);
}

static wchar16 *to_utf16(const char *s)
{
    size_t n = strlen(s), i = 0;
    wchar16 *w = calloc(n + 1, sizeof(wchar16));
    for (const unsigned char *p = (const unsigned char *)s; *p; ) {
        uint32_t c = *p++;
        if (c >= 0xC0 && (*p & 0xC0) == 0x80) {
            int more = c >= 0xE0 ? (c >= 0xF0 ? 3 : 2) : 1;
            c &= 0x3F >> more;
            for (; more && (*p & 0xC0) == 0x80; more--)
                c = (c << 6) | (*p++ & 0x3F);
        }
        w[i++] = c > 0xFFFF ? '?' : (wchar16)c;
    }
    return w;
}

static char *from_utf16(const wchar16 *w)
{
    size_t n = 0, o = 0;
    while (w[n])
        n++;
    char *s = malloc(n * 3 + 1);
    for (size_t i = 0; i < n; i++) {
        uint32_t c = w[i];
        if (c < 0x80)
            s[o++] = c;
        else if (c < 0x800) {
            s[o++] = 0xC0 | (c >> 6);
            s[o++] = 0x80 | (c & 0x3F);
        } else {
            s[o++] = 0xE0 | (c >> 12);
            s[o++] = 0x80 | ((c >> 6) & 0x3F);
            s[o++] = 0x80 | (c & 0x3F);
        }
    }
    s[o] = 0;
    return s;
}

/* The process's start as a Windows FILETIME (100 ns since 1601), from /proc; 0 when gone. */
static uint64_t start_time(int pid)
{
    char path[64], buf[1024];
    unsigned long long ticks = 0, boot = 0;
    snprintf(path, sizeof path, "/proc/%d/stat", pid);
    FILE *f = fopen(path, "r");
    if (!f)
        return 0;
    if (fgets(buf, sizeof buf, f)) {
        char *p = strrchr(buf, ')');
        for (int field = 2; p && field < 22; field++)
            p = strchr(p + 1, ' ');
        if (p)
            ticks = strtoull(p + 1, NULL, 10);
    }
    fclose(f);
    if ((f = fopen("/proc/stat", "r"))) {
        while (fgets(buf, sizeof buf, f))
            if (sscanf(buf, "btime %llu", &boot) == 1)
                break;
        fclose(f);
    }
    return (boot * 10000000ULL + ticks * 10000000ULL / sysconf(_SC_CLK_TCK)) + 116444736000000000ULL;
}

/* 1 (prevent) unless the policy's action is to ignore or only detect: 0 (audit). */
static uint32_t response(void)
{
    const char *a = policy ? strstr(policy, "action=\"") : NULL;
    if (a && (strncasecmp(a + 8, "ignor", 5) == 0 || strncasecmp(a + 8, "detect", 6) == 0))
        return 0;
    return 1;
}

static void *deliver(void *info)
{
    notify(info);
    return NULL;
}

static void report(char *line)
{
    unsigned detection;
    int pid, used = 0;
    char exe[PATH_MAX] = "", link[64];
    if (sscanf(line, "%u %d %n", &detection, &pid, &used) < 2)
        return;
    line[strcspn(line, "\r\n")] = 0;
    snprintf(link, sizeof link, "/proc/%d/exe", pid);
    ssize_t n = readlink(link, exe, sizeof exe - 1);
    exe[n > 0 ? n : 0] = 0;

    AntexIncidentInfo info = { detection, (uint32_t)pid, start_time(pid), 0, to_utf16(""), to_utf16(exe), 0, to_utf16(line + used) };
    pthread_mutex_lock(&guard);
    info.response = response();
    pthread_mutex_unlock(&guard);
    /* Delivered from a thread of its own that then ends, as the runtime that takes the call
       keeps a thread that called into it until the thread ends. */
    pthread_t caller;
    if (notify && pthread_create(&caller, NULL, deliver, &info) == 0)
        pthread_join(caller, NULL);
    free(info.dumpPath);
    free(info.processPath);
    free(info.details);
}

static void *watch(void *unused)
{
    char triggers[PATH_MAX], taken[PATH_MAX + 8], line[4096];
    beside("antex_triggers", triggers);
    snprintf(taken, sizeof taken, "%s.taken", triggers);
    while (running) {
        if (rename(triggers, taken) == 0) {
            FILE *f = fopen(taken, "r");
            while (f && fgets(line, sizeof line, f))
                report(line);
            if (f)
                fclose(f);
            unlink(taken);
        }
        usleep(100000);
    }
    return unused;
}

uint32_t AntexInitialize(AntexNotificationCallback callback, void *telemetryCallback)
{
    if (!callback)
        return E_INVALIDARG;
    pthread_mutex_lock(&guard);
    notify = callback;
    pthread_mutex_unlock(&guard);
    return 0;
}

uint32_t AntexEnforcePolicy(const wchar16 *text)
{
    if (!notify)
        return E_UNEXPECTED;
    char *p = text ? from_utf16(text) : NULL;
    if (!p || p[strspn(p, " \t\r\n")] != '<') {
        free(p);
        return E_INVALIDARG;
    }
    char path[PATH_MAX];
    beside("antex_policy.xml", path);
    FILE *f = fopen(path, "w");
    if (f) {
        fputs(p, f);
        fclose(f);
    }
    pthread_mutex_lock(&guard);
    free(policy);
    policy = p;
    pthread_mutex_unlock(&guard);
    return 0;
}

uint32_t AntexStart(void)
{
    if (!notify || !policy)
        return E_UNEXPECTED;
    if (running)
        return 0;
    running = 1;
    if (pthread_create(&watcher, NULL, watch, NULL) != 0) {
        running = 0;
        return E_UNEXPECTED;
    }
    return 0;
}

void AntexStop(void)
{
    if (!running)
        return;
    running = 0;
    pthread_join(watcher, NULL);
}
