/* Stand-in for user32.dll when the tray program runs on Linux under Mono, on X11: windows,
   z-order, the foreground window, and per-pixel-alpha "layered" windows. Mono finds it as
   libuser32.so on LD_LIBRARY_PATH.

   An HWND here is an X window id. Mono's Control.Handle is the X client window of the
   control; the form's top-level window is its ancestor just under the root. This library
   talks to the X server over a Display of its own on $DISPLAY; with no display it behaves
   as a desktop with no windows. */
#include "gdi32.h"

#include <X11/Xatom.h>
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <X11/extensions/XRes.h>
#include <pthread.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

typedef intptr_t LPARAM;
typedef BOOL (*WNDENUMPROC)(HWND, LPARAM);
typedef struct { int32_t x, y; } POINT;
typedef struct { int32_t cx, cy; } SIZE;
typedef struct { int32_t left, top, right, bottom; } RECT;
typedef struct { uint8_t BlendOp, BlendFlags, SourceConstantAlpha, AlphaFormat; } BLENDFUNCTION;

#define SW_HIDE 0
#define HWND_TOP ((HWND)0)
#define HWND_BOTTOM ((HWND)1)
#define HWND_TOPMOST ((HWND)(intptr_t)-1)
#define HWND_NOTOPMOST ((HWND)(intptr_t)-2)
#define HWND_MESSAGE ((HWND)(intptr_t)-3)
#define SWP_NOSIZE 0x0001u
#define SWP_NOMOVE 0x0002u
#define SWP_NOZORDER 0x0004u
#define SWP_SHOWWINDOW 0x0040u
#define SWP_HIDEWINDOW 0x0080u
#define ULW_COLORKEY 1u
#define ULW_ALPHA 2u
#define ULW_OPAQUE 4u
#define AC_SRC_ALPHA 1u

/* libgdiplus, which Mono's System.Drawing runs on. Its BitmapData is larger than the six
   public fields (it writes private ones after them), hence the padded buffer. */
typedef struct { int32_t x, y, width, height; } GpRect;
typedef union {
    struct { uint32_t width, height; int32_t stride; int32_t format; void *scan0; uintptr_t reserved; } d;
    char room[256];
} BitmapData;
int GdipBitmapLockBits(void *bitmap, const GpRect *rect, unsigned flags, int format, BitmapData *data);
int GdipBitmapUnlockBits(void *bitmap, BitmapData *data);
int GdipGetImageWidth(void *image, unsigned *width);
int GdipGetImageHeight(void *image, unsigned *height);
int GdipDisposeImage(void *image);
#define ImageLockModeRead 1
#define PixelFormat32bppARGB 0x26200A

/* ---- the display ---- */

static Display *dpy;
static Window root;
static int have_xres;
static pthread_once_t once = PTHREAD_ONCE_INIT;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static void open_display(void)
{
    /* Mono's own connection runs on other threads. */
    XInitThreads();
    const char *name = getenv("DISPLAY");
    if (name && *name) dpy = XOpenDisplay(NULL);
    if (!dpy) return;
    root = DefaultRootWindow(dpy);
    int ev, err;
    have_xres = XResQueryExtension(dpy, &ev, &err);
}

static Display *display(void)
{
    pthread_once(&once, open_display);
    return dpy;
}

/* X errors (a window that is gone) must fail the call rather than reach Xlib's default
   handler, which exits. The error handler is process-wide and Mono has its own, so errors
   on Mono's connection are passed on to whatever handler was there before. */
static int (*previous)(Display *, XErrorEvent *);
static int trapped;

static int on_error(Display *d, XErrorEvent *e)
{
    if (d == dpy) { trapped = e->error_code; return 0; }
    return previous ? previous(d, e) : 0;
}

/* Every X call of this library runs between begin() and end(), which also serialises them. */
static void begin(void)
{
    pthread_mutex_lock(&lock);
    XSync(dpy, False);
    trapped = 0;
    previous = XSetErrorHandler(on_error);
}

