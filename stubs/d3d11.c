// Stand-in for d3d11.dll on Linux: Direct3D 11 and DXGI desktop duplication, only the calls and
// vtable slots that Program.cs uses. It is no renderer: textures hold no pixels, copies do nothing.
// The desktop comes from DXGI_STUB_OUTPUTS: outputs separated by ';', each
// "left,top,right,bottom,attached,format"; unset, one attached 1920x1080 output in format 87.
#define _GNU_SOURCE
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>
#include <time.h>
#include <unistd.h>

typedef int32_t HRESULT;
typedef struct { uint32_t Data1; uint16_t Data2, Data3; uint8_t Data4[8]; } GUID;
typedef struct
{
    uint32_t Width, Height, MipLevels, ArraySize, Format, SampleCount, SampleQuality;
    uint32_t Usage, BindFlags, CPUAccessFlags, MiscFlags;
} TextureDesc;
typedef struct
{
    uint16_t DeviceName[32];
    int32_t Left, Top, Right, Bottom, AttachedToDesktop, Rotation;
    void *Monitor;
} OutputDesc;
typedef struct
{
    int64_t LastPresentTime, LastMouseUpdateTime;
    uint32_t AccumulatedFrames;
    int32_t RectsCoalesced, ProtectedContentMaskedOut, PointerX, PointerY, PointerVisible;
    uint32_t TotalMetadataBufferSize, PointerShapeBufferSize;
} FrameInfo;

#define S_OK 0
#define S_FALSE 1
#define E_FAIL ((HRESULT)0x80004005)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_INVALIDARG ((HRESULT)0x80070057)
#define DXGI_ERROR_INVALID_CALL ((HRESULT)0x887A0001)
#define DXGI_ERROR_NOT_FOUND ((HRESULT)0x887A0002)
#define DXGI_ERROR_WAIT_TIMEOUT ((HRESULT)0x887A0027)
#define SHARED_NT_HANDLE 0x802
#define NS_PER_SECOND 1000000000LL
#define PRESENTS_PER_SECOND 60
#define MAX_OUTPUTS 16

// Every interface is a plain COM object: the vtable pointer first, then its state.
typedef struct Object
{
    void **vtable;
    long references;
    struct Object *parent; // the object this one came from, held until this one is freed
    int output;            // the desktop output it belongs to
    TextureDesc desc;      // a texture's own, or the output's desktop image
    int held;              // duplication: a frame is acquired and not yet released
    int64_t present;       // duplication: the last present handed out
    int64_t issued;        // context: Ends so far; query: the End that issued it
    int64_t flushed;       // context: Ends submitted by the last Flush
} Object;

static struct { int left, top, right, bottom, attached, format; } outputs[MAX_OUTPUTS];
static int outputCount;

static void *deviceMethods[25], *contextMethods[112], *queryMethods[3], *dxgiDeviceMethods[8];
static void *adapterMethods[8], *outputMethods[8], *output1Methods[23], *duplicationMethods[15];
static void *imageMethods[3], *textureMethods[11], *resourceMethods[14];
static HRESULT QueryInterface(Object *self, const GUID *iid, Object **out);

static uint32_t AddRef(Object *self)
{
    return ++self->references;
}

static Object *Create(void **vtable, Object *parent)
{
    Object *object = calloc(1, sizeof *object);
    object->vtable = vtable;
    object->references = 1;
    if (!parent) return object;
    object->parent = parent;
    AddRef(parent);
    object->output = parent->output;
    object->desc = parent->desc;
    return object;
}

static uint32_t Release(Object *self)
{
    uint32_t left = --self->references;
    if (left > 0) return left;
    if (self->parent) Release(self->parent);
    free(self);
    return 0;
}

static int64_t Now(void)
{
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    return now.tv_sec * NS_PER_SECOND + now.tv_nsec;
}

// Present n happens at n/60 s of the monotonic clock; this is the last one that has happened.
static int64_t LatestPresent(void)
{
    return Now() * PRESENTS_PER_SECOND / NS_PER_SECOND;
}

static void Sleep(int64_t ns)
{
    struct timespec wait = { ns / NS_PER_SECOND, ns % NS_PER_SECOND };
    nanosleep(&wait, NULL);
}

