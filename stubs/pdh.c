/* Stand-in for pdh.dll (Performance Data Helper) when the tray program runs on Linux under
   Mono: the counters SystemMonitor adds, computed from Linux sources at each collect.
     \Processor Information(_Total)\% Processor Utility     /proc/stat busy time between the
         last two collects, scaled by the clock ratio below, as Windows defines "utility"
     \Processor Information(_Total)\% Processor Performance current average clock / nominal
     \Processor Information(_Total)\Processor Frequency     nominal clock in MHz
     \GPU Engine(*)\Utilization Percentage                  the readings file's engine load
     \GPU Adapter Memory(*)\Dedicated Usage                 the readings file's memory in use
   Clocks come from /sys/devices/system/cpu/cpuN/cpufreq when the kernel has a cpufreq
   driver, else from /proc/cpuinfo. Like Windows' rate counters, utility, performance and
   engine load are valid from the second collect on. Mono binds the W-suffixed names for
   CharSet.Unicode imports, as Windows' pdh.dll exports them. */
#define _GNU_SOURCE
#include "gpu.h"
#include "text.h"

#include <dirent.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

typedef int32_t PDH_STATUS;
typedef void *PDH_HQUERY, *PDH_HCOUNTER;

#define ERROR_SUCCESS 0
#define PDH_CSTATUS_VALID_DATA 0x00000000u
#define PDH_CSTATUS_NO_INSTANCE ((PDH_STATUS)0x800007D1)
#define PDH_MORE_DATA ((PDH_STATUS)0x800007D2)
#define PDH_NO_DATA ((PDH_STATUS)0x800007D5)
#define PDH_CSTATUS_NO_OBJECT ((PDH_STATUS)0xC0000BB8)
#define PDH_CSTATUS_NO_COUNTER ((PDH_STATUS)0xC0000BB9)
#define PDH_CSTATUS_INVALID_DATA 0xC0000BBAu
#define PDH_MEMORY_ALLOCATION_FAILURE ((PDH_STATUS)0xC0000BBB)
#define PDH_INVALID_HANDLE ((PDH_STATUS)0xC0000BBC)
#define PDH_INVALID_ARGUMENT ((PDH_STATUS)0xC0000BBD)
#define PDH_CSTATUS_BAD_COUNTERNAME ((PDH_STATUS)0xC0000BC0)
#define PDH_INVALID_DATA ((PDH_STATUS)0xC0000BC6)

#define PDH_FMT_LONG 0x00000100u
#define PDH_FMT_DOUBLE 0x00000200u
#define PDH_FMT_LARGE 0x00000400u
#define PDH_FMT_NOCAP100 0x00008000u

/* Windows counter types, reported through the optional type argument. */
#define PERF_COUNTER_RAWCOUNT 0x00010000u
#define PERF_COUNTER_LARGE_RAWCOUNT 0x00010100u
#define PERF_100NSEC_TIMER 0x20510500u

typedef struct {
    DWORD CStatus;
    union { int32_t longValue; double doubleValue; int64_t largeValue; const void *str; };
} PDH_FMT_COUNTERVALUE;

typedef struct {
    uint16_t *szName;
    PDH_FMT_COUNTERVALUE FmtValue;
} PDH_FMT_COUNTERVALUE_ITEM_W;

_Static_assert(sizeof(PDH_FMT_COUNTERVALUE) == 16, "value layout");
_Static_assert(sizeof(PDH_FMT_COUNTERVALUE_ITEM_W) == 24, "item layout");

enum kind { CPU_UTILITY, CPU_PERFORMANCE, CPU_FREQUENCY, GPU_ENGINE, GPU_MEMORY };

static const struct {
    const char *object, *instance, *counter;
    enum kind kind;
    int rate, percent;       /* needs two collects; capped at 100 without NOCAP100 */
    DWORD type;
} known[] = {
    { "Processor Information", "_Total", "% Processor Utility", CPU_UTILITY, 1, 1, PERF_100NSEC_TIMER },
    { "Processor Information", "_Total", "% Processor Performance", CPU_PERFORMANCE, 1, 1, PERF_100NSEC_TIMER },
    { "Processor Information", "_Total", "Processor Frequency", CPU_FREQUENCY, 0, 0, PERF_COUNTER_RAWCOUNT },
    { "GPU Engine", "*", "Utilization Percentage", GPU_ENGINE, 1, 1, PERF_100NSEC_TIMER },
    { "GPU Adapter Memory", "*", "Dedicated Usage", GPU_MEMORY, 0, 0, PERF_COUNTER_LARGE_RAWCOUNT },
};