/* 1 when no X error happened since begin(). */
static int end(void)
{
    XSync(dpy, False);
    XSetErrorHandler(previous);
    int ok = !trapped;
    pthread_mutex_unlock(&lock);
    return ok;
}

/* The ancestor just under the root: what a window manager, and Windows, call the window. */
static Window toplevel(Window w)
{
    for (;;) {
        Window r, parent, *kids;
        unsigned n;
        if (!XQueryTree(dpy, w, &r, &parent, &kids, &n)) return None;
        if (kids) XFree(kids);
        if (parent == root || parent == None) return w;
        w = parent;
    }
}

/* Children of w from the top of the stacking order down, as Windows enumerates them. */
static Window *children(Window w, unsigned *count)
{
    Window r, parent, *kids = NULL;
    *count = 0;
    if (!XQueryTree(dpy, w, &r, &parent, &kids, count)) return NULL;
    for (unsigned i = 0; i < *count / 2; i++) {
        Window t = kids[i];
        kids[i] = kids[*count - 1 - i];
        kids[*count - 1 - i] = t;
    }
    return kids;
}

/* A 32-bit property's items (caller XFrees), or NULL. */
static unsigned char *property(Window w, const char *name, Atom type, unsigned long *count)
{
    Atom actual;
    int format;
    unsigned long after;
    unsigned char *data = NULL;
    *count = 0;
    if (XGetWindowProperty(dpy, w, XInternAtom(dpy, name, False), 0, 1024, False, type,
                           &actual, &format, count, &after, &data) != Success) return NULL;
    if (!data || actual != type || format != 32 || !*count) {
        if (data) XFree(data);
        *count = 0;
        return NULL;
    }
    return data;
}

/* ---- layered windows ---- */

/* The pixels of a layered window live in a child window of ours inside the handle, as that
   child's background pixmap: the X server repaints it on every expose by itself, while Mono
   repaints its own client window with the form's BackColor, which would wipe pixels drawn
   into the handle directly. The child selects no input events, so clicks and motion
   propagate to Mono's window underneath. A record outlives its window (X destroys the child
   with it); forms are few and long-lived, so the few bytes are not reclaimed. */
struct layer {
    struct layer *next;
    Window hwnd, child;
    Visual *visual;
    int depth;
};
static struct layer *layers;

/* The layer of hwnd, made when missing or when its child went away with an old window
   whose id has been reused. Runs inside begin()/end(). */
static struct layer *layer_of(Window hwnd)
{
    struct layer *l = layers;
    while (l && l->hwnd != hwnd) l = l->next;
    unsigned n;
    Window *kids = children(hwnd, &n);
    int alive = 0;
    for (unsigned i = 0; l && i < n; i++) alive |= kids[i] == l->child;
    if (kids) XFree(kids);
    if (l && alive) return l;

    XWindowAttributes a;
    if (!XGetWindowAttributes(dpy, hwnd, &a)) return NULL;
    if (a.visual->class != TrueColor && a.visual->class != DirectColor) return NULL;
    if (!l) {
        if (!(l = calloc(1, sizeof *l))) return NULL;
        l->hwnd = hwnd;
        l->next = layers;
        layers = l;
    }
    XSetWindowAttributes set;
    set.background_pixmap = None;
    set.event_mask = NoEventMask;
    l->child = XCreateWindow(dpy, hwnd, 0, 0, 1, 1, 0, CopyFromParent, InputOutput, CopyFromParent,
                             CWBackPixmap | CWEventMask, &set);
    l->visual = a.visual;
    l->depth = a.depth;
    XMapWindow(dpy, l->child);
    return l;
}

/* How a visual's channel mask packs an 8-bit value. */
static unsigned long channel(unsigned long mask, unsigned v)
{
    int shift = 0, bits = 0;
    while (mask && !(mask & 1)) { mask >>= 1; shift++; }
    while (mask & 1) { mask >>= 1; bits++; }
    return ((unsigned long)(v * ((1u << bits) - 1) / 255)) << shift;
}

/* The bitmap's pixels as an XImage for the layer's visual, blended over black because no
   compositor is there to blend them over what lies behind. */
