/*
 * ole32.c - a STAND-IN for Windows' COM runtime + DirectShow + two USB cameras, so
 * that SmartLabelManager's camera code (DirectShowCamera, GrabberFilter) can run on
 * Linux under Mono.  It is NOT the real thing: there is no COM runtime, no DirectShow
 * and no camera behind it.  Mono resolves DllImport("ole32.dll") to this libole32.so.
 *
 * It implements only the objects and vtable slots DirectShowCamera calls ([0..2] are
 * IUnknown QueryInterface/AddRef/Release); the other slots answer E_NOTIMPL.  The two
 * "cameras" generate YUY2 test patterns (colour bars / checkerboard, each with a moving
 * block) about 15 times a second on a thread and hand them to the connected
 * IMemInputPin::Receive.  Brightness and contrast change the generated frames.
 *
 * Build: gcc -shared -fPIC -o libole32.so ole32.c -lpthread
 */
#define _GNU_SOURCE   /* dladdr */
#include <dlfcn.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <pthread.h>
#include <unistd.h>
#include <uchar.h>

typedef int32_t HRESULT;
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;
typedef HRESULT (*FN)();   /* a vtable slot (plain C ABI; Mono's StdCall is the same on this platform) */

#define S_OK 0
#define S_FALSE 1
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_POINTER ((HRESULT)0x80004003)
#define E_FAIL ((HRESULT)0x80004005)
#define E_INVALIDARG ((HRESULT)0x80070057)
#define E_PROP_ID_UNSUPPORTED ((HRESULT)0x80070490)
#define REGDB_E_CLASSNOTREG ((HRESULT)0x80040154)
#define VFW_E_NOT_CONNECTED ((HRESULT)0x80040209)
#define VFW_E_ALREADY_CONNECTED ((HRESULT)0x80040204)
#define VFW_E_INVALIDMEDIATYPE ((HRESULT)0x80040200)

#define DS_GUID(name, d1, d2, d3, a, b, c, d, e, f, g, h) \
    static const GUID name = {d1, d2, d3, {a, b, c, d, e, f, g, h}}
DS_GUID(IID_IUnknown, 0x00000000, 0x0000, 0x0000, 0xC0, 0, 0, 0, 0, 0, 0, 0x46);
DS_GUID(IID_IMoniker, 0x0000000F, 0x0000, 0x0000, 0xC0, 0, 0, 0, 0, 0, 0, 0x46);
DS_GUID(IID_IEnumMoniker, 0x00000102, 0x0000, 0x0000, 0xC0, 0, 0, 0, 0, 0, 0, 0x46);
DS_GUID(IID_IPropertyBag, 0x55272A00, 0x42CB, 0x11CE, 0x81, 0x35, 0x00, 0xAA, 0x00, 0x4B, 0xB8, 0x51);
DS_GUID(CLSID_SystemDeviceEnum, 0x62BE5D10, 0x60EB, 0x11D0, 0xBD, 0x3B, 0x00, 0xA0, 0xC9, 0x11, 0xCE, 0x86);
DS_GUID(IID_ICreateDevEnum, 0x29840822, 0x5B84, 0x11D0, 0xBD, 0x3B, 0x00, 0xA0, 0xC9, 0x11, 0xCE, 0x86);
DS_GUID(CATID_VideoInputDevice, 0x860BB310, 0x5D01, 0x11D0, 0xBD, 0x3B, 0x00, 0xA0, 0xC9, 0x11, 0xCE, 0x86);
DS_GUID(CLSID_FilterGraph, 0xE436EBB8, 0x524F, 0x11CE, 0x9F, 0x53, 0x00, 0x20, 0xAF, 0x0B, 0xA7, 0x70);
DS_GUID(IID_IGraphBuilder, 0x56A868A9, 0x0AD4, 0x11CE, 0xB0, 0x3A, 0x00, 0x20, 0xAF, 0x0B, 0xA7, 0x70);
DS_GUID(IID_IMediaControl, 0x56A868B1, 0x0AD4, 0x11CE, 0xB0, 0x3A, 0x00, 0x20, 0xAF, 0x0B, 0xA7, 0x70);
DS_GUID(IID_IBaseFilter, 0x56A86895, 0x0AD4, 0x11CE, 0xB0, 0x3A, 0x00, 0x20, 0xAF, 0x0B, 0xA7, 0x70);
DS_GUID(IID_IPin, 0x56A86891, 0x0AD4, 0x11CE, 0xB0, 0x3A, 0x00, 0x20, 0xAF, 0x0B, 0xA7, 0x70);
DS_GUID(IID_IEnumPins, 0x56A86892, 0x0AD4, 0x11CE, 0xB0, 0x3A, 0x00, 0x20, 0xAF, 0x0B, 0xA7, 0x70);
DS_GUID(IID_IMemInputPin, 0x56A8689D, 0x0AD4, 0x11CE, 0xB0, 0x3A, 0x00, 0x20, 0xAF, 0x0B, 0xA7, 0x70);
DS_GUID(IID_IMediaSample, 0x56A8689A, 0x0AD4, 0x11CE, 0xB0, 0x3A, 0x00, 0x20, 0xAF, 0x0B, 0xA7, 0x70);
DS_GUID(IID_IAMStreamConfig, 0xC6E13340, 0x30AC, 0x11D0, 0xA1, 0x8C, 0x00, 0xA0, 0xC9, 0x11, 0x89, 0x56);
DS_GUID(IID_IAMVideoProcAmp, 0xC6E13360, 0x30AC, 0x11D0, 0xA1, 0x8C, 0x00, 0xA0, 0xC9, 0x11, 0x89, 0x56);
DS_GUID(IID_IAMCameraControl, 0xC6E13370, 0x30AC, 0x11D0, 0xA1, 0x8C, 0x00, 0xA0, 0xC9, 0x11, 0x89, 0x56);
DS_GUID(MEDIATYPE_Video, 0x73646976, 0x0000, 0x0010, 0x80, 0x00, 0x00, 0xAA, 0x00, 0x38, 0x9B, 0x71);
DS_GUID(MEDIASUBTYPE_YUY2, 0x32595559, 0x0000, 0x0010, 0x80, 0x00, 0x00, 0xAA, 0x00, 0x38, 0x9B, 0x71);
DS_GUID(FORMAT_VideoInfo, 0x05589F80, 0xC356, 0x11CE, 0xBF, 0x01, 0x00, 0xAA, 0x00, 0x55, 0x59, 0x5A);

