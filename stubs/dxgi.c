/* Stand-in for dxgi.dll when the tray program runs on Linux under Mono: a DXGI factory
   whose adapters are the card described by the GPU readings file (gpu.h), none without
   one. The objects are COM objects as Mono expects them: a pointer to a function table in
   IDXGIFactory1 / IDXGIAdapter1 order (QueryInterface, AddRef, Release, then the slots),
   with real reference counts. */
#include "gpu.h"
#include "text.h"

#include <stdatomic.h>
#include <stdlib.h>
#include <string.h>

typedef int32_t HRESULT;
#define S_OK 0
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_POINTER ((HRESULT)0x80004003)
#define E_OUTOFMEMORY ((HRESULT)0x8007000E)
#define DXGI_ERROR_NOT_FOUND ((HRESULT)0x887A0002)

typedef struct { uint32_t a; uint16_t b, c; uint8_t d[8]; } GUID;

static const GUID IID_IUnknown = { 0x00000000, 0x0000, 0x0000, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const GUID IID_IDXGIObject = { 0xaec22fb8, 0x76f3, 0x4639, { 0x9b, 0xe0, 0x28, 0xeb, 0x43, 0xa6, 0x7a, 0x2e } };
static const GUID IID_IDXGIFactory = { 0x7b7166ec, 0x21c7, 0x44ae, { 0xb2, 0x1a, 0xc9, 0xae, 0x32, 0x1a, 0xe3, 0x69 } };
static const GUID IID_IDXGIFactory1 = { 0x770aae78, 0xf26f, 0x4dba, { 0xa8, 0x29, 0x25, 0x3c, 0x83, 0xd1, 0xb3, 0x87 } };
static const GUID IID_IDXGIAdapter = { 0x2411e7e1, 0x12ac, 0x4ccf, { 0xbd, 0x14, 0x97, 0x98, 0xe8, 0x53, 0x4d, 0xc0 } };
static const GUID IID_IDXGIAdapter1 = { 0x29038f61, 0x3839, 0x4626, { 0x91, 0xfd, 0x08, 0x68, 0x79, 0x01, 0x1a, 0x05 } };

typedef struct {
    uint16_t Description[128];
    uint32_t VendorId, DeviceId, SubSysId, Revision;
    size_t DedicatedVideoMemory, DedicatedSystemMemory, SharedSystemMemory;
    uint32_t LuidLow;
    int32_t LuidHigh;
    uint32_t Flags;          /* DXGI_ADAPTER_DESC1 only */
} DXGI_ADAPTER_DESC1;

_Static_assert(sizeof(DXGI_ADAPTER_DESC1) == 312, "DXGI_ADAPTER_DESC1 layout");

/* Both object kinds: the function table first, as COM requires. */
struct object {
    void *const *vtbl;
    atomic_int refs;
    struct object *factory;      /* adapters keep their factory alive, as in DXGI */
    struct gpu card;             /* adapters: the card as enumerated */
};

static int same(const GUID *a, const GUID *b) { return !memcmp(a, b, sizeof *a); }

static HRESULT create(void *const *vtbl, struct object *factory, const struct gpu *card, struct object **out);

static unsigned long AddRef(struct object *self) { return (unsigned long)atomic_fetch_add(&self->refs, 1) + 1; }

static unsigned long Release(struct object *self)
{
    int left = atomic_fetch_sub(&self->refs, 1) - 1;
    if (left == 0) {
        if (self->factory) Release(self->factory);
        free(self);
    }
    return (unsigned long)left;
}

static HRESULT answer(struct object *self, int yes, void **out)
{
    if (!out) return E_POINTER;
    *out = yes ? self : NULL;
    if (!yes) return E_NOINTERFACE;
    AddRef(self);
    return S_OK;
}

/* Slots the program never calls (private data, swap chains, window association, outputs of
   the card, software adapters) have nothing behind them here: the standard COM answer. */
static HRESULT NotImplemented(struct object *self) { (void)self; return E_NOTIMPL; }

/* ---- factory ---- */

static HRESULT FactoryQueryInterface(struct object *self, const GUID *iid, void **out)
{
    if (!iid) return E_POINTER;
    return answer(self, same(iid, &IID_IUnknown) || same(iid, &IID_IDXGIObject) ||
                        same(iid, &IID_IDXGIFactory) || same(iid, &IID_IDXGIFactory1), out);
}

extern void *const adapter_vtbl[];

/* The cards present now: the readings file's one card, or none. */
static HRESULT EnumAdapters1(struct object *self, unsigned index, struct object **adapter)
{
    struct gpu card;
    if (!adapter) return E_POINTER;
    *adapter = NULL;
    if (index > 0 || !gpu_read(&card)) return DXGI_ERROR_NOT_FOUND;
    return create(adapter_vtbl, self, &card, adapter);
}

/* IDXGIFactory order: SetPrivateData, SetPrivateDataInterface, GetPrivateData, GetParent,
   EnumAdapters, MakeWindowAssociation, GetWindowAssociation, CreateSwapChain,
   CreateSoftwareAdapter; IDXGIFactory1 adds EnumAdapters1, IsCurrent. EnumAdapters hands out
   the same adapter objects, which are IDXGIAdapters too. */
static void *const factory_vtbl[] = {
    (void *)FactoryQueryInterface, (void *)AddRef, (void *)Release,
    (void *)NotImplemented, (void *)NotImplemented, (void *)NotImplemented, (void *)NotImplemented,
    (void *)EnumAdapters1,
    (void *)NotImplemented, (void *)NotImplemented, (void *)NotImplemented, (void *)NotImplemented,
    (void *)EnumAdapters1, (void *)NotImplemented,
};

/* ---- adapter ---- */

static HRESULT AdapterQueryInterface(struct object *self, const GUID *iid, void **out)
{
    if (!iid) return E_POINTER;
    return answer(self, same(iid, &IID_IUnknown) || same(iid, &IID_IDXGIObject) ||
                        same(iid, &IID_IDXGIAdapter) || same(iid, &IID_IDXGIAdapter1), out);
}

/* An adapter's parent is the factory that enumerated it. */
static HRESULT GetParent(struct object *self, const GUID *iid, void **out)
{
    return FactoryQueryInterface(self->factory, iid, out);
}

static HRESULT GetDesc1(struct object *self, DXGI_ADAPTER_DESC1 *d)
{
    if (!d) return E_POINTER;
    memset(d, 0, sizeof *d);
    u8_to_u16(self->card.name, d->Description, 128);
    d->VendorId = self->card.vendor_id;
    d->DeviceId = self->card.device_id;
    d->DedicatedVideoMemory = (size_t)self->card.dedicated_bytes;
    /* The readings file has no figures for system memory set aside for the card: none. */
    d->LuidLow = self->card.luid_low;
    d->LuidHigh = self->card.luid_high;
    d->Flags = 0;    /* a hardware adapter, not DXGI_ADAPTER_FLAG_SOFTWARE */
    return S_OK;
}

/* DXGI_ADAPTER_DESC is DXGI_ADAPTER_DESC1 without the trailing Flags. */
static HRESULT GetDesc(struct object *self, void *d)
{
    DXGI_ADAPTER_DESC1 full;
    HRESULT r = d ? GetDesc1(self, &full) : E_POINTER;
    if (r == S_OK) memcpy(d, &full, offsetof(DXGI_ADAPTER_DESC1, Flags));
    return r;
}

/* IDXGIAdapter order: SetPrivateData, SetPrivateDataInterface, GetPrivateData, GetParent,
   EnumOutputs, GetDesc, CheckInterfaceSupport; IDXGIAdapter1 adds GetDesc1. */
void *const adapter_vtbl[] = {
    (void *)AdapterQueryInterface, (void *)AddRef, (void *)Release,
    (void *)NotImplemented, (void *)NotImplemented, (void *)NotImplemented, (void *)GetParent,
    (void *)NotImplemented, (void *)GetDesc, (void *)NotImplemented,
    (void *)GetDesc1,
};

static HRESULT create(void *const *vtbl, struct object *factory, const struct gpu *card, struct object **out)
{
    struct object *o = calloc(1, sizeof *o);
    if (!o) return E_OUTOFMEMORY;
    o->vtbl = vtbl;
    atomic_init(&o->refs, 1);
    if (factory) { o->factory = factory; AddRef(factory); }
    if (card) o->card = *card;
    *out = o;
    return S_OK;
}

EXPORT HRESULT CreateDXGIFactory1(const GUID *iid, void **factory)
{
    if (!iid || !factory) return E_POINTER;
    *factory = NULL;
    struct object *f;
    HRESULT r = create(factory_vtbl, NULL, NULL, &f);
    if (r != S_OK) return r;
    r = FactoryQueryInterface(f, iid, factory);
    Release(f);      /* the caller's reference is the one QueryInterface took */
    return r;
}
