/* Stand-in for nvml.dll (NVIDIA Management Library) when the tray program runs on Linux
   under Mono: the card described by the GPU readings file (gpu.h), with NVML's return
   codes. Each reading re-reads the file. */
#include "gpu.h"
#include "text.h"

#include <stdatomic.h>
#include <string.h>

typedef int nvmlReturn_t;
#define NVML_SUCCESS 0
#define NVML_ERROR_UNINITIALIZED 1
#define NVML_ERROR_INVALID_ARGUMENT 2
#define NVML_ERROR_NOT_SUPPORTED 3
#define NVML_ERROR_INSUFFICIENT_SIZE 7
#define NVML_ERROR_DRIVER_NOT_LOADED 9
#define NVML_ERROR_GPU_IS_LOST 15
#define NVML_TEMPERATURE_GPU 0

/* nvmlDevice_t is an opaque pointer; the one card's handle is the address of this record. */
static struct { int index; } device0 = { 0 };
static atomic_int initialized;

/* No readings file is what a machine without the NVIDIA driver looks like. */
EXPORT nvmlReturn_t nvmlInit_v2(void)
{
    struct gpu g;
    if (!gpu_read(&g)) return NVML_ERROR_DRIVER_NOT_LOADED;
    atomic_fetch_add(&initialized, 1);      /* NVML counts inits against shutdowns */
    return NVML_SUCCESS;
}

EXPORT nvmlReturn_t nvmlDeviceGetHandleByIndex_v2(unsigned index, void **device)
{
    struct gpu g;
    if (!atomic_load(&initialized)) return NVML_ERROR_UNINITIALIZED;
    if (!device) return NVML_ERROR_INVALID_ARGUMENT;
    int cards = gpu_read(&g);
    if (index >= (unsigned)cards) return NVML_ERROR_INVALID_ARGUMENT;
    *device = &device0;
    return NVML_SUCCESS;
}

/* The card behind a handle, read now; a card whose file went away is "lost", as a card that
   fell off the bus is. */
static nvmlReturn_t card(void *device, struct gpu *g)
{
    if (!atomic_load(&initialized)) return NVML_ERROR_UNINITIALIZED;
    if (device != &device0) return NVML_ERROR_INVALID_ARGUMENT;
    return gpu_read(g) ? NVML_SUCCESS : NVML_ERROR_GPU_IS_LOST;
}

EXPORT nvmlReturn_t nvmlDeviceGetTemperature(void *device, int sensor, unsigned *temp)
{
    struct gpu g;
    nvmlReturn_t r = card(device, &g);
    if (r) return r;
    if (sensor != NVML_TEMPERATURE_GPU || !temp) return NVML_ERROR_INVALID_ARGUMENT;
    if (!g.has_temp) return NVML_ERROR_NOT_SUPPORTED;
    *temp = g.temperature_c;
    return NVML_SUCCESS;
}

EXPORT nvmlReturn_t nvmlDeviceGetFanSpeed(void *device, unsigned *speed)
{
    struct gpu g;
    nvmlReturn_t r = card(device, &g);
    if (r) return r;
    if (!speed) return NVML_ERROR_INVALID_ARGUMENT;
    /* Cards without a fan of their own (laptops) answer "not supported". */
    if (!g.has_fan) return NVML_ERROR_NOT_SUPPORTED;
    *speed = g.fan_percent;
    return NVML_SUCCESS;
}

EXPORT nvmlReturn_t nvmlDeviceGetName(void *device, char *name, unsigned length)
{
    struct gpu g;
    nvmlReturn_t r = card(device, &g);
    if (r) return r;
    if (!name) return NVML_ERROR_INVALID_ARGUMENT;
    if (strlen(g.name) + 1 > length) return NVML_ERROR_INSUFFICIENT_SIZE;
    strcpy(name, g.name);
    return NVML_SUCCESS;
}