static XImage *blend_image(struct layer *l, void *bitmap, int sx, int sy, int w, int h,
                           uint32_t key, const BLENDFUNCTION *bf, DWORD flags)
{
    BitmapData data;
    GpRect r = { sx, sy, w, h };
    memset(&data, 0, sizeof data);
    if (GdipBitmapLockBits(bitmap, &r, ImageLockModeRead, PixelFormat32bppARGB, &data) != 0) return NULL;
    XImage *img = XCreateImage(dpy, l->visual, (unsigned)l->depth, ZPixmap, 0, NULL, (unsigned)w, (unsigned)h, 32, 0);
    if (img && !(img->data = malloc((size_t)img->bytes_per_line * (size_t)h))) { XDestroyImage(img); img = NULL; }
    for (int y = 0; img && y < h; y++) {
        const uint32_t *row = (const uint32_t *)((const char *)data.d.scan0 + (ptrdiff_t)y * data.d.stride);
        for (int x = 0; x < w; x++) {
            uint32_t p = row[x];      /* 0xAARRGGBB, straight alpha */
            unsigned a = p >> 24, rr = (p >> 16) & 255, gg = (p >> 8) & 255, bb = p & 255;
            if (flags & ULW_OPAQUE) a = 255;
            else if (flags & ULW_ALPHA) a = ((bf->AlphaFormat & AC_SRC_ALPHA) ? a : 255) * bf->SourceConstantAlpha / 255;
            else a = 255;
            /* COLORREF is 0x00BBGGRR; pixels of the key colour are fully transparent. */
            if ((flags & ULW_COLORKEY) && rr == (key & 255) && gg == ((key >> 8) & 255) && bb == ((key >> 16) & 255)) a = 0;
            XPutPixel(img, x, y, channel(l->visual->red_mask, rr * a / 255) |
                                 channel(l->visual->green_mask, gg * a / 255) |
                                 channel(l->visual->blue_mask, bb * a / 255));
        }
    }
    GdipBitmapUnlockBits(bitmap, &data);
    return img;
}

/* Moves and sizes the form's top-level window to the given point and size, and shows the
   bitmap selected into hdcSrc there, in one call as Windows does. */
EXPORT BOOL UpdateLayeredWindow(HWND hwnd, HDC hdcDst, POINT *pptDst, SIZE *psize, HDC hdcSrc,
                                POINT *pptSrc, uint32_t crKey, BLENDFUNCTION *pblend, DWORD flags)
{
    (void)hdcDst;   /* the screen DC only names the screen, and there is one */
    if (!display() || !hwnd || ((flags & ULW_ALPHA) && !pblend)) return 0;
    void *bitmap = NULL;
    if (hdcSrc && (!stub_dc_bitmap(hdcSrc, &bitmap) || !bitmap || !psize)) return 0;
    int sx = pptSrc ? pptSrc->x : 0, sy = pptSrc ? pptSrc->y : 0;
    if (bitmap) {
        /* The source rectangle must lie inside the bitmap. */
        unsigned bw = 0, bh = 0;
        GdipGetImageWidth(bitmap, &bw);
        GdipGetImageHeight(bitmap, &bh);
        if (psize->cx <= 0 || psize->cy <= 0 || sx < 0 || sy < 0 ||
            (unsigned)sx + (unsigned)psize->cx > bw || (unsigned)sy + (unsigned)psize->cy > bh) return 0;
    }

    Window w = (Window)hwnd;
    begin();
    Window top = toplevel(w);
    struct layer *l = top ? layer_of(w) : NULL;
    XImage *img = NULL;
    if (l && bitmap)
        img = blend_image(l, bitmap, sx, sy, psize->cx, psize->cy, crKey, pblend, flags);
    if (top && psize && pptDst) XMoveResizeWindow(dpy, top, pptDst->x, pptDst->y, (unsigned)psize->cx, (unsigned)psize->cy);
    else if (top && psize) XResizeWindow(dpy, top, (unsigned)psize->cx, (unsigned)psize->cy);
    else if (top && pptDst) XMoveWindow(dpy, top, pptDst->x, pptDst->y);
    if (l && psize) {
        if (w != top) XResizeWindow(dpy, w, (unsigned)psize->cx, (unsigned)psize->cy);
        XResizeWindow(dpy, l->child, (unsigned)psize->cx, (unsigned)psize->cy);
    }
    if (img) {
        Pixmap pm = XCreatePixmap(dpy, l->child, (unsigned)psize->cx, (unsigned)psize->cy, (unsigned)l->depth);
        GC gc = XCreateGC(dpy, pm, 0, NULL);
        XPutImage(dpy, pm, gc, img, 0, 0, 0, 0, (unsigned)psize->cx, (unsigned)psize->cy);
        XFreeGC(dpy, gc);
        XSetWindowBackgroundPixmap(dpy, l->child, pm);
        XFreePixmap(dpy, pm);    /* the window keeps its own reference */
        XClearWindow(dpy, l->child);
        XDestroyImage(img);
    }
    int ok = end();
    return ok && top && (!bitmap || img);
}