static int eq(const GUID *a, const GUID *b) { return a && memcmp(a, b, sizeof(GUID)) == 0; }

/* AM_MEDIA_TYPE as laid out on 64-bit Windows (and as DirectShowCamera marshals it) */
typedef struct {
    GUID majortype, subtype;
    int32_t bFixedSizeSamples, bTemporalCompression, lSampleSize;
    GUID formattype;
    void *pUnk;
    int32_t cbFormat;
    uint8_t *pbFormat;
} AM_MEDIA_TYPE;

/* Every interface pointer handed out is an Obj: its vtable first, then its owner. */
typedef struct { FN *vtbl; void *owner; } Obj;
#define CALL(p, slot, ...) ((*(FN **)(p))[slot])((p), ##__VA_ARGS__)   /* call through a COM pointer */

static HRESULT notimpl(void) { return E_NOTIMPL; }
#define NI ((FN)notimpl)

/* QueryInterface of a one-interface object: IUnknown or its own IID */
static HRESULT qi_one(Obj *o, const GUID *riid, const GUID *iid, void **ppv)
{
    if (!ppv) return E_POINTER;
    *ppv = eq(riid, &IID_IUnknown) || eq(riid, iid) ? o : NULL;
    if (!*ppv) return E_NOINTERFACE;
    CALL(o, 1);   /* AddRef */
    return S_OK;
}
/* the static objects (device enumerator, monikers, property bags, samples) are never freed */
static HRESULT static_addref(Obj *o) { (void)o; return 2; }
static HRESULT static_release(Obj *o) { (void)o; return 1; }

