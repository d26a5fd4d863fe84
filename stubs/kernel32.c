/* Stand-in for kernel32.dll when the tray program runs on Linux under Mono: the memory
   status, the Toolhelp process snapshot and process image paths, read from /proc.
   Mono finds it as libkernel32.so on LD_LIBRARY_PATH. */
#define _GNU_SOURCE
#include "text.h"

#include <ctype.h>
#include <dirent.h>
#include <limits.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/resource.h>
#include <unistd.h>

typedef void *HANDLE;
#define INVALID_HANDLE_VALUE ((HANDLE)(intptr_t)-1)
#define TH32CS_SNAPPROCESS 0x00000002u

typedef struct {
    DWORD dwLength;
    DWORD dwMemoryLoad;
    uint64_t ullTotalPhys, ullAvailPhys;
    uint64_t ullTotalPageFile, ullAvailPageFile;
    uint64_t ullTotalVirtual, ullAvailVirtual;
    uint64_t ullAvailExtendedVirtual;
} MEMORYSTATUSEX;

typedef struct {
    DWORD dwSize;
    DWORD cntUsage;
    DWORD th32ProcessID;
    uintptr_t th32DefaultHeapID;
    DWORD th32ModuleID;
    DWORD cntThreads;
    DWORD th32ParentProcessID;
    int32_t pcPriClassBase;
    DWORD dwFlags;
    uint16_t szExeFile[260];
} PROCESSENTRY32W;

_Static_assert(sizeof(MEMORYSTATUSEX) == 64, "MEMORYSTATUSEX layout");
_Static_assert(sizeof(PROCESSENTRY32W) == 568, "PROCESSENTRY32W layout");

/* ---- memory ---- */

/* A /proc/meminfo field in bytes, or -1 when the kernel does not report it. */
static long long meminfo(const char *text, const char *key)
{
    size_t n = strlen(key);
    for (const char *p = text; p && *p; p = strchr(p, '\n'), p = p ? p + 1 : NULL)
        if (!strncmp(p, key, n) && p[n] == ':') return atoll(p + n + 1) * 1024;
    return -1;
}

static size_t slurp(const char *path, char *buf, size_t cap)
{
    FILE *f = fopen(path, "r");
    if (!f) return 0;
    size_t n = fread(buf, 1, cap - 1, f);
    fclose(f);
    buf[n] = 0;
    return n;
}

EXPORT BOOL GlobalMemoryStatusEx(MEMORYSTATUSEX *m)
{
    /* Windows rejects a structure whose dwLength is not its size. */
    if (!m || m->dwLength != sizeof *m) return 0;
    char text[8192];
    if (!slurp("/proc/meminfo", text, sizeof text)) return 0;
    long long total = meminfo(text, "MemTotal"), avail = meminfo(text, "MemAvailable");
    long long swap = meminfo(text, "SwapTotal"), swapfree = meminfo(text, "SwapFree");
    if (total <= 0 || avail < 0) return 0;
    if (swap < 0) swap = swapfree = 0;

    m->ullTotalPhys = (uint64_t)total;
    m->ullAvailPhys = (uint64_t)avail;
    m->dwMemoryLoad = (DWORD)((total - avail) * 100 / total);
    /* Windows' "page file" figures are the commit limit: RAM plus the page file, here swap. */
    m->ullTotalPageFile = (uint64_t)(total + swap);
    m->ullAvailPageFile = (uint64_t)(avail + swapfree);

    /* The user address space: an address-space rlimit when there is one, else the span up to
       the highest user mapping (the stack) rounded to a power of two, 128 TiB on x86-64. */
    struct rlimit rl;
    uint64_t space = 0;
    if (!getrlimit(RLIMIT_AS, &rl) && rl.rlim_cur != RLIM_INFINITY) space = rl.rlim_cur;
    else {
        FILE *f = fopen("/proc/self/maps", "r");
        char line[512];
        uint64_t top = 0;
        while (f && fgets(line, sizeof line, f)) {
            unsigned long long lo, hi;
            /* [vsyscall] sits in kernel space and is not part of the user range. */
            if (sscanf(line, "%llx-%llx", &lo, &hi) == 2 && !strstr(line, "[vsyscall]") && hi > top) top = hi;
        }
        if (f) fclose(f);
        for (space = 1; space && space < top; space <<= 1) { }
    }
    char status[4096];
    long long vm = 0;
    if (slurp("/proc/self/status", status, sizeof status)) vm = meminfo(status, "VmSize");
    m->ullTotalVirtual = space;
    m->ullAvailVirtual = vm > 0 && (uint64_t)vm < space ? space - (uint64_t)vm : 0;
    m->ullAvailExtendedVirtual = 0;     /* reserved, always 0 on Windows too */
    return 1;
}

/* ---- handles: snapshots and opened processes ---- */

struct proc {
    DWORD pid, ppid, threads;
    int32_t priority;
    char exe[256];
};

