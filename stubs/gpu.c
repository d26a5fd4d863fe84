/* Stand-in for running on Linux: parser for the GPU readings file that the nvml, dxgi and
   pdh stand-ins share (format in gpu.h). */
#include "gpu.h"

#include <ctype.h>
#include <errno.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

/* One warning per library is enough to point a tester at a typo without flooding stderr,
   since the file is read on every call. */
static int warned;

static void warn(const char *path, const char *what, int line)
{
    if (warned) return;
    warned = 1;
    if (line) fprintf(stderr, "GPU_READINGS %s line %d: %s; reporting no GPU\n", path, line, what);
    else fprintf(stderr, "GPU_READINGS %s: %s; reporting no GPU\n", path, what);
}

static char *trim(char *s)
{
    while (isspace((unsigned char)*s)) s++;
    char *e = s + strlen(s);
    while (e > s && isspace((unsigned char)e[-1])) *--e = 0;
    return s;
}

/* Whole-string unsigned number in decimal or 0x hex, at most max. */
static int number(const char *s, uint64_t max, uint64_t *out)
{
    char *end;
    if (!*s || *s == '-') return 0;
    errno = 0;
    unsigned long long v = strtoull(s, &end, 0);
    if (errno || *end || v > max) return 0;
    *out = v;
    return 1;
}

int gpu_read(struct gpu *g)
{
    const char *path = getenv("GPU_READINGS");
    memset(g, 0, sizeof *g);
    if (!path || !*path) return 0;
    FILE *f = fopen(path, "r");
    if (!f) return 0;

    char buf[512];
    const char *bad = NULL;
    int line = 0;
    int has_name = 0, has_low = 0, has_high = 0, has_dedicated = 0;
    while (!bad && fgets(buf, sizeof buf, f)) {
        line++;
        char *s = trim(buf);
        if (!*s || *s == '#') continue;
        char *eq = strchr(s, '=');
        if (!eq) { bad = "no '='"; break; }
        *eq = 0;
        char *key = trim(s), *val = trim(eq + 1);
        uint64_t v = 0;
        if (!strcmp(key, "name")) {
            if (!*val || strlen(val) >= sizeof g->name) bad = "bad name";
            else { strcpy(g->name, val); has_name = 1; }
        } else if (!strcmp(key, "load_percent")) {
            char *end;
            errno = 0;
            double d = strtod(val, &end);
            if (!*val || *end || errno || d < 0) bad = "bad number";
            else { g->load_percent = d; g->has_load = 1; }
        } else if (!strcmp(key, "luid_low") || !strcmp(key, "luid_high") || !strcmp(key, "temperature_c") ||
                   !strcmp(key, "fan_percent") || !strcmp(key, "vendor_id") || !strcmp(key, "device_id")) {
            if (!number(val, 0xFFFFFFFFu, &v)) bad = "bad number";
            else if (!strcmp(key, "luid_low")) { g->luid_low = (uint32_t)v; has_low = 1; }
            /* The high part is a signed LONG in Windows; its bit pattern is what gets printed. */
            else if (!strcmp(key, "luid_high")) { g->luid_high = (int32_t)(uint32_t)v; has_high = 1; }
            else if (!strcmp(key, "temperature_c")) { g->temperature_c = (uint32_t)v; g->has_temp = 1; }
            else if (!strcmp(key, "fan_percent")) { g->fan_percent = (uint32_t)v; g->has_fan = 1; }
            else if (!strcmp(key, "vendor_id")) g->vendor_id = (uint32_t)v;
            else g->device_id = (uint32_t)v;
        } else if (!strcmp(key, "dedicated_bytes") || !strcmp(key, "used_bytes")) {
            if (!number(val, UINT64_MAX, &v)) bad = "bad number";
            else if (key[0] == 'd') { g->dedicated_bytes = v; has_dedicated = 1; }
            else { g->used_bytes = v; g->has_used = 1; }
        } else {
            bad = "unknown key";
        }
    }
    fclose(f);
    if (bad) warn(path, bad, line);
    else if (!(has_name && has_low && has_high && has_dedicated)) {
        bad = "needs name, luid_low, luid_high and dedicated_bytes";
        warn(path, bad, 0);
    }
    if (bad) memset(g, 0, sizeof *g);
    return !bad;
}

void gpu_luid(const struct gpu *g, char *out, size_t cap)
{
    snprintf(out, cap, "luid_0x%08X_0x%08X", (unsigned)(uint32_t)g->luid_high, (unsigned)g->luid_low);
}
