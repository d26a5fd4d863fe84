/* Stand-in for gdi32.dll when the tray program runs on Linux under Mono: the memory-DC
   calls that pushing a bitmap to a layered window needs (CreateCompatibleDC, SelectObject,
   DeleteDC, DeleteObject). Debian's /etc/mono/config maps gdi32 to libgdiplus, so stubs/run
   points MONO_CONFIG at a copy that maps it to this libgdi32.so instead.

   Mono's Bitmap.GetHbitmap() returns a libgdiplus GpBitmap (a clone the caller owns), so
   the "HBITMAP"s selected here are GpBitmaps and DeleteObject frees them with
   GdipDisposeImage. */
#include "gdi32.h"

#include <pthread.h>
#include <stdlib.h>

typedef void *HGDIOBJ;

int GdipDisposeImage(void *image);   /* libgdiplus */

struct dc {
    struct dc *next;
    int memory;          /* memory DC from CreateCompatibleDC, else a window DC from GetDC */
    HWND hwnd;
    HGDIOBJ selected;    /* memory DCs: the selected bitmap */
};

static struct dc *dcs;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

/* Every new memory DC starts with a 1x1 stock bitmap selected, as in Windows; SelectObject
   hands it back so the caller can restore it before deleting its own bitmap. Its address is
   its handle, and it owns no pixels. */
static char stock_bitmap;
#define STOCK ((HGDIOBJ)&stock_bitmap)

/* The live DC with this handle, or NULL; callers hold the lock. */
static struct dc *live(HDC hdc)
{
    struct dc *d = dcs;
    while (d && d != hdc) d = d->next;
    return d;
}

static HDC create(int memory, HWND hwnd)
{
    struct dc *d = calloc(1, sizeof *d);
    if (!d) return NULL;
    d->memory = memory;
    d->hwnd = hwnd;
    d->selected = memory ? STOCK : NULL;
    d->next = dcs;
    dcs = d;
    return d;
}

static void destroy(struct dc *d)
{
    struct dc **at = &dcs;
    while (*at != d) at = &(*at)->next;
    *at = d->next;
    free(d);
}

EXPORT HDC stub_dc_open(HWND hwnd)
{
    pthread_mutex_lock(&lock);
    HDC d = create(0, hwnd);
    pthread_mutex_unlock(&lock);
    return d;
}

EXPORT int stub_dc_close(HWND hwnd, HDC hdc)
{
    pthread_mutex_lock(&lock);
    struct dc *d = live(hdc);
    int ok = d && !d->memory && d->hwnd == hwnd;
    if (ok) destroy(d);
    pthread_mutex_unlock(&lock);
    return ok;
}

EXPORT int stub_dc_bitmap(HDC hdc, void **bitmap)
{
    pthread_mutex_lock(&lock);
    struct dc *d = live(hdc);
    int ok = d && d->memory;
    if (ok) *bitmap = d->selected == STOCK ? NULL : d->selected;
    pthread_mutex_unlock(&lock);
    return ok;
}

/* The new DC draws like hdc (or the screen for NULL); here that only means it exists. */
EXPORT HDC CreateCompatibleDC(HDC hdc)
{
    pthread_mutex_lock(&lock);
    HDC d = hdc && !live(hdc) ? NULL : create(1, NULL);
    pthread_mutex_unlock(&lock);
    return d;
}

/* Only bitmaps exist here, and they go into memory DCs, one DC at a time. */
EXPORT HGDIOBJ SelectObject(HDC hdc, HGDIOBJ obj)
{
    HGDIOBJ old = NULL;
    pthread_mutex_lock(&lock);
    struct dc *d = live(hdc);
    if (d && d->memory && obj) {
        struct dc *other = dcs;
        while (other && (other == d || other->selected != obj || obj == STOCK)) other = other->next;
        if (!other) {
            old = d->selected;
            d->selected = obj;
        }
    }
    pthread_mutex_unlock(&lock);
    return old;
}

/* A DC from GetDC is given back with ReleaseDC, not deleted. */
EXPORT BOOL DeleteDC(HDC hdc)
{
    pthread_mutex_lock(&lock);
    struct dc *d = live(hdc);
    int ok = d && d->memory;
    if (ok) destroy(d);
    pthread_mutex_unlock(&lock);
    return ok;
}

/* A bitmap still selected into a DC cannot be deleted, as in Windows. */
EXPORT BOOL DeleteObject(HGDIOBJ obj)
{
    if (!obj) return 0;
    if (obj == STOCK) return 1;          /* stock objects are never freed */
    pthread_mutex_lock(&lock);
    struct dc *d = dcs;
    while (d && d->selected != obj) d = d->next;
    pthread_mutex_unlock(&lock);
    if (d) return 0;
    return GdipDisposeImage(obj) == 0;
}