static void LoadOutputs(void)
{
    const char *text = getenv("DXGI_STUB_OUTPUTS");
    if (!text) text = "0,0,1920,1080,1,87";
    for (outputCount = 0; outputCount < MAX_OUTPUTS; outputCount++)
    {
        int used = 0;
        if (sscanf(text, "%d,%d,%d,%d,%d,%d%n", &outputs[outputCount].left, &outputs[outputCount].top, &outputs[outputCount].right,
            &outputs[outputCount].bottom, &outputs[outputCount].attached, &outputs[outputCount].format, &used) != 6) break;
        text += used;
        if (*text == ';') text++;
    }
}

HRESULT D3D11CreateDevice(void *adapter, int driverType, void *software, uint32_t flags, const int *levels, uint32_t levelCount,
    uint32_t sdkVersion, Object **device, int *level, Object **context)
{
    LoadOutputs();
    Object *created = Create(deviceMethods, NULL);
    if (level) *level = levelCount ? levels[0] : 0xb000;
    if (context) *context = Create(contextMethods, created);
    if (device) *device = created;
    else Release(created);
    return S_OK;
}

static HRESULT CreateTexture2D(Object *self, const TextureDesc *desc, const void *data, Object **texture)
{
    *texture = Create(textureMethods, self);
    (*texture)->desc = *desc;
    return S_OK;
}

static HRESULT CreateQuery(Object *self, const void *desc, Object **query)
{
    *query = Create(queryMethods, self);
    return S_OK;
}

static void End(Object *self, Object *query)
{
    query->issued = ++self->issued;
}

static void Flush(Object *self)
{
    self->flushed = self->issued;
}

static HRESULT GetData(Object *self, Object *query, int32_t *done, uint32_t size, uint32_t flags)
{
    if (!query->issued || query->issued > self->flushed) return S_FALSE;
    if (done && size >= sizeof *done) *done = 1;
    return S_OK;
}

static void CopyResource(Object *self, Object *target, Object *source)
{
}

static HRESULT GetAdapter(Object *self, Object **adapter)
{
    *adapter = Create(adapterMethods, self);
    return S_OK;
}

static HRESULT EnumOutputs(Object *self, uint32_t index, Object **output)
{
    *output = NULL;
    if (index >= (uint32_t)outputCount) return DXGI_ERROR_NOT_FOUND;
    *output = Create(outputMethods, self);
    (*output)->output = index;
    (*output)->desc = (TextureDesc){ .Width = outputs[index].right - outputs[index].left, .Height = outputs[index].bottom - outputs[index].top,
        .MipLevels = 1, .ArraySize = 1, .Format = outputs[index].format, .SampleCount = 1, .BindFlags = 0x28 };
    return S_OK;
}

static HRESULT GetOutputDesc(Object *self, OutputDesc *desc)
{
    char name[32];
    memset(desc, 0, sizeof *desc);
    snprintf(name, sizeof name, "\\\\.\\DISPLAY%d", self->output + 1);
    for (int i = 0; name[i]; i++) desc->DeviceName[i] = name[i];
    desc->Left = outputs[self->output].left;
    desc->Top = outputs[self->output].top;
    desc->Right = outputs[self->output].right;
    desc->Bottom = outputs[self->output].bottom;
    desc->AttachedToDesktop = outputs[self->output].attached;
    desc->Rotation = 1; // DXGI_MODE_ROTATION_IDENTITY
    return S_OK;
}

static HRESULT DuplicateOutput(Object *self, Object *device, Object **duplication)
{
    *duplication = Create(duplicationMethods, self);
    (*duplication)->present = LatestPresent();
    return S_OK;
}

