/* Stand-in for running on Linux: the device-context bookkeeping that libgdi32.so keeps and
   libuser32.so uses, as user32 relies on gdi32 in Windows. A DC here is only a record of
   which window it belongs to and which bitmap is selected into it; the bitmaps are the
   libgdiplus GpBitmap objects that Mono's Bitmap.GetHbitmap() returns. */
#ifndef STUBS_GDI32_H
#define STUBS_GDI32_H

#include "text.h"

typedef void *HDC;
typedef void *HWND;

/* A DC for a window (or the screen when hwnd is NULL), as GetDC hands out. */
EXPORT HDC stub_dc_open(HWND hwnd);
/* Releases a DC from stub_dc_open; 0 when hdc is not such a DC of that window. */
EXPORT int stub_dc_close(HWND hwnd, HDC hdc);
/* The bitmap selected into a memory DC: 1 with *bitmap set (NULL while only the DC's
   initial 1x1 bitmap is selected), or 0 when hdc is no live memory DC. */
EXPORT int stub_dc_bitmap(HDC hdc, void **bitmap);

#endif
