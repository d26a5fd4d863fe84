/* Stand-in for running on Linux: the one graphics card that the nvml, dxgi and pdh
   stand-ins report. There is no GPU driver here, so the card is described by a plain-text
   readings file named by $GPU_READINGS; no variable or no file means no card. The file is
   read again on every call, so a tester can change the values while the program runs.

   Format: key=value lines; blank lines and lines starting with '#' are skipped.
     name=NVIDIA GeForce RTX 4070 Ti     card name (required)
     luid_low=0x0000C3B1                 adapter LUID, low part (required)
     luid_high=0x00000000                adapter LUID, high part, signed 32-bit (required)
     dedicated_bytes=12878610432         dedicated video memory (required)
     used_bytes=3221225472               dedicated memory in use (absent: no memory counter)
     load_percent=37.5                   3D engine load (absent: no engine counter)
     temperature_c=61                    die temperature (absent: not supported)
     fan_percent=42                      fan speed (absent: fan not supported)
     vendor_id=0x10DE                    PCI vendor id (optional, 0 when absent)
     device_id=0x2782                    PCI device id (optional, 0 when absent)
   Numbers take decimal or 0x hex. A file with a malformed line, an unknown key or a missing required
   key describes no card, and each library warns about it on stderr once. */
#ifndef STUBS_GPU_H
#define STUBS_GPU_H

#include <stddef.h>
#include <stdint.h>

struct gpu {
    char name[256];             /* UTF-8 */
    uint32_t luid_low;
    int32_t luid_high;
    uint32_t vendor_id, device_id;
    uint64_t dedicated_bytes;
    int has_used, has_load, has_temp, has_fan;
    uint64_t used_bytes;
    double load_percent;
    uint32_t temperature_c, fan_percent;
};

/* Reads the readings file into *g; returns 1 when it describes a card, 0 when there is none. */
int gpu_read(struct gpu *g);

/* The LUID as Windows counter instances spell it: "luid_0x<high>_0x<low>", uppercase hex. */
void gpu_luid(const struct gpu *g, char *out, size_t cap);

#endif