struct handle {
    struct handle *next;
    enum { SNAPSHOT, PROCESS } kind;
    /* SNAPSHOT */
    struct proc *procs;
    size_t count, at;
    /* PROCESS: the start time tells a reused pid from the process that was opened. */
    pid_t pid;
    unsigned long long start;
};

static struct handle *handles;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static void add_handle(struct handle *h)
{
    pthread_mutex_lock(&lock);
    h->next = handles;
    handles = h;
    pthread_mutex_unlock(&lock);
}

/* Looks a handle up, so a stale or foreign one is refused instead of crashing; with
   unlink set it is also taken off the list. */
static struct handle *find_handle(HANDLE p, int kind, int unlink)
{
    pthread_mutex_lock(&lock);
    struct handle **at = &handles;
    while (*at && (*at != p || (kind >= 0 && (int)(*at)->kind != kind))) at = &(*at)->next;
    struct handle *h = *at;
    if (h && unlink) *at = h->next;
    pthread_mutex_unlock(&lock);
    return h;
}

/* ---- /proc ---- */

/* Fields of /proc/<pid>/stat after the command name, which may itself hold spaces. */
struct stat_fields { int ppid; long nice, threads; unsigned long long start; };

static int read_stat(pid_t pid, struct stat_fields *st)
{
    char path[64], buf[1024];
    snprintf(path, sizeof path, "/proc/%d/stat", (int)pid);
    if (!slurp(path, buf, sizeof buf)) return 0;
    char *p = strrchr(buf, ')');
    if (!p) return 0;
    /* state ppid pgrp session tty tpgid flags minflt cminflt majflt cmajflt utime stime
       cutime cstime priority nice num_threads itrealvalue starttime */
    char state;
    long skip;
    int n = sscanf(p + 2, "%c %d %ld %ld %ld %ld %ld %ld %ld %ld %ld %ld %ld %ld %ld %ld %ld %ld %ld %llu",
                   &state, &st->ppid, &skip, &skip, &skip, &skip, &skip, &skip, &skip, &skip, &skip,
                   &skip, &skip, &skip, &skip, &skip, &st->nice, &st->threads, &skip, &st->start);
    return n == 20;
}

/* The Linux path of a process's image. For a Mono process ("mono [options] app.exe") that is
   the managed .exe, which is what Windows would show for a .NET program. */
static int image_path(pid_t pid, char *out, size_t cap)
{
    char link[64], exe[PATH_MAX];
    snprintf(link, sizeof link, "/proc/%d/exe", (int)pid);
    ssize_t n = readlink(link, exe, sizeof exe - 1);
    if (n <= 0) return 0;
    exe[n] = 0;
    /* An image replaced on disk while running still names the old file. */
    if (n > 10 && !strcmp(exe + n - 10, " (deleted)")) exe[n - 10] = 0;

    const char *base = strrchr(exe, '/') ? strrchr(exe, '/') + 1 : exe;
    if (!strcmp(base, "mono") || !strncmp(base, "mono-", 5)) {
        char cmd[8192], path[64];
        snprintf(path, sizeof path, "/proc/%d/cmdline", (int)pid);
        size_t len = slurp(path, cmd, sizeof cmd);
        /* Arguments are NUL-separated; skip argv[0] and Mono's own options. */
        for (size_t i = strlen(cmd) + 1; i < len; i += strlen(cmd + i) + 1) {
            const char *arg = cmd + i;
            if (!strcmp(arg, "--config")) { i += strlen(arg) + 1; continue; }   /* takes a value */
            if (arg[0] == '-') continue;
            size_t al = strlen(arg);
            if (al > 4 && (!strcasecmp(arg + al - 4, ".exe") || !strcasecmp(arg + al - 4, ".dll"))) {
                char joined[PATH_MAX + 64], real[PATH_MAX];
                if (arg[0] == '/') snprintf(joined, sizeof joined, "%s", arg);
                else snprintf(joined, sizeof joined, "/proc/%d/cwd/%s", (int)pid, arg);
                /* realpath also turns the /proc/<pid>/cwd prefix into the real directory. */
                if (realpath(joined, real)) snprintf(exe, sizeof exe, "%s", real);
                else if (arg[0] == '/') snprintf(exe, sizeof exe, "%s", arg);
            }
            break;
        }
    }
    if (strlen(exe) >= cap) return 0;
    strcpy(out, exe);
    return 1;
}

/* Windows' base priority for the priority class closest to the nice value. */
static int32_t priority_of(long nice)
{
    if (nice <= -15) return 13;     /* HIGH */
    if (nice < 0) return 10;        /* ABOVE_NORMAL */
    if (nice == 0) return 8;        /* NORMAL */
    if (nice < 15) return 6;        /* BELOW_NORMAL */
    return 4;                       /* IDLE */
}