/* ---- showing, z-order, geometry ---- */

EXPORT BOOL ShowWindow(HWND hwnd, int cmd)
{
    if (!display() || !hwnd) return 0;
    begin();
    Window top = toplevel((Window)hwnd);
    XWindowAttributes a;
    int was = top && XGetWindowAttributes(dpy, top, &a) && a.map_state == IsViewable;
    /* Without a window manager there is no minimised or maximised state: every command but
       SW_HIDE shows the window where it is. */
    if (top && cmd == SW_HIDE) XUnmapWindow(dpy, top);
    else if (top) {
        XMapWindow(dpy, (Window)hwnd);
        XMapWindow(dpy, top);
    }
    end();
    return was;      /* Windows returns whether the window was visible before */
}

EXPORT BOOL SetWindowPos(HWND hwnd, HWND after, int x, int y, int cx, int cy, unsigned flags)
{
    if (!display() || !hwnd) return 0;
    begin();
    Window top = toplevel((Window)hwnd);
    if (top) {
        if (!(flags & SWP_NOMOVE) && !(flags & SWP_NOSIZE) && cx > 0 && cy > 0) XMoveResizeWindow(dpy, top, x, y, (unsigned)cx, (unsigned)cy);
        else if (!(flags & SWP_NOMOVE)) XMoveWindow(dpy, top, x, y);
        else if (!(flags & SWP_NOSIZE) && cx > 0 && cy > 0) XResizeWindow(dpy, top, (unsigned)cx, (unsigned)cy);
        if (!(flags & SWP_NOZORDER)) {
            /* X has no topmost band; raising again is what keeps a window on top. */
            if (after == HWND_TOP || after == HWND_TOPMOST) XRaiseWindow(dpy, top);
            else if (after == HWND_BOTTOM) XLowerWindow(dpy, top);
            else if (after != HWND_NOTOPMOST) {
                XWindowChanges c;
                c.sibling = toplevel((Window)after);
                c.stack_mode = Below;
                if (c.sibling && c.sibling != top) XConfigureWindow(dpy, top, CWSibling | CWStackMode, &c);
            }
        }
        if (flags & SWP_SHOWWINDOW) XMapWindow(dpy, top);
        if (flags & SWP_HIDEWINDOW) XUnmapWindow(dpy, top);
    }
    int ok = end();
    return ok && top;
}

EXPORT BOOL GetWindowRect(HWND hwnd, RECT *rect)
{
    if (!display() || !hwnd || !rect) return 0;
    begin();
    XWindowAttributes a;
    int x = 0, y = 0;
    Window child;
    int got = XGetWindowAttributes(dpy, (Window)hwnd, &a) &&
              XTranslateCoordinates(dpy, (Window)hwnd, root, 0, 0, &x, &y, &child);
    int ok = end() && got;
    if (ok) {
        /* The outer rectangle, border included, in root (screen) coordinates. */
        rect->left = x - a.border_width;
        rect->top = y - a.border_width;
        rect->right = x + a.width + a.border_width;
        rect->bottom = y + a.height + a.border_width;
    }
    return ok;
}