// A present not yet handed out is handed out at once; otherwise the call waits for the next
// one, up to the timeout.
static HRESULT AcquireNextFrame(Object *self, uint32_t timeoutMs, FrameInfo *info, Object **image)
{
    *image = NULL;
    if (self->held) return DXGI_ERROR_INVALID_CALL;
    int64_t latest = LatestPresent();
    if (latest <= self->present)
    {
        int64_t next = self->present + 1, wait = (next * NS_PER_SECOND + PRESENTS_PER_SECOND - 1) / PRESENTS_PER_SECOND - Now();
        if (wait > timeoutMs * 1000000LL)
        {
            Sleep(timeoutMs * 1000000LL);
            return DXGI_ERROR_WAIT_TIMEOUT;
        }
        Sleep(wait);
        latest = next;
    }
    memset(info, 0, sizeof *info);
    info->LastPresentTime = latest * (NS_PER_SECOND / 100) / PRESENTS_PER_SECOND;
    info->AccumulatedFrames = latest - self->present;
    self->present = latest;
    self->held = 1;
    *image = Create(imageMethods, self);
    return S_OK;
}

static HRESULT ReleaseFrame(Object *self)
{
    if (!self->held) return DXGI_ERROR_INVALID_CALL;
    self->held = 0;
    return S_OK;
}

static void GetTextureDesc(Object *self, TextureDesc *desc)
{
    *desc = self->desc;
}

// The shared handle is a memory file of the texture's size, to stand for its pixels.
static HRESULT CreateSharedHandle(Object *self, const void *attributes, uint32_t access, const uint16_t *name, intptr_t *handle)
{
    if ((self->desc.MiscFlags & SHARED_NT_HANDLE) != SHARED_NT_HANDLE) return E_INVALIDARG;
    int fd = memfd_create("texture", 0);
    if (fd < 0) return E_FAIL;
    if (ftruncate(fd, (off_t)self->desc.Width * self->desc.Height * 4) != 0)
    {
        close(fd);
        return E_FAIL;
    }
    *handle = fd;
    return S_OK;
}

#define UNKNOWN QueryInterface, AddRef, Release
static void *deviceMethods[25] = { UNKNOWN, [5] = CreateTexture2D, [24] = CreateQuery };
static void *contextMethods[112] = { UNKNOWN, [28] = End, [29] = GetData, [47] = CopyResource, [111] = Flush };
static void *queryMethods[3] = { UNKNOWN };
static void *dxgiDeviceMethods[8] = { UNKNOWN, [7] = GetAdapter };
static void *adapterMethods[8] = { UNKNOWN, [7] = EnumOutputs };
static void *outputMethods[8] = { UNKNOWN, [7] = GetOutputDesc };
static void *output1Methods[23] = { UNKNOWN, [22] = DuplicateOutput };
static void *duplicationMethods[15] = { UNKNOWN, [8] = AcquireNextFrame, [14] = ReleaseFrame };
static void *imageMethods[3] = { UNKNOWN };
static void *textureMethods[11] = { UNKNOWN, [10] = GetTextureDesc };
static void *resourceMethods[14] = { UNKNOWN, [13] = CreateSharedHandle };

// Each row: an object with these methods answers this IID with a new object of the second kind.
static const struct { void **methods; GUID iid; void **result; } interfaces[] =
{
    { deviceMethods, { 0x54ec77fa, 0x1377, 0x44e6, { 0x8c, 0x32, 0x88, 0xfd, 0x5f, 0x44, 0xc8, 0x4c } }, dxgiDeviceMethods },  // IDXGIDevice
    { outputMethods, { 0x00cddea8, 0x939b, 0x4b83, { 0xa3, 0x40, 0xa6, 0x85, 0x22, 0x66, 0x66, 0xcc } }, output1Methods },    // IDXGIOutput1
    { imageMethods, { 0x6f15aaf2, 0xd208, 0x4e89, { 0x9a, 0xb4, 0x48, 0x95, 0x35, 0xd3, 0x4f, 0x9c } }, textureMethods },     // ID3D11Texture2D
    { textureMethods, { 0x30961379, 0x4609, 0x4a41, { 0x99, 0x8e, 0x54, 0xfe, 0x56, 0x7e, 0xe0, 0xc1 } }, resourceMethods }, // IDXGIResource1
};

static HRESULT QueryInterface(Object *self, const GUID *iid, Object **out)
{
    *out = NULL;
    for (size_t row = 0; row < sizeof interfaces / sizeof *interfaces; row++)
    {
        if (self->vtable != interfaces[row].methods || memcmp(iid, &interfaces[row].iid, sizeof *iid) != 0) continue;
        *out = Create(interfaces[row].result, self);
        return S_OK;
    }
    return E_NOINTERFACE;
}