/* ---------------------------------------------------------------- the two cameras */
/* property tables: id, min, max, step, default, caps (1 auto, 2 manual), default flags */
typedef struct { int id, min, max, step, def, caps, defflags; } Range;
static const Range AMP[] = {
    {0, -64, 64, 1, 0, 2, 2},        /* brightness: shifts Y of the frames */
    {1, 0, 100, 1, 50, 2, 2},        /* contrast: scales Y of the frames (50 = unchanged) */
    {2, -180, 180, 1, 0, 2, 2},      /* hue */
    {3, 0, 100, 1, 64, 2, 2},        /* saturation */
    {4, 0, 100, 1, 50, 2, 2},        /* sharpness */
    {5, 72, 500, 1, 100, 2, 2},      /* gamma */
    {7, 2800, 6500, 10, 4600, 3, 1}, /* white balance */
    {8, 0, 2, 1, 1, 2, 2},           /* backlight compensation */
    {9, 0, 100, 1, 0, 2, 2},         /* gain */
};
static const Range CC[] = {
    {0, -180, 180, 1, 0, 2, 2},  /* pan */
    {1, -180, 180, 1, 0, 2, 2},  /* tilt */
    {2, -180, 180, 1, 0, 2, 2},  /* roll */
    {3, 100, 500, 1, 100, 2, 2}, /* zoom */
    {4, -13, -1, 1, -6, 3, 1},   /* exposure */
    {5, 0, 10, 1, 5, 2, 2},      /* iris */
    {6, 0, 250, 5, 0, 3, 1},     /* focus */
};
#define NAMP (int)(sizeof AMP / sizeof *AMP)
#define NCC (int)(sizeof CC / sizeof *CC)

typedef struct { int value, flags; } Setting;
typedef struct {
    const char16_t *name;
    int pattern;                 /* 0 colour bars, 1 checkerboard */
    int ready;
    Setting amp[NAMP], cc[NCC];  /* kept by the camera across opens */
} Camera;
static Camera cameras[2] = {{.name = u"USB 摄像头 A (stand-in)", .pattern = 0}, {.name = u"USB 摄像头 B (stand-in)", .pattern = 1}};
static pthread_mutex_t cam_lock = PTHREAD_MUTEX_INITIALIZER;

static void camera_init(Camera *c)
{
    pthread_mutex_lock(&cam_lock);
    if (!c->ready) {
        for (int i = 0; i < NAMP; i++) c->amp[i] = (Setting){AMP[i].def, AMP[i].defflags};
        for (int i = 0; i < NCC; i++) c->cc[i] = (Setting){CC[i].def, CC[i].defflags};
        c->ready = 1;
    }
    pthread_mutex_unlock(&cam_lock);
}

/* ---------------------------------------------------------------- capture filter (one per BindToObject) */
typedef struct {
    Obj filter, pin, cfg, amp, cc;   /* IBaseFilter, output IPin, IAMStreamConfig, IAMVideoProcAmp, IAMCameraControl */
    int refs;
    Camera *cam;
    int width, height;
    void *meminput;                  /* the downstream IMemInputPin, kept after Connect */
} Filter;
static FN filter_vtbl[11], pin_vtbl[10], cfg_vtbl[5], amp_vtbl[6], cc_vtbl[6];

static HRESULT filter_addref(Obj *o) { return __sync_add_and_fetch(&((Filter *)o->owner)->refs, 1); }
static HRESULT filter_release(Obj *o)
{
    Filter *f = o->owner;
    int r = __sync_sub_and_fetch(&f->refs, 1);
    if (r == 0) {
        if (f->meminput) CALL(f->meminput, 2);
        free(f);
    }
    return r;
}
static HRESULT filter_qi(Obj *o, const GUID *riid, void **ppv)
{
    Filter *f = o->owner;
    Obj *r = NULL;
    if (!ppv) return E_POINTER;
    if (o == &f->pin || o == &f->cfg) {          /* the pin's side */
        if (eq(riid, &IID_IUnknown) || eq(riid, &IID_IPin)) r = &f->pin;
        else if (eq(riid, &IID_IAMStreamConfig)) r = &f->cfg;
    } else {                                     /* the filter's side */
        if (eq(riid, &IID_IUnknown) || eq(riid, &IID_IBaseFilter)) r = &f->filter;
        else if (eq(riid, &IID_IAMVideoProcAmp)) r = &f->amp;
        else if (eq(riid, &IID_IAMCameraControl)) r = &f->cc;
    }
    *ppv = r;
    if (!r) return E_NOINTERFACE;
    filter_addref(o);
    return S_OK;
}