EXPORT BOOL IsWindowVisible(HWND hwnd)
{
    if (!display() || !hwnd) return 0;
    begin();
    XWindowAttributes a;
    int got = XGetWindowAttributes(dpy, (Window)hwnd, &a);
    return end() && got && a.map_state == IsViewable;   /* mapped, and every ancestor too */
}

/* ---- the desktop and its windows ---- */

EXPORT HWND GetDesktopWindow(void)
{
    return display() ? (HWND)root : NULL;
}

/* The window the window manager says is active; none without a window manager. */
EXPORT HWND GetForegroundWindow(void)
{
    if (!display()) return NULL;
    begin();
    unsigned long n;
    Window *w = (Window *)property(root, "_NET_ACTIVE_WINDOW", XA_WINDOW, &n);
    Window active = w ? w[0] : None;
    if (w) XFree(w);
    end();
    return (HWND)active;
}

static int is_desktop(Window w, Atom desktop)
{
    unsigned long n;
    Atom *types = (Atom *)property(w, "_NET_WM_WINDOW_TYPE", XA_ATOM, &n);
    int yes = 0;
    for (unsigned long i = 0; i < n; i++) yes |= types[i] == desktop;
    if (types) XFree(types);
    return yes;
}

/* The shell's desktop window: on X, a window typed _NET_WM_WINDOW_TYPE_DESKTOP (a file
   manager drawing the desktop), among the managed clients or the root's children. */
EXPORT HWND GetShellWindow(void)
{
    if (!display()) return NULL;
    begin();
    Atom desktop = XInternAtom(dpy, "_NET_WM_WINDOW_TYPE_DESKTOP", False);
    Window found = None;
    unsigned long n;
    Window *clients = (Window *)property(root, "_NET_CLIENT_LIST", XA_WINDOW, &n);
    for (unsigned long i = 0; i < n && !found; i++) if (is_desktop(clients[i], desktop)) found = clients[i];
    if (clients) XFree(clients);
    unsigned count;
    Window *kids = found ? NULL : children(root, &count);
    for (unsigned i = 0; kids && i < count && !found; i++) if (is_desktop(kids[i], desktop)) found = kids[i];
    if (kids) XFree(kids);
    end();
    return (HWND)found;
}

/* The window class is WM_CLASS's class part. */
static int class_of(Window w, char *out, size_t cap)
{
    XClassHint hint = { NULL, NULL };
    if (!XGetClassHint(dpy, w, &hint)) return 0;
    int ok = hint.res_class != NULL;
    if (ok) { strncpy(out, hint.res_class, cap - 1); out[cap - 1] = 0; }
    if (hint.res_name) XFree(hint.res_name);
    if (hint.res_class) XFree(hint.res_class);
    return ok;
}

static int title_of(Window w, char *out, size_t cap)
{
    Atom actual;
    int format;
    unsigned long n, after;
    unsigned char *data = NULL;
    char *name = NULL;
    out[0] = 0;
    if (XGetWindowProperty(dpy, w, XInternAtom(dpy, "_NET_WM_NAME", False), 0, 1024, False,
                           XInternAtom(dpy, "UTF8_STRING", False), &actual, &format, &n, &after, &data) == Success &&
        data && format == 8) {
        strncpy(out, (char *)data, cap - 1);
        out[cap - 1] = 0;
    } else if (XFetchName(dpy, w, &name) && name) {
        strncpy(out, name, cap - 1);
        out[cap - 1] = 0;
    }
    if (data) XFree(data);
    if (name) XFree(name);
    return out[0] != 0;
}

EXPORT int GetClassNameW(HWND hwnd, uint16_t *buf, int max)
{
    if (!display() || !hwnd || !buf || max <= 0) return 0;
    char cls[256];
    begin();
    int got = class_of((Window)hwnd, cls, sizeof cls);
    if (!end() || !got) { buf[0] = 0; return 0; }
    size_t need = u8_to_u16(cls, buf, (size_t)max);
    return (int)(need < (size_t)max ? need : u16len(buf));   /* truncated like Windows */
}

/* Top-level windows, topmost first. The list is taken before calling back, because the
   callback calls into this library again. */