/* An instance as of the last collect. A counter has at most one: the CPU total, or the
   one card's 3D engine or memory. */
struct item {
    char name[128];
    double value;
    int valid;
};

struct counter {
    struct counter *next;
    int k;                                   /* index into known[] */
    int samples;                             /* collects since the counter was added */
    int present;                             /* GPU: collects in a row that found the card */
    unsigned long long busy, total;          /* CPU_UTILITY: /proc/stat at the last collect */
    int count;                               /* instances: 0 or 1 */
    struct item item;
};

struct query {
    struct query *next;
    struct counter *counters;
};

static struct query *queries;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

/* ---- Linux sources ---- */

/* Busy and total jiffies of all CPUs from the first line of /proc/stat. */
static int cpu_times(unsigned long long *busy, unsigned long long *total)
{
    FILE *f = fopen("/proc/stat", "r");
    if (!f) return 0;
    unsigned long long v[8] = { 0 };
    int n = fscanf(f, "cpu %llu %llu %llu %llu %llu %llu %llu %llu",
                   &v[0], &v[1], &v[2], &v[3], &v[4], &v[5], &v[6], &v[7]);
    fclose(f);
    if (n < 4) return 0;
    /* user nice system idle iowait irq softirq steal; guest time is already in user/nice. */
    *total = v[0] + v[1] + v[2] + v[3] + v[4] + v[5] + v[6] + v[7];
    *busy = *total - v[3] - v[4];
    return 1;
}

/* A number in kHz from a sysfs file, or 0. */
static double sys_khz(const char *dir, const char *name)
{
    char path[512];
    snprintf(path, sizeof path, "%s/%s", dir, name);
    FILE *f = fopen(path, "r");
    double v = 0;
    if (f) {
        if (fscanf(f, "%lf", &v) != 1) v = 0;
        fclose(f);
    }
    return v;
}

/* Average current clock and nominal clock of all CPUs, in MHz. */
static int cpu_clock(double *current, double *nominal)
{
    double cur = 0, nom = 0;
    int n = 0;
    DIR *d = opendir("/sys/devices/system/cpu");
    struct dirent *e;
    while (d && (e = readdir(d))) {
        if (strncmp(e->d_name, "cpu", 3) || e->d_name[3] < '0' || e->d_name[3] > '9') continue;
        char dir[300];
        snprintf(dir, sizeof dir, "/sys/devices/system/cpu/%s/cpufreq", e->d_name);
        double c = sys_khz(dir, "scaling_cur_freq");
        /* The nominal (base) clock: intel_pstate and amd-pstate name it; otherwise the
           highest non-boost state the driver lists. */
        double b = sys_khz(dir, "base_frequency");
        if (b <= 0) b = sys_khz(dir, "amd_pstate_nominal_freq");
        if (b <= 0) b = sys_khz(dir, "cpuinfo_max_freq");
        if (c <= 0 || b <= 0) continue;
        cur += c / 1000;
        nom += b / 1000;
        n++;
    }
    if (d) closedir(d);
    if (n) {
        *current = cur / n;
        *nominal = nom / n;
        return 1;
    }

    /* No cpufreq driver (as in most VMs): "cpu MHz" is the clock the kernel measured, and the
       rated clock is the "@ x.xxGHz" in the model name when the vendor puts it there, else
       the measured clock itself. */
    FILE *f = fopen("/proc/cpuinfo", "r");
    char line[512];
    double rated = 0;
    while (f && fgets(line, sizeof line, f)) {
        double v;
        char *at;
        if (!strncmp(line, "cpu MHz", 7) && sscanf(strchr(line, ':') ? strchr(line, ':') + 1 : "", "%lf", &v) == 1) {
            cur += v;
            n++;
        } else if (!strncmp(line, "model name", 10) && (at = strstr(line, "@ ")) && sscanf(at + 2, "%lfGHz", &v) == 1) {
            rated = v * 1000;
        }
    }
    if (f) fclose(f);
    if (!n) return 0;
    *current = cur / n;
    *nominal = rated > 0 ? rated : *current;
    return 1;
}