/* IEnumPins over the filter's one output pin, IEnumMoniker over the two cameras */
typedef struct { Obj obj; int refs, pos; Filter *f; } Enum;
static FN enumpins_vtbl[4], enummon_vtbl[4];
static HRESULT enum_addref(Obj *o) { return __sync_add_and_fetch(&((Enum *)o)->refs, 1); }
static HRESULT enum_release(Obj *o)
{
    Enum *e = (Enum *)o;
    int r = __sync_sub_and_fetch(&e->refs, 1);
    if (r == 0) {
        if (e->f) filter_release(&e->f->filter);
        free(e);
    }
    return r;
}
static HRESULT enum_qi(Obj *o, const GUID *riid, void **ppv)
{
    return qi_one(o, riid, o->vtbl == enumpins_vtbl ? &IID_IEnumPins : &IID_IEnumMoniker, ppv);
}
static Enum *enum_new(FN *vtbl, Filter *f)
{
    Enum *e = calloc(1, sizeof *e);
    e->obj.vtbl = vtbl;
    e->refs = 1;
    e->f = f;
    return e;
}

/* IBaseFilter [10] EnumPins */
static HRESULT filter_enumpins(Obj *o, void **ppEnum)
{
    if (!ppEnum) return E_POINTER;
    filter_addref(o);
    *ppEnum = enum_new(enumpins_vtbl, o->owner);
    return S_OK;
}
/* IEnumPins [3] Next */
static HRESULT enumpins_next(Enum *e, uint32_t celt, void **pins, uint32_t *fetched)
{
    uint32_t n = 0;
    if (celt > 0 && e->pos == 0) {
        pins[n++] = &e->f->pin;
        filter_addref(&e->f->pin);
        e->pos = 1;
    }
    if (fetched) *fetched = n;
    return n == celt ? S_OK : S_FALSE;
}

/* the YUY2 VIDEOINFOHEADER media type at w x h, malloc'd (Marshal.FreeCoTaskMem frees with free) */
static AM_MEDIA_TYPE *media_type(int32_t w, int32_t h)
{
    AM_MEDIA_TYPE *mt = calloc(1, sizeof *mt);
    uint8_t *b = calloc(1, 88);
    int64_t avgtime = 333333;
    int32_t size = 40, fourcc = 0x32595559, image = w * h * 2;
    int16_t planes = 1, bits = 16;
    memcpy(b + 40, &avgtime, 8);   /* AvgTimePerFrame */
    memcpy(b + 48, &size, 4);      /* bmiHeader.biSize */
    memcpy(b + 52, &w, 4);         /* biWidth */
    memcpy(b + 56, &h, 4);         /* biHeight */
    memcpy(b + 60, &planes, 2);    /* biPlanes */
    memcpy(b + 62, &bits, 2);      /* biBitCount */
    memcpy(b + 64, &fourcc, 4);    /* biCompression 'YUY2' */
    memcpy(b + 68, &image, 4);     /* biSizeImage */
    mt->majortype = MEDIATYPE_Video;
    mt->subtype = MEDIASUBTYPE_YUY2;
    mt->bFixedSizeSamples = 1;
    mt->lSampleSize = image;
    mt->formattype = FORMAT_VideoInfo;
    mt->cbFormat = 88;
    mt->pbFormat = b;
    return mt;
}

/* IPin [3] Connect(receivePin, pmt): the type offered is always the one set through IAMStreamConfig */
static HRESULT pin_connect(Obj *o, void *receive, const AM_MEDIA_TYPE *pmt)
{
    Filter *f = o->owner;
    void *mem = NULL;
    (void)pmt;
    if (!receive) return E_POINTER;
    AM_MEDIA_TYPE *mt = media_type(f->width, f->height);
    /* ReceiveConnection(NULL, &mt): Mono cannot turn a native pointer into the managed IPinNative parameter */
    HRESULT hr = CALL(receive, 4, NULL, mt);
    free(mt->pbFormat);
    free(mt);
    if (hr < 0) return hr;
    hr = CALL(receive, 0, &IID_IMemInputPin, &mem);
    if (hr < 0 || !mem) return hr < 0 ? hr : E_NOINTERFACE;
    if (f->meminput) CALL(f->meminput, 2);
    f->meminput = mem;
    return S_OK;
}
/* IPin [9] QueryDirection */
static HRESULT pin_querydirection(Obj *o, int32_t *dir) { (void)o; *dir = 1; return S_OK; }   /* PINDIR_OUTPUT */