EXPORT HANDLE CreateToolhelp32Snapshot(DWORD flags, DWORD pid)
{
    (void)pid;   /* only used by module and heap snapshots */
    /* Only the process list exists here; thread, module and heap snapshots do not. */
    if (!(flags & TH32CS_SNAPPROCESS) || (flags & ~(TH32CS_SNAPPROCESS | 0x80000000u)))
        return INVALID_HANDLE_VALUE;
    DIR *d = opendir("/proc");
    if (!d) return INVALID_HANDLE_VALUE;
    struct handle *h = calloc(1, sizeof *h);
    size_t cap = 0;
    struct dirent *e;
    while (h && (e = readdir(d))) {
        char *end;
        long p = strtol(e->d_name, &end, 10);
        if (*end || p <= 0) continue;
        struct stat_fields st;
        if (!read_stat((pid_t)p, &st)) continue;     /* exited meanwhile */
        if (h->count == cap) {
            struct proc *grown = realloc(h->procs, (cap = cap ? cap * 2 : 256) * sizeof *grown);
            if (!grown) break;
            h->procs = grown;
        }
        struct proc *pr = &h->procs[h->count];
        pr->pid = (DWORD)p;
        pr->ppid = (DWORD)st.ppid;
        pr->threads = (DWORD)st.threads;
        pr->priority = priority_of(st.nice);
        char image[PATH_MAX];
        if (image_path((pid_t)p, image, sizeof image)) {
            snprintf(pr->exe, sizeof pr->exe, "%.255s", strrchr(image, '/') ? strrchr(image, '/') + 1 : image);
        } else {
            /* Kernel threads and processes whose image cannot be read still get listed, as
               Windows lists every process, under the kernel's name for them. */
            char path[64];
            snprintf(path, sizeof path, "/proc/%ld/comm", p);
            if (!slurp(path, pr->exe, sizeof pr->exe)) continue;
            pr->exe[strcspn(pr->exe, "\n")] = 0;
        }
        h->count++;
    }
    closedir(d);
    if (!h) return INVALID_HANDLE_VALUE;
    h->kind = SNAPSHOT;
    add_handle(h);
    return h;
}

static BOOL fill_entry(HANDLE snapshot, PROCESSENTRY32W *entry, int first)
{
    struct handle *h = find_handle(snapshot, SNAPSHOT, 0);
    if (!h || !entry || entry->dwSize < sizeof *entry) return 0;
    if (first) h->at = 0;
    if (h->at >= h->count) return 0;     /* ERROR_NO_MORE_FILES */
    struct proc *p = &h->procs[h->at++];
    entry->cntUsage = 0;                 /* Windows documents these as no longer used: 0 */
    entry->th32DefaultHeapID = 0;
    entry->th32ModuleID = 0;
    entry->dwFlags = 0;
    entry->th32ProcessID = p->pid;
    entry->th32ParentProcessID = p->ppid;
    entry->cntThreads = p->threads;
    entry->pcPriClassBase = p->priority;
    u8_to_u16(p->exe, entry->szExeFile, 260);
    return 1;
}

EXPORT BOOL Process32FirstW(HANDLE snapshot, PROCESSENTRY32W *entry) { return fill_entry(snapshot, entry, 1); }
EXPORT BOOL Process32NextW(HANDLE snapshot, PROCESSENTRY32W *entry) { return fill_entry(snapshot, entry, 0); }

EXPORT HANDLE OpenProcess(DWORD access, BOOL inherit, DWORD pid)
{
    (void)access; (void)inherit;   /* every query here needs only read access to /proc */
    struct stat_fields st;
    if (pid == 0 || !read_stat((pid_t)pid, &st)) return NULL;
    struct handle *h = calloc(1, sizeof *h);
    if (!h) return NULL;
    h->kind = PROCESS;
    h->pid = (pid_t)pid;
    h->start = st.start;
    add_handle(h);
    return h;
}

/* "Z:" plus the Linux path with backslashes, the way Wine shows the Unix root. */
EXPORT BOOL QueryFullProcessImageNameW(HANDLE process, DWORD flags, uint16_t *buf, DWORD *size)
{
    struct handle *h = find_handle(process, PROCESS, 0);
    /* Flag 1 asks for an NT device path, which has no meaning here. */
    if (!h || flags != 0 || !buf || !size) return 0;
    struct stat_fields st;
    char image[PATH_MAX], win[PATH_MAX + 2];
    /* The process must still be the one that was opened, not a newcomer with its pid. */
    if (!read_stat(h->pid, &st) || st.start != h->start || !image_path(h->pid, image, sizeof image)) return 0;
    snprintf(win, sizeof win, "Z:%s", image);
    for (char *c = win; *c; c++) if (*c == '/') *c = '\\';
    size_t need = u8_to_u16(win, NULL, 0);
    if (need + 1 > *size) return 0;      /* ERROR_INSUFFICIENT_BUFFER */
    u8_to_u16(win, buf, *size);
    *size = (DWORD)need;
    return 1;
}

EXPORT BOOL CloseHandle(HANDLE handle)
{
    struct handle *h = find_handle(handle, -1, 1);
    if (!h) return 0;
    free(h->procs);
    free(h);
    return 1;
}