/* Takes this collect's sample of one counter. */
static void sample(struct counter *c)
{
    enum kind kind = known[c->k].kind;
    c->count = 0;
    c->samples++;
    if (kind == GPU_ENGINE || kind == GPU_MEMORY) {
        int present = c->present;
        struct gpu g;
        char luid[64];
        c->present = 0;
        if (!gpu_read(&g)) return;
        gpu_luid(&g, luid, sizeof luid);
        if (kind == GPU_ENGINE && g.has_load) {
            snprintf(c->item.name, sizeof c->item.name, "pid_0_%s_phys_0_eng_0_engtype_3D", luid);
            c->item.value = g.load_percent;
        } else if (kind == GPU_MEMORY && g.has_used) {
            snprintf(c->item.name, sizeof c->item.name, "%s_phys_0", luid);
            c->item.value = (double)g.used_bytes;
        } else return;        /* no such sensor: no instance */
        /* A rate needs two samples of the same instance, so a card that just appeared waits. */
        c->present = present + 1;
        c->item.valid = !known[c->k].rate || c->present >= 2;
        c->count = 1;
        return;
    }

    double current, nominal;
    strcpy(c->item.name, "_Total");
    c->item.valid = 0;
    c->count = 1;
    if (kind == CPU_UTILITY) {
        unsigned long long busy, total;
        if (!cpu_times(&busy, &total)) { c->samples = 0; return; }
        /* A rate needs the previous collect's times, and some time between the two. */
        int rate = c->samples >= 2 && total > c->total;
        double share = rate ? (double)(busy - c->busy) / (double)(total - c->total) : 0;
        c->busy = busy;
        c->total = total;
        if (rate && cpu_clock(&current, &nominal)) {
            /* Work done against what the CPUs could do at nominal clock, never idle. */
            c->item.value = share * 100 * current / nominal;
            c->item.valid = 1;
        }
    } else if (cpu_clock(&current, &nominal)) {
        c->item.value = kind == CPU_PERFORMANCE ? current / nominal * 100 : nominal;
        c->item.valid = !known[c->k].rate || c->samples >= 2;
    }
}

/* ---- handles ---- */

static struct query *find_query(PDH_HQUERY h)
{
    struct query *q = queries;
    while (q && q != h) q = q->next;
    return q;
}

static struct counter *find_counter(PDH_HCOUNTER h)
{
    for (struct query *q = queries; q; q = q->next)
        for (struct counter *c = q->counters; c; c = c->next)
            if (c == h) return c;
    return NULL;
}

/* Real-time data only; a log file as the data source does not exist here. */
EXPORT PDH_STATUS PdhOpenQueryW(const uint16_t *source, uintptr_t user, PDH_HQUERY *query)
{
    (void)user;
    if (!query || (source && source[0])) return PDH_INVALID_ARGUMENT;
    struct query *q = calloc(1, sizeof *q);
    if (!q) return PDH_MEMORY_ALLOCATION_FAILURE;
    pthread_mutex_lock(&lock);
    q->next = queries;
    queries = q;
    pthread_mutex_unlock(&lock);
    *query = q;
    return ERROR_SUCCESS;
}

/* "\Object(Instance)\Counter", matched without regard to case as PDH does. */
EXPORT PDH_STATUS PdhAddEnglishCounterW(PDH_HQUERY query, const uint16_t *path, uintptr_t user, PDH_HCOUNTER *counter)
{
    (void)user;
    if (!path || !counter) return PDH_INVALID_ARGUMENT;
    char p[512];
    if (u16_to_u8(path, p, sizeof p) >= sizeof p) return PDH_CSTATUS_BAD_COUNTERNAME;
    char *open = strchr(p, '('), *close = open ? strchr(open, ')') : NULL;
    /* A leading "\\machine" would name another computer; only this one is here. */
    if (p[0] != '\\' || p[1] == '\\' || !open || !close || close[1] != '\\') return PDH_CSTATUS_BAD_COUNTERNAME;
    *open = *close = 0;
    const char *object = p + 1, *instance = open + 1, *name = close + 2;

    int k = -1, object_seen = 0, counter_seen = 0;
    for (int i = 0; i < (int)(sizeof known / sizeof known[0]) && k < 0; i++) {
        if (strcasecmp(object, known[i].object)) continue;
        object_seen = 1;
        if (strcasecmp(name, known[i].counter)) continue;
        counter_seen = 1;
        if (!strcasecmp(instance, known[i].instance)) k = i;
    }
    if (k < 0) return !object_seen ? PDH_CSTATUS_NO_OBJECT : !counter_seen ? PDH_CSTATUS_NO_COUNTER : PDH_CSTATUS_NO_INSTANCE;

    struct counter *c = calloc(1, sizeof *c);
    if (!c) return PDH_MEMORY_ALLOCATION_FAILURE;
    c->k = k;
    pthread_mutex_lock(&lock);
    struct query *q = find_query(query);
    if (q) {
        c->next = q->counters;
        q->counters = c;
    }
    pthread_mutex_unlock(&lock);
    if (!q) { free(c); return PDH_INVALID_HANDLE; }
    *counter = c;
    return ERROR_SUCCESS;
}