/* IAMStreamConfig [3] SetFormat, [4] GetFormat */
static HRESULT cfg_setformat(Obj *o, const AM_MEDIA_TYPE *mt)
{
    Filter *f = o->owner;
    int32_t w, h;
    uint32_t fourcc;
    if (!mt || !mt->pbFormat || mt->cbFormat < 88) return E_POINTER;
    if (f->meminput) return VFW_E_ALREADY_CONNECTED;   /* the frame size is fixed once connected */
    memcpy(&w, mt->pbFormat + 52, 4);
    memcpy(&h, mt->pbFormat + 56, 4);
    memcpy(&fourcc, mt->pbFormat + 64, 4);
    /* like a driver, it takes only the format it streams: YUY2, with biCompression matching the subtype */
    if (!eq(&mt->subtype, &MEDIASUBTYPE_YUY2) || fourcc != MEDIASUBTYPE_YUY2.d1) return VFW_E_INVALIDMEDIATYPE;
    if (w <= 0 || h <= 0 || w > 4096 || h > 4096 || w % 2) return E_INVALIDARG;
    f->width = w;
    f->height = h;
    return S_OK;
}
static HRESULT cfg_getformat(Obj *o, AM_MEDIA_TYPE **pmt)
{
    Filter *f = o->owner;
    if (!pmt) return E_POINTER;
    *pmt = media_type(f->width, f->height);
    return S_OK;
}

/* IAMVideoProcAmp / IAMCameraControl: [3] GetRange, [4] Set, [5] Get */
static int lookup(Obj *o, int prop, const Range **range, Setting **setting)
{
    Filter *f = o->owner;
    int amp = o == &f->amp, n = amp ? NAMP : NCC;
    const Range *t = amp ? AMP : CC;
    for (int i = 0; i < n; i++)
        if (t[i].id == prop) { *range = &t[i]; *setting = &(amp ? f->cam->amp : f->cam->cc)[i]; return 1; }
    return 0;
}
static HRESULT prop_getrange(Obj *o, int prop, int *min, int *max, int *step, int *def, int *caps)
{
    const Range *r; Setting *s;
    if (!lookup(o, prop, &r, &s)) return E_PROP_ID_UNSUPPORTED;
    *min = r->min; *max = r->max; *step = r->step; *def = r->def; *caps = r->caps;
    return S_OK;
}
static HRESULT prop_set(Obj *o, int prop, int value, int flags)
{
    const Range *r; Setting *s;
    if (!lookup(o, prop, &r, &s)) return E_PROP_ID_UNSUPPORTED;
    if (value < r->min || value > r->max || !(flags & r->caps)) return E_INVALIDARG;
    s->value = value;
    s->flags = flags & 1 ? 1 : 2;
    return S_OK;
}
static HRESULT prop_get(Obj *o, int prop, int *value, int *flags)
{
    const Range *r; Setting *s;
    if (!lookup(o, prop, &r, &s)) return E_PROP_ID_UNSUPPORTED;
    *value = s->value;
    *flags = s->flags;
    return S_OK;
}

/* ---------------------------------------------------------------- device enumeration */
typedef struct { Obj moniker, bag; Camera *cam; } Device;
static FN moniker_vtbl[10], bag_vtbl[4], devenum_vtbl[4];
static Device devices[2] = {
    {{moniker_vtbl, &devices[0]}, {bag_vtbl, &devices[0]}, &cameras[0]},
    {{moniker_vtbl, &devices[1]}, {bag_vtbl, &devices[1]}, &cameras[1]},
};
static Obj devenum = {devenum_vtbl, NULL};

static HRESULT moniker_qi(Obj *o, const GUID *riid, void **ppv) { return qi_one(o, riid, &IID_IMoniker, ppv); }
static HRESULT bag_qi(Obj *o, const GUID *riid, void **ppv) { return qi_one(o, riid, &IID_IPropertyBag, ppv); }
static HRESULT devenum_qi(Obj *o, const GUID *riid, void **ppv) { return qi_one(o, riid, &IID_ICreateDevEnum, ppv); }

/* IMoniker [8] BindToObject → a new capture filter on that camera */
static HRESULT moniker_bindtoobject(Obj *o, void *pbc, void *left, const GUID *riid, void **ppv)
{
    Camera *cam = ((Device *)o->owner)->cam;
    Filter *f;
    (void)pbc; (void)left;
    if (!ppv) return E_POINTER;
    *ppv = NULL;
    if (!eq(riid, &IID_IBaseFilter) && !eq(riid, &IID_IUnknown)) return E_NOINTERFACE;
    f = calloc(1, sizeof *f);
    f->filter = (Obj){filter_vtbl, f};
    f->pin = (Obj){pin_vtbl, f};
    f->cfg = (Obj){cfg_vtbl, f};
    f->amp = (Obj){amp_vtbl, f};
    f->cc = (Obj){cc_vtbl, f};
    f->refs = 1;
    f->cam = cam;
    f->width = 640;
    f->height = 480;
    camera_init(cam);
    *ppv = &f->filter;
    return S_OK;
}
/* IMoniker [9] BindToStorage → the camera's IPropertyBag */
static HRESULT moniker_bindtostorage(Obj *o, void *pbc, void *left, const GUID *riid, void **ppv)
{
    (void)pbc; (void)left;
    if (!ppv) return E_POINTER;
    *ppv = eq(riid, &IID_IPropertyBag) ? &((Device *)o->owner)->bag : NULL;
    return *ppv ? S_OK : E_NOINTERFACE;
}