EXPORT BOOL EnumWindows(WNDENUMPROC proc, LPARAM lparam)
{
    if (!proc) return 0;
    if (!display()) return 1;
    unsigned n = 0;
    begin();
    Window *kids = children(root, &n);
    end();
    BOOL go = 1;
    for (unsigned i = 0; i < n && go; i++) go = proc((HWND)kids[i], lparam);
    if (kids) XFree(kids);
    return go;
}

/* The X server knows which local client made a window (X-Resource extension); Mono's
   windows carry no _NET_WM_PID, so that is asked first, and _NET_WM_PID is the fallback
   for clients the server cannot place (remote ones). X records no creating thread, so the
   thread id returned is the owner's main thread, whose id on Linux is the pid. */
EXPORT DWORD GetWindowThreadProcessId(HWND hwnd, DWORD *pid)
{
    if (pid) *pid = 0;
    if (!display() || !hwnd) return 0;
    begin();
    XWindowAttributes a;
    int found = -1;
    if (!XGetWindowAttributes(dpy, (Window)hwnd, &a)) { end(); return 0; }
    if (have_xres) {
        XResClientIdSpec spec = { (XID)hwnd, XRES_CLIENT_ID_PID_MASK };
        long count = 0;
        XResClientIdValue *ids = NULL;
        if (XResQueryClientIds(dpy, 1, &spec, &count, &ids) == Success) {
            for (long i = 0; i < count && found < 0; i++) found = XResGetClientPid(&ids[i]);
            XResClientIdsDestroy(count, ids);
        }
    }
    if (found < 0) {
        unsigned long n;
        unsigned long *p = (unsigned long *)property((Window)hwnd, "_NET_WM_PID", XA_CARDINAL, &n);
        if (p) { found = (int)p[0]; XFree(p); }
    }
    if (!end() || found <= 0) return 0;
    if (pid) *pid = (DWORD)found;
    return (DWORD)found;
}

/* Children of parent (top-level windows for NULL) after the window "after", by class and
   title; Windows compares both without regard to case. */
EXPORT HWND FindWindowExW(HWND parent, HWND after, const uint16_t *cls, const uint16_t *title)
{
    /* Message-only windows (HWND_MESSAGE) do not exist here. */
    if (!display() || parent == HWND_MESSAGE) return NULL;
    char want_cls[256] = "", want_title[1024] = "", have[1024];
    if (cls) u16_to_u8(cls, want_cls, sizeof want_cls);
    if (title) u16_to_u8(title, want_title, sizeof want_title);
    begin();
    unsigned n;
    Window *kids = children(parent ? (Window)parent : root, &n);
    Window found = None;
    unsigned i = 0;
    if (after) {
        while (i < n && kids[i] != (Window)after) i++;
        i++;     /* past "after"; past the end when it is not a child */
    }
    for (; i < n && !found; i++) {
        if (cls && (!class_of(kids[i], have, sizeof have) || strcasecmp(have, want_cls))) continue;
        if (title && (!title_of(kids[i], have, sizeof have) ? want_title[0] != 0 : strcasecmp(have, want_title) != 0)) continue;
        found = kids[i];
    }
    if (kids) XFree(kids);
    end();
    return (HWND)found;
}

EXPORT HWND FindWindowW(const uint16_t *cls, const uint16_t *title)
{
    return FindWindowExW(NULL, NULL, cls, title);
}

/* ---- device contexts and icons ---- */

EXPORT HDC GetDC(HWND hwnd) { return stub_dc_open(hwnd); }
EXPORT int ReleaseDC(HWND hwnd, HDC hdc) { return stub_dc_close(hwnd, hdc); }

/* Under Mono, Bitmap.GetHicon() returns a libgdiplus GpBitmap cloned for the caller
   (GdipCreateHICONFromBitmap is GdipCloneImage), and Icon.FromHandle clones it again, so
   the handle is the caller's to free, and freeing it is disposing that image. */
EXPORT BOOL DestroyIcon(void *icon)
{
    return icon && GdipDisposeImage(icon) == 0;
}