EXPORT PDH_STATUS PdhCollectQueryData(PDH_HQUERY query)
{
    pthread_mutex_lock(&lock);
    struct query *q = find_query(query);
    PDH_STATUS st = !q ? PDH_INVALID_HANDLE : !q->counters ? PDH_NO_DATA : ERROR_SUCCESS;
    for (struct counter *c = q ? q->counters : NULL; c; c = c->next) sample(c);
    pthread_mutex_unlock(&lock);
    return st;
}

/* One value in the requested format; percentages stop at 100 unless NOCAP100 is given. */
static int format(const struct counter *c, const struct item *it, DWORD fmt, PDH_FMT_COUNTERVALUE *out)
{
    double v = it->value;
    if (known[c->k].percent && !(fmt & PDH_FMT_NOCAP100) && v > 100) v = 100;
    memset(out, 0, sizeof *out);
    out->CStatus = it->valid ? PDH_CSTATUS_VALID_DATA : PDH_CSTATUS_INVALID_DATA;
    if (fmt & PDH_FMT_DOUBLE) out->doubleValue = v;
    else if (fmt & PDH_FMT_LARGE) out->largeValue = (int64_t)v;
    else if (fmt & PDH_FMT_LONG) out->longValue = (int32_t)v;
    else return 0;
    return 1;
}

EXPORT PDH_STATUS PdhGetFormattedCounterValue(PDH_HCOUNTER counter, DWORD fmt, DWORD *type, PDH_FMT_COUNTERVALUE *value)
{
    if (!value) return PDH_INVALID_ARGUMENT;
    pthread_mutex_lock(&lock);
    struct counter *c = find_counter(counter);
    PDH_STATUS st = ERROR_SUCCESS;
    if (!c) st = PDH_INVALID_HANDLE;
    else if (!strcmp(known[c->k].instance, "*")) st = PDH_INVALID_ARGUMENT;   /* wildcard: use the array call */
    else if (!c->samples) st = PDH_INVALID_DATA;
    else if (!format(c, &c->item, fmt, value)) st = PDH_INVALID_ARGUMENT;
    else if (!c->item.valid) st = PDH_INVALID_DATA;
    if (c && type) *type = known[c->k].type;
    pthread_mutex_unlock(&lock);
    return st;
}

/* The items first, then the instance names they point at, all in the caller's buffer. With
   no buffer or too small a size, only the size needed is returned, with PDH_MORE_DATA. */
EXPORT PDH_STATUS PdhGetFormattedCounterArrayW(PDH_HCOUNTER counter, DWORD fmt, DWORD *size, DWORD *count,
                                               PDH_FMT_COUNTERVALUE_ITEM_W *buffer)
{
    if (!size || !count) return PDH_INVALID_ARGUMENT;
    pthread_mutex_lock(&lock);
    struct counter *c = find_counter(counter);
    PDH_STATUS st = ERROR_SUCCESS;
    if (!c) st = PDH_INVALID_HANDLE;
    else if (!c->samples) st = PDH_INVALID_DATA;
    else {
        size_t need = 0;
        if (c->count) need = sizeof *buffer + (u8_to_u16(c->item.name, NULL, 0) + 1) * sizeof(uint16_t);
        if (need && (!buffer || *size < need)) st = PDH_MORE_DATA;
        else if (need) {
            uint16_t *name = (uint16_t *)(buffer + 1);
            u8_to_u16(c->item.name, name, sizeof c->item.name);
            buffer->szName = name;
            if (!format(c, &c->item, fmt, &buffer->FmtValue)) st = PDH_INVALID_ARGUMENT;
        }
        *size = (DWORD)need;
        *count = (DWORD)c->count;
    }
    pthread_mutex_unlock(&lock);
    return st;
}