/* IPropertyBag [3] Read("FriendlyName", VARIANT*) → VT_BSTR */
static HRESULT bag_read(Obj *o, const char16_t *prop, uint8_t *var, void *errlog)
{
    static const char16_t friendly[] = u"FriendlyName";
    const char16_t *name = ((Device *)o->owner)->cam->name;
    uint32_t i, len = 0;
    (void)errlog;
    if (!prop || !var) return E_POINTER;
    for (i = 0; prop[i] && prop[i] == friendly[i]; i++) ;
    if (prop[i] || friendly[i]) return E_INVALIDARG;
    while (name[len]) len++;
    uint8_t *bstr = malloc(4 + len * 2 + 2);   /* BSTR: byte length, UTF-16 chars, NUL */
    uint32_t bytes = len * 2;
    memcpy(bstr, &bytes, 4);
    memcpy(bstr + 4, name, len * 2 + 2);
    *(uint16_t *)var = 8;                      /* vt = VT_BSTR */
    *(uint8_t **)(var + 8) = bstr + 4;         /* bstrVal */
    return S_OK;
}

/* IEnumMoniker [3] Next */
static HRESULT enummon_next(Enum *e, uint32_t celt, void **out, uint32_t *fetched)
{
    uint32_t n = 0;
    while (n < celt && e->pos < 2) out[n++] = &devices[e->pos++].moniker;
    if (fetched) *fetched = n;
    return n == celt ? S_OK : S_FALSE;
}

/* ICreateDevEnum [3] CreateClassEnumerator */
static HRESULT devenum_create(Obj *o, const GUID *category, void **ppEnum, int flags)
{
    (void)o; (void)flags;
    if (!ppEnum) return E_POINTER;
    *ppEnum = NULL;
    if (!eq(category, &CATID_VideoInputDevice)) return S_FALSE;   /* no devices of that category */
    *ppEnum = enum_new(enummon_vtbl, NULL);
    return S_OK;
}

/* ---------------------------------------------------------------- filter graph and streaming */
typedef struct { Obj obj; uint8_t *buf; } Sample;   /* IMediaSample: [3] GetPointer */
static FN sample_vtbl[4], graph_vtbl[4], control_vtbl[10];
static HRESULT sample_qi(Obj *o, const GUID *riid, void **ppv) { return qi_one(o, riid, &IID_IMediaSample, ppv); }
static HRESULT sample_getpointer(Sample *s, uint8_t **pp) { *pp = s->buf; return S_OK; }

typedef struct {
    Obj graph, control;          /* IGraphBuilder, IMediaControl */
    int refs;
    Filter *capture;             /* the capture filter added with AddFilter */
    pthread_t thread;
    volatile int running;
    Sample sample;
} Graph;

static void graph_stop(Graph *g)
{
    if (!g->running) return;
    g->running = 0;
    pthread_join(g->thread, NULL);
    free(g->sample.buf);
    g->sample.buf = NULL;
}
static HRESULT graph_addref(Obj *o) { return __sync_add_and_fetch(&((Graph *)o->owner)->refs, 1); }
static HRESULT graph_release(Obj *o)
{
    Graph *g = o->owner;
    int r = __sync_sub_and_fetch(&g->refs, 1);
    if (r == 0) {
        graph_stop(g);
        if (g->capture) filter_release(&g->capture->filter);
        free(g);
    }
    return r;
}
static HRESULT graph_qi(Obj *o, const GUID *riid, void **ppv)
{
    Graph *g = o->owner;
    if (!ppv) return E_POINTER;
    if (eq(riid, &IID_IUnknown) || eq(riid, &IID_IGraphBuilder)) *ppv = &g->graph;
    else if (eq(riid, &IID_IMediaControl)) *ppv = &g->control;
    else { *ppv = NULL; return E_NOINTERFACE; }
    graph_addref(o);
    return S_OK;
}
/* IGraphBuilder [3] AddFilter: the graph keeps our capture filter; the grabber needs nothing from it */
static HRESULT graph_addfilter(Obj *o, Obj *filter, const char16_t *name)
{
    Graph *g = o->owner;
    (void)name;
    if (!filter) return E_POINTER;
    if (filter->vtbl == filter_vtbl && !g->capture) {
        filter_addref(filter);
        g->capture = filter->owner;
    }
    return S_OK;
}

static uint8_t clamp8(int v) { return v < 0 ? 0 : v > 255 ? 255 : (uint8_t)v; }

/* the test pattern's RGB at (x, y) of frame n */
static void pattern(int kind, int x, int y, int w, int h, int n, int rgb[3])
{
    static const int bars[8][3] = {{255, 255, 255}, {255, 255, 0}, {0, 255, 255}, {0, 255, 0},
                                   {255, 0, 255}, {255, 0, 0}, {0, 0, 255}, {0, 0, 0}};
    static const int red[3] = {255, 0, 0}, orange[3] = {230, 160, 40}, navy[3] = {20, 40, 110};
    int bx = n * 8 % (w + 64) - 64, by = n * 6 % (h + 64) - 64;   /* a moving 64x64 block */
    if (kind == 0) {             /* colour bars over a grey strip with a white block sliding along */
        if (y < h * 5 / 6) memcpy(rgb, bars[x * 8 / w], sizeof bars[0]);
        else rgb[0] = rgb[1] = rgb[2] = x >= bx && x < bx + 64 ? 255 : 64;
    } else {                     /* orange/navy checkerboard with a red block moving diagonally */
        const int *c = x >= bx && x < bx + 64 && y >= by && y < by + 64 ? red : (x / 40 + y / 40) % 2 ? navy : orange;
        memcpy(rgb, c, sizeof red);
    }
}

/* one YUY2 frame (BT.601), with the camera's brightness and contrast applied to Y */
static void render(Filter *f, uint8_t *buf, int n)
{
    const Setting *b = &f->cam->amp[0], *c = &f->cam->amp[1];
    int bright = b->flags & 1 ? AMP[0].def : b->value, contrast = c->flags & 1 ? AMP[1].def : c->value;
    int w = f->width, h = f->height;
    for (int y = 0; y < h; y++) {
        uint8_t *row = buf + (size_t)y * w * 2;
        for (int x = 0; x + 1 < w; x += 2) {
            int p[3], u = 0, v = 0;
            for (int k = 0; k < 2; k++) {
                pattern(f->cam->pattern, x + k, y, w, h, n, p);
                int luma = ((66 * p[0] + 129 * p[1] + 25 * p[2] + 128) >> 8) + 16;
                row[x * 2 + k * 2] = clamp8(16 + (luma - 16) * contrast / AMP[1].def + bright);
                u += ((-38 * p[0] - 74 * p[1] + 112 * p[2] + 128) >> 8) + 128;
                v += ((112 * p[0] - 94 * p[1] - 18 * p[2] + 128) >> 8) + 128;
            }
            row[x * 2 + 1] = clamp8(u / 2);
            row[x * 2 + 3] = clamp8(v / 2);
        }
    }
}

/* Mono unloads this library while the runtime shuts down.  A camera that still streams then (Windows
   just ends the process with the graph running) must neither call into the dying runtime nor run in
   unmapped code: the library keeps itself loaded, and stops delivering frames once the runtime is going away. */
static int (*runtime_shutting_down)(void);
__attribute__((constructor)) static void stay_loaded(void)
{
    Dl_info self;
    if (dladdr((void *)stay_loaded, &self)) dlopen(self.dli_fname, RTLD_NOW | RTLD_NODELETE);
    runtime_shutting_down = (int (*)(void))dlsym(RTLD_DEFAULT, "mono_runtime_is_shutting_down");
}

/* IMemInputPin::Receive(sample).  Called on a short-lived thread per frame: a thread that calls into
   Mono stays attached to it as a foreground thread, and Mono would then wait for the streaming loop
   at exit if a camera is never closed (Windows would just end the process). */
static void *deliver(void *arg)
{
    Graph *g = arg;
    CALL(g->capture->meminput, 6, &g->sample);
    return NULL;
}

static void *stream(void *arg)
{
    Graph *g = arg;
    pthread_t t;
    for (int n = 0; g->running; n++) {
        render(g->capture, g->sample.buf, n);
        if (!(runtime_shutting_down && runtime_shutting_down()) && pthread_create(&t, NULL, deliver, g) == 0)
            pthread_join(t, NULL);
        for (int ms = 0; ms < 66 && g->running; ms += 6) usleep(6000);  /* about 15 frames a second */
    }
    return NULL;
}

/* IMediaControl [7] Run, [9] Stop */
static HRESULT control_run(Obj *o)
{
    Graph *g = o->owner;
    if (g->running) return S_OK;
    if (!g->capture || !g->capture->meminput) return VFW_E_NOT_CONNECTED;
    g->sample.obj = (Obj){sample_vtbl, NULL};
    g->sample.buf = malloc((size_t)g->capture->width * g->capture->height * 2);
    g->running = 1;
    if (pthread_create(&g->thread, NULL, stream, g) != 0) {
        g->running = 0;
        free(g->sample.buf);
        g->sample.buf = NULL;
        return E_FAIL;
    }
    return S_OK;
}
static HRESULT control_stop(Obj *o) { graph_stop(o->owner); return S_OK; }

/* ---------------------------------------------------------------- vtables */
static FN devenum_vtbl[4] = {(FN)devenum_qi, (FN)static_addref, (FN)static_release, (FN)devenum_create};
static FN enummon_vtbl[4] = {(FN)enum_qi, (FN)enum_addref, (FN)enum_release, (FN)enummon_next};
static FN moniker_vtbl[10] = {(FN)moniker_qi, (FN)static_addref, (FN)static_release, NI, NI, NI, NI, NI,
                              (FN)moniker_bindtoobject, (FN)moniker_bindtostorage};
static FN bag_vtbl[4] = {(FN)bag_qi, (FN)static_addref, (FN)static_release, (FN)bag_read};
static FN filter_vtbl[11] = {(FN)filter_qi, (FN)filter_addref, (FN)filter_release, NI, NI, NI, NI, NI, NI, NI,
                             (FN)filter_enumpins};
static FN enumpins_vtbl[4] = {(FN)enum_qi, (FN)enum_addref, (FN)enum_release, (FN)enumpins_next};
static FN pin_vtbl[10] = {(FN)filter_qi, (FN)filter_addref, (FN)filter_release, (FN)pin_connect, NI, NI, NI, NI, NI,
                          (FN)pin_querydirection};
static FN cfg_vtbl[5] = {(FN)filter_qi, (FN)filter_addref, (FN)filter_release, (FN)cfg_setformat, (FN)cfg_getformat};
static FN amp_vtbl[6] = {(FN)filter_qi, (FN)filter_addref, (FN)filter_release, (FN)prop_getrange, (FN)prop_set, (FN)prop_get};
static FN cc_vtbl[6] = {(FN)filter_qi, (FN)filter_addref, (FN)filter_release, (FN)prop_getrange, (FN)prop_set, (FN)prop_get};
static FN graph_vtbl[4] = {(FN)graph_qi, (FN)graph_addref, (FN)graph_release, (FN)graph_addfilter};
static FN control_vtbl[10] = {(FN)graph_qi, (FN)graph_addref, (FN)graph_release, NI, NI, NI, NI, (FN)control_run, NI,
                              (FN)control_stop};
static FN sample_vtbl[4] = {(FN)sample_qi, (FN)static_addref, (FN)static_release, (FN)sample_getpointer};

/* ---------------------------------------------------------------- the exported entry */
HRESULT CoCreateInstance(const GUID *clsid, void *outer, uint32_t ctx, const GUID *riid, void **ppv)
{
    (void)outer; (void)ctx;
    if (!ppv) return E_POINTER;
    *ppv = NULL;
    if (eq(clsid, &CLSID_SystemDeviceEnum)) return devenum_qi(&devenum, riid, ppv);
    if (eq(clsid, &CLSID_FilterGraph)) {
        Graph *g = calloc(1, sizeof *g);
        g->graph = (Obj){graph_vtbl, g};
        g->control = (Obj){control_vtbl, g};
        HRESULT hr = graph_qi(&g->graph, riid, ppv);
        if (hr < 0) free(g);
        return hr;
    }
    return REGDB_E_CLASSNOTREG;
}
