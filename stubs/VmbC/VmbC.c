/*
 * VmbC.c - a plain stand-in ("stub") for the VmbC camera library, used by VmbNET's tests and
 * example. It is NOT the maker's code: it was written from VmbNET's C# callers and a written spec.
 * It simulates a small camera system: a system module, two transport layers (StubGigETL,
 * StubUSBTL), one interface on each, and three cameras (DEV_MONO_1, DEV_COLOR_2 on the GigE
 * interface, DEV_MONO_3 on the USB interface) with features, streams, local devices, a 4 KiB
 * register space each, frame acquisition on a thread per camera, chunk data and settings files.
 *
 * Image pattern: for buffer pixel (x, y) of a frame with id n, the sensor coordinates are
 *   X = OffsetX + (ReverseX ? Width-1-x : x),  Y = OffsetY + y, and the pixel is
 *   Mono8:    one byte (X + 2*Y + n) & 0xFF
 *   Mono16:   little-endian uint16 ((X + 2*Y + n) * 64) & 0xFFFF
 *   RGB8:     three bytes R = (X+n) & 0xFF, G = (Y+n) & 0xFF, B = (X+Y) & 0xFF
 *   BayerRG8: one byte, the RGB8 channel at (X, Y) picked by buffer parity:
 *             (x even, y even) R, (x odd, y even) G, (x even, y odd) G, (x odd, y odd) B.
 * With ChunkModeActive, 24 bytes follow the image: uint64 frame id, uint64 timestamp (monotonic ns),
 * uint32 width, uint32 height, all little endian.
 * Settings files: plain XML, <Settings> holding a <Feature Name="...">value</Feature> per persisted
 * feature of the handle's module. On an open camera's handle, modulePersistFlags adds its transport
 * layer, interface, local device and streams (TransportLayer, Interface, LocalDevice, Streams), each
 * under <Module Name="TransportLayer|Interface|LocalDevice|StreamN">, and loading restores only the
 * marked modules that its own flags name; RemoteDevice is the camera itself. Other handles save and
 * load their own module only.
 * VmbCaptureStart refuses (InsufficientBufferCount) a stream with fewer announced frames than its
 * StreamAnnounceBufferMinimum (2).
 *
 * Extra test export (a stand-in for a cable):
 *   int32_t VmbStubSetPlugged(const char* moduleId, VmbBool_t plugged)
 * unplugs/replugs a camera (id or extended id) or an interface (id); fires discovery events on the
 * system module (EventCameraDiscovery / EventInterfaceDiscovery) when notification is On.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>

#define API __attribute__((visibility("default")))

typedef int32_t VmbError_t;
typedef void *VmbHandle_t;
typedef uint8_t VmbBool_t;
typedef struct { uint32_t major, minor, patch; } VmbVersionInfo_t;
typedef struct { const char *id, *name, *modelName, *vendor, *version, *path; VmbHandle_t handle; uint32_t type; } VmbTransportLayerInfo_t;
typedef struct { const char *id; uint32_t type; VmbHandle_t handle, tlHandle; const char *name; } VmbInterfaceInfo_t;
typedef struct {
  const char *id, *idExtended, *name, *modelName, *serial;
  VmbHandle_t tlHandle, ifHandle, localDeviceHandle; VmbHandle_t *streamHandles;
  uint32_t streamCount, permittedAccess;
} VmbCameraInfo_t;
typedef struct {
  const char *name, *category, *displayName, *tooltip, *description, *sfncNamespace, *unit, *representation;
  uint32_t featureDataType, featureFlags, pollingTime, visibility;
  VmbBool_t isStreamable, hasSelectedFeatures;
} VmbFeatureInfo_t;
typedef struct { const char *name, *displayName, *tooltip, *description; int64_t intValue; const char *sfncNamespace; uint32_t visibility; } VmbFeatureEnumEntry_t;
typedef struct { uint32_t persistType, modulePersistFlags, maxIterations, loggingLevel; } VmbFeaturePersistSettings_t;
typedef struct VmbFrame {
  void *buffer; uint32_t bufferSize; void *context[4];
  int32_t receiveStatus; uint64_t frameID, timestamp; void *imageData;
  uint32_t receiveFlags, pixelFormat, width, height, offsetX, offsetY, payloadType;
  VmbBool_t chunkDataPresent;
} VmbFrame_t;
typedef void (*InvCb)(VmbHandle_t, const char *, void *);
typedef void (*FrameCb)(VmbHandle_t, VmbHandle_t, VmbFrame_t *);
typedef int32_t (*ChunkCb)(VmbHandle_t, void *);

enum { E_Internal = -1, E_NotStarted = -2, E_NotFound = -3, E_BadHandle = -4, E_InvAccess = -6, E_BadParam = -7,
  E_MoreData = -9, E_WrongType = -10, E_InvValue = -11, E_Timeout = -12, E_InvCall = -15, E_IO = -20,
  E_NoVVS = -21, E_InUse = -27, E_Xml = -29, E_InvAddr = -32, E_Already = -33, E_NoChunk = -34, E_TLNotFound = -37,
  E_InsBufCount = -41 };
enum { T_INT = 1, T_FLOAT, T_ENUM, T_STR, T_BOOL, T_CMD, T_RAW };
enum { A_R = 1, A_W = 2, A_RW = 3, A_V = 8 };
enum { V_B = 1, V_E, V_G };
enum { K_SYS, K_TL, K_IF, K_CAM, K_ST, K_LD, K_CH, K_N };
enum { ST_IDLE, ST_QUEUED, ST_FILLED };
#define PF_MONO8 0x01080001u
#define PF_MONO12 0x01100005u
#define PF_MONO16 0x01100007u
#define PF_BAYERRG8 0x01080009u
#define PF_BAYERRG12 0x01100011u
#define PF_RGB8 0x02180014u
#define SYSH ((VmbHandle_t)(((uintptr_t)1 << (sizeof(void *) * 8 - 4)) | 1))
#define CHUNK_SIZE 24

/* ---------------------------------------------------------------- feature descriptions */
enum {
  F_EventSelector, F_EventNotification, F_EventCameraDiscovery, F_EventCameraDiscoveryCameraID,
  F_EventCameraDiscoveryType, F_EventInterfaceDiscovery, F_EventInterfaceDiscoveryInterfaceID,
  F_EventInterfaceDiscoveryType,
  F_TLID, F_TLVendorName, F_TLDiscoveryTimeout,
  F_InterfaceID, F_InterfaceDisplayName, F_InterfacePollingInterval,
  F_Width, F_Height, F_OffsetX, F_OffsetY, F_PixelFormat, F_PayloadSize, F_AcquisitionMode,
  F_AcquisitionStart, F_AcquisitionStop, F_ExposureTime, F_Gain, F_DeviceUserID, F_DeviceModelName,
  F_DeviceSerialNumber, F_ReverseX, F_BinningHorizontal, F_TriggerSelector, F_TriggerMode,
  F_TriggerSource, F_ChunkModeActive, F_LUTValueAll,
  F_StreamID, F_StreamAnnounceBufferMinimum, F_StreamBufferAlignment, F_StreamBufferHandlingMode,
  F_LocalDeviceID, F_LocalBufferCount,
  F_ChunkFrameID, F_ChunkTimestamp, F_ChunkWidth, F_ChunkHeight,
  NF
};

typedef struct { const char *name, *disp, *desc; int64_t iv; uint8_t avail; } EDef;
typedef struct {
  const char *name; uint8_t k, type, acc, vis, strm, sel; /* sel: selecting feature id + 1, 0 = none */
  const char *cat, *disp, *desc, *unit, *repr;
  const EDef *en; uint8_t nen;
  int64_t mn, mx, inc, def; double fmn, fmx, finc, fdef;
  const int64_t *vs; uint8_t nvs;
} FDef;

static const EDef E_evsel[] = {{"CameraDiscovery", "Camera Discovery", "Camera discovery events.", 0, 1},
  {"InterfaceDiscovery", "Interface Discovery", "Interface discovery events.", 1, 1}};
static const EDef E_onoff[] = {{"Off", "Off", "Switched off.", 0, 1}, {"On", "On", "Switched on.", 1, 1}};
static const EDef E_disc[] = {{"Missing", "Missing", "The module went missing.", 0, 1},
  {"Detected", "Detected", "The module was detected.", 1, 1},
  {"Reachable", "Reachable", "The module became reachable.", 2, 1},
  {"Unreachable", "Unreachable", "The module became unreachable.", 3, 1}};
static const EDef E_pfmono[] = {{"Mono8", "Mono 8", "8 bit monochrome.", PF_MONO8, 1},
  {"Mono16", "Mono 16", "16 bit monochrome.", PF_MONO16, 1},
  {"Mono12", "Mono 12", "12 bit monochrome (not available).", PF_MONO12, 0}};
static const EDef E_pfcol[] = {{"BayerRG8", "Bayer RG 8", "8 bit Bayer RGGB.", PF_BAYERRG8, 1},
  {"RGB8", "RGB 8", "8 bit per channel RGB.", PF_RGB8, 1},
  {"BayerRG12", "Bayer RG 12", "12 bit Bayer RGGB (not available).", PF_BAYERRG12, 0}};
static const EDef E_acqm[] = {{"Continuous", "Continuous", "Frames are acquired until AcquisitionStop.", 0, 1},
  {"SingleFrame", "Single Frame", "One frame is acquired per stream.", 1, 1}};
static const EDef E_trsel[] = {{"FrameStart", "Frame Start", "Trigger starting a frame.", 0, 1},
  {"AcquisitionStart", "Acquisition Start", "Trigger starting an acquisition.", 1, 1}};
static const EDef E_trsrc[] = {{"Software", "Software", "Software trigger.", 0, 1}, {"Line1", "Line 1", "Physical line 1.", 1, 1}};
static const EDef E_bufh[] = {{"OldestFirst", "Oldest First", "Deliver the oldest buffer first.", 0, 1},
  {"NewestOnly", "Newest Only", "Deliver only the newest buffer.", 1, 1}};
static const int64_t VS_bin[] = {1, 2, 4};

#define F(n, ...) [F_##n] = {#n, __VA_ARGS__}
#define EN(a) a, sizeof(a) / sizeof(a[0])
#define NOEN NULL, 0
#define BIG INT64_MAX
static const FDef D[NF] = {
  F(EventSelector, K_SYS, T_ENUM, A_RW, V_E, 1, 0, "/EventControl", "Event Selector", "Selects the event to configure.", 0, 0, EN(E_evsel)),
  F(EventNotification, K_SYS, T_ENUM, A_RW, V_E, 1, F_EventSelector + 1, "/EventControl", "Event Notification", "Switches the notification of the selected event.", 0, 0, EN(E_onoff)),
  F(EventCameraDiscovery, K_SYS, T_INT, A_R, V_E, 0, 0, "/EventControl/EventCameraDiscovery", "Camera Discovery Event", "Counts camera discovery events.", 0, 0, NOEN, 0, BIG, 1),
  F(EventCameraDiscoveryCameraID, K_SYS, T_STR, A_R, V_E, 0, 0, "/EventControl/EventCameraDiscovery", "Camera Discovery Camera ID", "ID of the camera of the last camera discovery event.", 0, 0, NOEN),
  F(EventCameraDiscoveryType, K_SYS, T_ENUM, A_R, V_E, 0, 0, "/EventControl/EventCameraDiscovery", "Camera Discovery Type", "Type of the last camera discovery event.", 0, 0, EN(E_disc)),
  F(EventInterfaceDiscovery, K_SYS, T_INT, A_R, V_E, 0, 0, "/EventControl/EventInterfaceDiscovery", "Interface Discovery Event", "Counts interface discovery events.", 0, 0, NOEN, 0, BIG, 1),
  F(EventInterfaceDiscoveryInterfaceID, K_SYS, T_STR, A_R, V_E, 0, 0, "/EventControl/EventInterfaceDiscovery", "Interface Discovery Interface ID", "ID of the interface of the last interface discovery event.", 0, 0, NOEN),
  F(EventInterfaceDiscoveryType, K_SYS, T_ENUM, A_R, V_E, 0, 0, "/EventControl/EventInterfaceDiscovery", "Interface Discovery Type", "Type of the last interface discovery event.", 0, 0, EN(E_disc)),
  F(TLID, K_TL, T_STR, A_R, V_B, 0, 0, "/SystemInformation", "TL ID", "Unique ID of the transport layer.", 0, 0, NOEN),
  F(TLVendorName, K_TL, T_STR, A_R, V_B, 0, 0, "/SystemInformation", "TL Vendor Name", "Vendor of the transport layer.", 0, 0, NOEN),
  F(TLDiscoveryTimeout, K_TL, T_INT, A_RW, V_E, 1, 0, "/SystemInformation", "TL Discovery Timeout", "Time to wait for devices during discovery.", "ms", "Linear", NOEN, 10, 10000, 1, 1000),
  F(InterfaceID, K_IF, T_STR, A_R, V_B, 0, 0, "/InterfaceInformation", "Interface ID", "Unique ID of the interface.", 0, 0, NOEN),
  F(InterfaceDisplayName, K_IF, T_STR, A_R, V_B, 0, 0, "/InterfaceInformation", "Interface Display Name", "User readable name of the interface.", 0, 0, NOEN),
  F(InterfacePollingInterval, K_IF, T_INT, A_RW, V_E, 1, 0, "/InterfaceInformation", "Interface Polling Interval", "Interval between device list updates.", "ms", "Linear", NOEN, 10, 60000, 10, 500),
  F(Width, K_CAM, T_INT, A_RW, V_B, 1, 0, "/ImageFormatControl", "Width", "Width of the image provided by the device.", "px", "Linear", NOEN, 8, 0, 8),
  F(Height, K_CAM, T_INT, A_RW, V_B, 1, 0, "/ImageFormatControl", "Height", "Height of the image provided by the device.", "px", "Linear", NOEN, 8, 0, 2),
  F(OffsetX, K_CAM, T_INT, A_RW, V_E, 1, 0, "/ImageFormatControl", "Offset X", "Horizontal offset of the region of interest.", "px", "Linear", NOEN, 0, 0, 8, 0),
  F(OffsetY, K_CAM, T_INT, A_RW, V_E, 1, 0, "/ImageFormatControl", "Offset Y", "Vertical offset of the region of interest.", "px", "Linear", NOEN, 0, 0, 2, 0),
  F(PixelFormat, K_CAM, T_ENUM, A_RW, V_B, 1, 0, "/ImageFormatControl", "Pixel Format", "Format of the pixels provided by the device.", 0, 0, NOEN),
  F(PayloadSize, K_CAM, T_INT, A_R | A_V, V_E, 0, 0, "/TransportLayerControl", "Payload Size", "Number of bytes transferred for each frame, chunk data included.", "B", 0, NOEN, 0, BIG, 1),
  F(AcquisitionMode, K_CAM, T_ENUM, A_RW, V_B, 1, 0, "/AcquisitionControl", "Acquisition Mode", "Sets the acquisition mode of the device.", 0, 0, EN(E_acqm)),
  F(AcquisitionStart, K_CAM, T_CMD, A_W, V_B, 0, 0, "/AcquisitionControl", "Acquisition Start", "Starts the acquisition of the device.", 0, 0, NOEN),
  F(AcquisitionStop, K_CAM, T_CMD, A_W, V_B, 0, 0, "/AcquisitionControl", "Acquisition Stop", "Stops the acquisition of the device.", 0, 0, NOEN),
  F(ExposureTime, K_CAM, T_FLOAT, A_RW, V_B, 1, 0, "/AcquisitionControl", "Exposure Time", "Exposure time of the sensor.", "us", "Logarithmic", NOEN, 0, 0, 0, 0, 10.0, 1000000.0, 10.0, 10000.0),
  F(Gain, K_CAM, T_FLOAT, A_RW, V_B, 1, 0, "/AnalogControl", "Gain", "Amplification of the video signal.", "dB", "Linear", NOEN, 0, 0, 0, 0, 0.0, 24.0, 0.0, 0.0),
  F(DeviceUserID, K_CAM, T_STR, A_RW, V_B, 1, 0, "/DeviceControl", "Device User ID", "User-programmable device identifier.", 0, 0, NOEN, 0, 16),
  F(DeviceModelName, K_CAM, T_STR, A_R, V_B, 0, 0, "/DeviceControl", "Device Model Name", "Model of the device.", 0, 0, NOEN),
  F(DeviceSerialNumber, K_CAM, T_STR, A_R, V_B, 0, 0, "/DeviceControl", "Device Serial Number", "Serial number of the device.", 0, 0, NOEN),
  F(ReverseX, K_CAM, T_BOOL, A_RW, V_E, 1, 0, "/ImageFormatControl", "Reverse X", "Flips the image horizontally.", 0, 0, NOEN),
  F(BinningHorizontal, K_CAM, T_INT, A_RW, V_E, 1, 0, "/ImageFormatControl", "Binning Horizontal", "Number of horizontal pixels to combine.", 0, "Linear", NOEN, 1, 4, 1, 1, 0, 0, 0, 0, VS_bin, 3),
  F(TriggerSelector, K_CAM, T_ENUM, A_RW, V_E, 1, 0, "/AcquisitionControl", "Trigger Selector", "Selects the trigger to configure.", 0, 0, EN(E_trsel)),
  F(TriggerMode, K_CAM, T_ENUM, A_RW, V_E, 1, F_TriggerSelector + 1, "/AcquisitionControl", "Trigger Mode", "Switches the selected trigger on or off.", 0, 0, EN(E_onoff)),
  F(TriggerSource, K_CAM, T_ENUM, A_RW, V_E, 1, F_TriggerSelector + 1, "/AcquisitionControl", "Trigger Source", "Source of the selected trigger.", 0, 0, EN(E_trsrc)),
  F(ChunkModeActive, K_CAM, T_BOOL, A_RW, V_E, 1, 0, "/ChunkDataControl", "Chunk Mode Active", "Appends chunk data to the frames.", 0, 0, NOEN),
  F(LUTValueAll, K_CAM, T_RAW, A_RW, V_G, 0, 0, "/LUTControl", "LUT Value All", "All values of the look-up table at once.", 0, 0, NOEN),
  F(StreamID, K_ST, T_STR, A_R, V_E, 0, 0, "/StreamInformation", "Stream ID", "Unique ID of the stream.", 0, 0, NOEN),
  F(StreamAnnounceBufferMinimum, K_ST, T_INT, A_R, V_E, 0, 0, "/BufferHandlingControl", "Stream Announce Buffer Minimum", "Minimal number of buffers to announce.", 0, 0, NOEN, 0, BIG, 1, 2),
  F(StreamBufferAlignment, K_ST, T_INT, A_R, V_E, 0, 0, "/BufferHandlingControl", "Stream Buffer Alignment", "Alignment of the buffers in bytes.", "B", 0, NOEN, 0, BIG, 1, 1),
  F(StreamBufferHandlingMode, K_ST, T_ENUM, A_RW, V_E, 1, 0, "/BufferHandlingControl", "Stream Buffer Handling Mode", "Order in which buffers are delivered.", 0, 0, EN(E_bufh)),
  F(LocalDeviceID, K_LD, T_STR, A_R, V_E, 0, 0, "/DeviceInformation", "Local Device ID", "ID of the local device.", 0, 0, NOEN),
  F(LocalBufferCount, K_LD, T_INT, A_RW, V_E, 1, 0, "/BufferHandlingControl", "Local Buffer Count", "Number of buffers used by the host.", 0, "Linear", NOEN, 1, 64, 1, 8),
  F(ChunkFrameID, K_CH, T_INT, A_R, V_E, 0, 0, "/ChunkDataControl", "Chunk Frame ID", "Frame id stored in the chunk data.", 0, 0, NOEN, 0, BIG, 1),
  F(ChunkTimestamp, K_CH, T_INT, A_R, V_E, 0, 0, "/ChunkDataControl", "Chunk Timestamp", "Timestamp stored in the chunk data.", "ns", 0, NOEN, 0, BIG, 1),
  F(ChunkWidth, K_CH, T_INT, A_R, V_E, 0, 0, "/ChunkDataControl", "Chunk Width", "Image width stored in the chunk data.", "px", 0, NOEN, 0, BIG, 1),
  F(ChunkHeight, K_CH, T_INT, A_R, V_E, 0, 0, "/ChunkDataControl", "Chunk Height", "Image height stored in the chunk data.", "px", 0, NOEN, 0, BIG, 1),
};

/* ---------------------------------------------------------------- simulated system */
typedef struct { int64_t iv[2]; double d; char s[68]; uint8_t raw[64]; } Val;
typedef struct Reg { int f; InvCb cb; void *x; struct Reg *next; } Reg;
struct Cam;
typedef struct Module {
  int k, idx; VmbHandle_t h; struct Cam *cam; Reg *regs;
  VmbFrame_t *cf; struct Module *next; /* chunk access handles */
  Val v[NF];
} Module;
typedef struct { VmbFrame_t *f; void *mine; int state; uint64_t q; FrameCb cb; uint32_t coff; } FRec; /* mine: buffer we allocated */
typedef struct { Module m; FRec *fr; int nfr, cap, started, incb, sfdone; pthread_t cbth; uint64_t fid, qseq; } Stream;
typedef struct { const char *id, *idx, *name, *model, *serial; int ifc; uint32_t perm; int ns, sw, sh; const EDef *pf; } CamCfg;
typedef struct Cam {
  const CamCfg *cfg; Module m, ld; Stream st[2]; VmbHandle_t sth[2];
  int open, plugged, running, joinable, stoppend; unsigned runid; uint32_t access; pthread_t th;
  uint8_t mem[4096];
} Cam;
typedef struct { Module sys, tl[2], ifc[2]; int ifplug[2]; Cam cam[3]; Module *chunks; } Sys;

static const CamCfg CFG[3] = {
  {"DEV_MONO_1", "StubGigETL::StubGigEInterface0::DEV_MONO_1", "Stub Mono Camera", "StubMono640", "MONO0001", 0, 11, 1, 640, 480, E_pfmono},
  {"DEV_COLOR_2", "StubGigETL::StubGigEInterface0::DEV_COLOR_2", "Stub Color Camera", "StubColor320", "COLOR0002", 0, 11, 2, 320, 240, E_pfcol},
  {"DEV_MONO_3", "StubUSBTL::StubUSBInterface0::DEV_MONO_3", "Stub USB Mono Camera", "StubMono320", "MONO0003", 1, 2, 1, 320, 240, E_pfmono}};
static const struct { const char *id, *name, *model, *path; uint32_t type; } TLC[2] = {
  {"StubGigETL", "Stub GigE Transport Layer", "StubGigE", "/opt/vmbstub/StubGigETL.cti", 1},
  {"StubUSBTL", "Stub USB Transport Layer", "StubUSB", "/opt/vmbstub/StubUSBTL.cti", 7}};
static const struct { const char *id, *name; } IFC[2] = {{"StubGigEInterface0", "Stub GigE Interface 0"}, {"StubUSBInterface0", "Stub USB Interface 0"}};
static const char VENDOR[] = "VmbNET stand-in";

static pthread_mutex_t g_mx = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t g_fcond, g_scond, g_acond; /* frame filled / callback finished / acquisition wake-up */
static Sys *S;
static unsigned g_gen;
static int KF[K_N], KE[K_N];
#define LOCK pthread_mutex_lock(&g_mx)
#define UNLOCK pthread_mutex_unlock(&g_mx)

__attribute__((constructor)) static void stub_init(void)
{
  pthread_condattr_t a;
  pthread_condattr_init(&a);
  pthread_condattr_setclock(&a, CLOCK_MONOTONIC);
  pthread_cond_init(&g_fcond, &a);
  pthread_cond_init(&g_scond, &a);
  pthread_cond_init(&g_acond, &a);
  pthread_condattr_destroy(&a);
  for (int k = 0; k < K_N; k++) KF[k] = NF, KE[k] = 0;
  for (int f = 0; f < NF; f++) {
    if (f < KF[D[f].k]) KF[D[f].k] = f;
    if (f + 1 > KE[D[f].k]) KE[D[f].k] = f + 1;
  }
}

static struct timespec deadline(uint32_t ms)
{
  struct timespec t;
  clock_gettime(CLOCK_MONOTONIC, &t);
  t.tv_sec += ms / 1000;
  t.tv_nsec += (long)(ms % 1000) * 1000000L;
  if (t.tv_nsec >= 1000000000L) t.tv_sec++, t.tv_nsec -= 1000000000L;
  return t;
}

/* ---------------------------------------------------------------- deferred work (run unlocked) */
typedef struct { InvCb cb; VmbHandle_t h; const char *n; void *x; } Note;
typedef struct { Note *v; int n, cap; pthread_t th[8]; Cam *tc[8]; int nth; unsigned gen; } Ctx;

static void notify1(Ctx *c, Module *m, int f)
{
  for (Reg *r = m->regs; r; r = r->next) {
    if (r->f != f) continue;
    if (c->n == c->cap) {
      int cap = c->cap ? c->cap * 2 : 16;
      Note *v = realloc(c->v, cap * sizeof *v);
      if (!v) return;
      c->v = v, c->cap = cap;
    }
    c->v[c->n++] = (Note){r->cb, m->h, D[f].name, r->x};
  }
}
static void notify(Ctx *c, Module *m, int f)
{
  notify1(c, m, f);
  if (f == F_Width || f == F_Height || f == F_PixelFormat || f == F_ChunkModeActive) notify1(c, m, F_PayloadSize);
  for (int g = KF[m->k]; g < KE[m->k]; g++)
    if (D[g].sel == f + 1) notify1(c, m, g);
}
static void cx_run(Ctx *c)
{
  for (int i = 0; i < c->nth; i++) pthread_join(c->th[i], NULL);
  if (c->nth) {
    LOCK;
    if (g_gen == c->gen)
      for (int i = 0; i < c->nth; i++) c->tc[i]->stoppend = 0;
    UNLOCK;
  }
  for (int i = 0; i < c->n; i++) c->v[i].cb(c->v[i].h, c->v[i].n, c->v[i].x);
  free(c->v);
}

/* ---------------------------------------------------------------- lookup helpers */
static Module *getmod(VmbHandle_t h)
{
  Sys *s = S;
  if (!s || !h) return NULL;
  if (h == SYSH) return &s->sys;
  for (int i = 0; i < 2; i++) {
    if (h == &s->tl[i]) return &s->tl[i];
    if (h == &s->ifc[i]) return &s->ifc[i];
  }
  for (int i = 0; i < 3; i++) {
    Cam *c = &s->cam[i];
    if (!c->open) continue;
    if (h == &c->m) return &c->m;
    if (h == &c->ld) return &c->ld;
    for (int j = 0; j < c->cfg->ns; j++)
      if (h == &c->st[j].m) return &c->st[j].m;
  }
  for (Module *m = s->chunks; m; m = m->next)
    if (h == m) return m;
  return NULL;
}
static VmbError_t getm(VmbHandle_t h, Module **m)
{
  if (!S) return E_NotStarted;
  return (*m = getmod(h)) ? 0 : E_BadHandle;
}
static VmbError_t lookf(VmbHandle_t h, const char *n, Module **m, int *f)
{
  VmbError_t e = getm(h, m);
  if (e) return e;
  if (!n) return E_BadParam;
  for (int g = KF[(*m)->k]; g < KE[(*m)->k]; g++)
    if (!strcmp(D[g].name, n)) return *f = g, 0;
  return E_NotFound;
}
static Stream *getst(VmbHandle_t h, VmbError_t *e)
{
  Module *m;
  if ((*e = getm(h, &m))) return NULL;
  if (m->k != K_ST) return *e = E_BadHandle, NULL;
  return &m->cam->st[m->idx];
}
static int issel(int f)
{
  for (int g = 0; g < NF; g++)
    if (D[g].sel == f + 1) return 1;
  return 0;
}
static int selidx(Module *m, int f) { return D[f].sel ? (int)m->v[D[f].sel - 1].iv[0] : 0; }
static const EDef *ents(Module *m, int f, int *n)
{
  if (f == F_PixelFormat) return *n = 3, m->cam->cfg->pf;
    *n = D[f].nen;
  return D[f].en;
}
static int entidx(Module *m, int f, const char *name)
{
  int n;
  const EDef *e = ents(m, f, &n);
  for (int i = 0; i < n; i++)
    if (!strcmp(e[i].name, name)) return i;
  return -1;
}
static int rdonly(Module *m) { return m->k == K_CAM && (m->cam->access & 0xFF) == 2; }
#define TY(t) (D[f].type == (t) ? 0 : E_WrongType)
static VmbError_t rchk(Module *m, int f, int t)
{
  (void)m;
  if (D[f].type != t) return E_WrongType;
  return (D[f].acc & A_R) ? 0 : E_InvAccess;
}
static VmbError_t wchk(Module *m, int f, int t)
{
  if (D[f].type != t) return E_WrongType;
  return ((D[f].acc & A_W) && !rdonly(m)) ? 0 : E_InvAccess;
}

/* ---------------------------------------------------------------- camera values */
#define CV(c, f) ((c)->m.v[f].iv[0])
static uint32_t pfcode(Cam *c) { return (uint32_t)c->cfg->pf[CV(c, F_PixelFormat)].iv; }
static uint32_t imgsize(Cam *c) { return (uint32_t)(CV(c, F_Width) * CV(c, F_Height) * ((pfcode(c) >> 16 & 0xFF) / 8)); }
static uint32_t payload(Cam *c) { return imgsize(c) + (CV(c, F_ChunkModeActive) ? CHUNK_SIZE : 0); }

static void irange(Module *m, int f, int64_t *mn, int64_t *mx, int64_t *inc)
{
    *mn = D[f].mn, *mx = D[f].mx, *inc = D[f].inc ? D[f].inc : 1;
  if (m->k != K_CAM) return;
  Cam *c = m->cam;
  if (f == F_Width) *mx = c->cfg->sw - CV(c, F_OffsetX);
  if (f == F_Height) *mx = c->cfg->sh - CV(c, F_OffsetY);
  if (f == F_OffsetX) *mx = c->cfg->sw - CV(c, F_Width);
  if (f == F_OffsetY) *mx = c->cfg->sh - CV(c, F_Height);
}
static FRec *findrec(Stream *s, VmbFrame_t *f)
{
  for (int i = 0; i < s->nfr; i++)
    if (s->fr[i].f == f) return &s->fr[i];
  return NULL;
}
static FRec *findany(VmbFrame_t *f)
{
  for (int i = 0; i < 3; i++) {
    Cam *c = &S->cam[i];
    for (int j = 0; c->open && j < c->cfg->ns; j++) {
      FRec *r = findrec(&c->st[j], f);
      if (r) return r;
    }
  }
  return NULL;
}
static uint64_t rdle(const uint8_t *p, int n)
{
  uint64_t v = 0;
  for (int i = n - 1; i >= 0; i--) v = v << 8 | p[i];
  return v;
}
static VmbError_t get_int(Module *m, int f, int64_t *out)
{
  VmbError_t e = rchk(m, f, T_INT);
  if (e) return e;
  if (f == F_PayloadSize) return *out = payload(m->cam), 0;
  if (m->k == K_CH) {
    FRec *r = findany(m->cf);
    if (!r || !m->cf->buffer || !m->cf->chunkDataPresent) return E_NoChunk;
    const uint8_t *p = (const uint8_t *)m->cf->buffer + r->coff;
    static const int off[] = {0, 8, 16, 20}, len[] = {8, 8, 4, 4};
    return *out = (int64_t)rdle(p + off[f - F_ChunkFrameID], len[f - F_ChunkFrameID]), 0;
  }
    *out = m->v[f].iv[selidx(m, f)];
  return 0;
}

/* ---------------------------------------------------------------- acquisition */
static void render(uint8_t *b, int64_t W, int64_t H, int64_t ox, int64_t oy, int rev, uint32_t pf, uint64_t n)
{
  for (int64_t y = 0; y < H; y++)
    for (int64_t x = 0; x < W; x++) {
      uint64_t X = (uint64_t)(ox + (rev ? W - 1 - x : x)), Y = (uint64_t)(oy + y);
      size_t i = (size_t)(y * W + x);
      if (pf == PF_MONO16) {
        uint32_t v = (uint32_t)(((X + 2 * Y + n) * 64) & 0xFFFF);
        b[2 * i] = (uint8_t)v, b[2 * i + 1] = (uint8_t)(v >> 8);
      } else if (pf == PF_RGB8) {
        b[3 * i] = (uint8_t)(X + n), b[3 * i + 1] = (uint8_t)(Y + n), b[3 * i + 2] = (uint8_t)(X + Y);
      } else if (pf == PF_BAYERRG8) {
        b[i] = (uint8_t)((x & 1) ? ((y & 1) ? X + Y : Y + n) : ((y & 1) ? Y + n : X + n));
      } else {
        b[i] = (uint8_t)(X + 2 * Y + n);
      }
    }
}
static void wrle(uint8_t *p, uint64_t v, int n)
{
  for (int i = 0; i < n; i++) p[i] = (uint8_t)(v >> (8 * i));
}
static void fill(Cam *c, Stream *s, FRec *r)
{
  VmbFrame_t *f = r->f;
  uint32_t img = imgsize(c), need = payload(c);
  int chunk = CV(c, F_ChunkModeActive) != 0;
  r->state = ST_FILLED;
  if (!f->buffer || f->bufferSize < need) {
    f->receiveStatus = -2, f->receiveFlags = 0, f->chunkDataPresent = 0;
    return;
  }
  struct timespec t;
  clock_gettime(CLOCK_MONOTONIC, &t);
  uint64_t n = ++s->fid, ts = (uint64_t)t.tv_sec * 1000000000ull + (uint64_t)t.tv_nsec;
  int64_t W = CV(c, F_Width), H = CV(c, F_Height), ox = CV(c, F_OffsetX), oy = CV(c, F_OffsetY);
  render(f->buffer, W, H, ox, oy, CV(c, F_ReverseX) != 0, pfcode(c), n);
  if (chunk) {
    uint8_t *p = (uint8_t *)f->buffer + img;
    wrle(p, n, 8), wrle(p + 8, ts, 8), wrle(p + 16, (uint64_t)W, 4), wrle(p + 20, (uint64_t)H, 4);
  }
  r->coff = img;
  f->receiveStatus = 0, f->frameID = n, f->timestamp = ts, f->imageData = f->buffer;
  f->receiveFlags = 63 | (chunk ? 64 : 0);
  f->pixelFormat = pfcode(c), f->width = (uint32_t)W, f->height = (uint32_t)H;
  f->offsetX = (uint32_t)ox, f->offsetY = (uint32_t)oy, f->payloadType = 1, f->chunkDataPresent = (VmbBool_t)chunk;
}
static FRec *oldest(Stream *s)
{
  FRec *o = NULL;
  for (int i = 0; i < s->nfr; i++)
    if (s->fr[i].state == ST_QUEUED && (!o || s->fr[i].q < o->q)) o = &s->fr[i];
  return o;
}
static void *acq_thread(void *arg)
{
  Cam *c = arg;
  LOCK;
  unsigned gen = g_gen, id = c->runid;
#define ALIVE (g_gen == gen && c->running && c->runid == id)
  while (ALIVE) {
    for (int i = 0; i < c->cfg->ns && ALIVE; i++) {
      Stream *s = &c->st[i];
      FRec *r;
      if (!s->started || s->sfdone || !(r = oldest(s))) continue;
      fill(c, s, r);
      FrameCb cb = r->cb;
      VmbFrame_t *f = r->f;
      if (CV(c, F_AcquisitionMode) == 1) s->sfdone = 1;
      pthread_cond_broadcast(&g_fcond);
      if (cb) {
        s->incb = 1, s->cbth = pthread_self();
        UNLOCK;
        cb(c->m.h, s->m.h, f);
        LOCK;
        if (g_gen != gen) break;
        s->incb = 0;
        pthread_cond_broadcast(&g_scond);
      }
    }
    if (!ALIVE) break;
    if (CV(c, F_AcquisitionMode) == 1) {
      int all = 1;
      for (int i = 0; i < c->cfg->ns; i++) all &= c->st[i].sfdone;
      if (all) {
        c->running = 0;
        break;
      }
    }
    struct timespec t = deadline(2);
    pthread_cond_timedwait(&g_acond, &g_mx, &t);
  }
#undef ALIVE
  UNLOCK;
  return NULL;
}
static void reap(Cam *c, Ctx *cx)
{
  if (!c->joinable) return;
  c->joinable = 0;
  if (pthread_equal(c->th, pthread_self()) || cx->nth == 8) {
    pthread_detach(c->th);
  } else {
    cx->th[cx->nth] = c->th, cx->tc[cx->nth++] = c, cx->gen = g_gen;
    c->stoppend = 1;
  }
}
static void stop_acq(Cam *c, Ctx *cx)
{
  c->running = 0;
  pthread_cond_broadcast(&g_acond);
  reap(c, cx);
}
static VmbError_t start_acq(Cam *c, Ctx *cx)
{
  if (c->running) return 0;
  reap(c, cx);
  for (int i = 0; i < c->cfg->ns; i++) c->st[i].sfdone = 0;
  c->running = 1, c->runid++;
  if (pthread_create(&c->th, NULL, acq_thread, c)) return c->running = 0, E_Internal;
  c->joinable = 1;
  return 0;
}
/* waits (locked) until no other thread is inside a frame callback of s; 0 if the system went away meanwhile */
static int wait_cb(Stream *s)
{
  unsigned gen = g_gen;
  while (g_gen == gen && s->incb && !pthread_equal(s->cbth, pthread_self())) pthread_cond_wait(&g_scond, &g_mx);
  return g_gen == gen;
}
static void revoke(Stream *s, int touch)
{
  for (int i = 0; i < s->nfr; i++)
    if (s->fr[i].mine) {
      free(s->fr[i].mine);
      if (touch && s->fr[i].f->buffer == s->fr[i].mine) s->fr[i].f->buffer = NULL;
    }
  s->nfr = 0;
  pthread_cond_broadcast(&g_fcond);
}

/* ---------------------------------------------------------------- setters (locked) */
static VmbError_t set_int(Module *m, int f, int64_t v, Ctx *cx)
{
  VmbError_t e = wchk(m, f, T_INT);
  if (e) return e;
  int64_t mn, mx, inc;
  irange(m, f, &mn, &mx, &inc);
  if (v < mn || v > mx || (v - mn) % inc) return E_InvValue;
  if (D[f].vs) {
    int ok = 0;
    for (int i = 0; i < D[f].nvs; i++) ok |= D[f].vs[i] == v;
    if (!ok) return E_InvValue;
  }
  m->v[f].iv[selidx(m, f)] = v;
  notify(cx, m, f);
  return 0;
}
static VmbError_t set_float(Module *m, int f, double v, Ctx *cx)
{
  VmbError_t e = wchk(m, f, T_FLOAT);
  if (e) return e;
  if (!(v >= D[f].fmn && v <= D[f].fmx)) return E_InvValue;
  if (D[f].finc > 0) {
    double k = (v - D[f].fmn) / D[f].finc, r = (double)(int64_t)(k + 0.5);
    if (__builtin_fabs(k - r) > 1e-6) return E_InvValue;
  }
  m->v[f].d = v;
  notify(cx, m, f);
  return 0;
}
static VmbError_t set_enum(Module *m, int f, const char *s, Ctx *cx)
{
  VmbError_t e = wchk(m, f, T_ENUM);
  if (e) return e;
  int n, i = entidx(m, f, s);
  if (i < 0 || !ents(m, f, &n)[i].avail) return E_InvValue;
  m->v[f].iv[selidx(m, f)] = i;
  notify(cx, m, f);
  return 0;
}
static VmbError_t set_bool(Module *m, int f, int v, Ctx *cx)
{
  VmbError_t e = wchk(m, f, T_BOOL);
  if (e) return e;
  m->v[f].iv[selidx(m, f)] = v != 0;
  notify(cx, m, f);
  return 0;
}
static uint32_t strmax(int f) { return D[f].mx ? (uint32_t)D[f].mx : 63; }
static VmbError_t set_str(Module *m, int f, const char *s, Ctx *cx)
{
  VmbError_t e = wchk(m, f, T_STR);
  if (e) return e;
  if (strlen(s) > strmax(f)) return E_InvValue;
  strcpy(m->v[f].s, s);
  notify(cx, m, f);
  return 0;
}
static VmbError_t set_raw(Module *m, int f, const uint8_t *b, uint32_t n, Ctx *cx)
{
  VmbError_t e = wchk(m, f, T_RAW);
  if (e) return e;
  if (n > sizeof m->v[f].raw) return E_InvValue;
  if (n) memcpy(m->v[f].raw, b, n);
  notify(cx, m, f);
  return 0;
}
static VmbError_t run_cmd(Module *m, int f, Ctx *cx)
{
  VmbError_t e = wchk(m, f, T_CMD);
  if (e) return e;
  if (f == F_AcquisitionStart) e = start_acq(m->cam, cx);
  else if (f == F_AcquisitionStop) stop_acq(m->cam, cx);
  if (!e) notify(cx, m, f);
  return e;
}

/* ---------------------------------------------------------------- startup / shutdown */
static void minit(Module *m, int k, VmbHandle_t h, Cam *c, int idx)
{
  m->k = k, m->h = h ? h : m, m->cam = c, m->idx = idx;
  for (int f = KF[k]; f < KE[k]; f++) {
    m->v[f].iv[0] = m->v[f].iv[1] = D[f].def;
    m->v[f].d = D[f].fdef;
  }
}
static void build(Sys *s)
{
  minit(&s->sys, K_SYS, SYSH, NULL, 0);
  s->sys.v[F_EventCameraDiscoveryType].iv[0] = s->sys.v[F_EventInterfaceDiscoveryType].iv[0] = 1;
  for (int i = 0; i < 2; i++) {
    minit(&s->tl[i], K_TL, NULL, NULL, i);
    strcpy(s->tl[i].v[F_TLID].s, TLC[i].id);
    strcpy(s->tl[i].v[F_TLVendorName].s, VENDOR);
    minit(&s->ifc[i], K_IF, NULL, NULL, i);
    strcpy(s->ifc[i].v[F_InterfaceID].s, IFC[i].id);
    strcpy(s->ifc[i].v[F_InterfaceDisplayName].s, IFC[i].name);
    s->ifplug[i] = 1;
  }
  for (int i = 0; i < 3; i++) {
    Cam *c = &s->cam[i];
    c->cfg = &CFG[i], c->plugged = 1;
    minit(&c->m, K_CAM, NULL, c, 0);
    CV(c, F_Width) = c->cfg->sw, CV(c, F_Height) = c->cfg->sh;
    strcpy(c->m.v[F_DeviceModelName].s, c->cfg->model);
    strcpy(c->m.v[F_DeviceSerialNumber].s, c->cfg->serial);
    for (int j = 0; j < 64; j++) c->m.v[F_LUTValueAll].raw[j] = (uint8_t)(j * 4);
    minit(&c->ld, K_LD, NULL, c, 0);
    snprintf(c->ld.v[F_LocalDeviceID].s, 64, "%s_LocalDevice", c->cfg->id);
    for (int j = 0; j < c->cfg->ns; j++) {
      minit(&c->st[j].m, K_ST, NULL, c, j);
      snprintf(c->st[j].m.v[F_StreamID].s, 64, "%s_Stream%d", c->cfg->id, j);
      c->sth[j] = &c->st[j].m;
    }
  }
}
static void freeregs(Module *m)
{
  while (m->regs) {
    Reg *r = m->regs;
    m->regs = r->next;
    free(r);
  }
}

API VmbError_t VmbVersionQuery(VmbVersionInfo_t *vi, uint32_t sz)
{
  if (!vi || sz < sizeof *vi) return E_BadParam;
  vi->major = 1, vi->minor = 0, vi->patch = 0;
  return 0;
}

API VmbError_t VmbStartup(const char *path)
{
  VmbError_t e = 0;
  LOCK;
  if (S) e = E_Already;
  else if (path && *path) {
    char *p = strdup(path), *save = NULL;
    if (!p) e = E_Internal;
    for (char *t = p ? strtok_r(p, ";", &save) : NULL; t && !e; t = strtok_r(NULL, ";", &save)) {
      struct stat st;
      if (stat(t, &st)) e = E_TLNotFound;
    }
    free(p);
  }
  if (e || S) {
  } else if (!(S = calloc(1, sizeof *S))) e = E_Internal;
  else build(S);
  UNLOCK;
  return e;
}

API void VmbShutdown(void)
{
  Ctx cx = {0};
  LOCK;
  Sys *s = S;
  if (!s) {
    UNLOCK;
    return;
  }
  for (int i = 0; i < 3; i++) {
    Cam *c = &s->cam[i];
    stop_acq(c, &cx);
    for (int j = 0; j < c->cfg->ns; j++) c->st[j].started = 0;
  }
  S = NULL, g_gen++;
  pthread_cond_broadcast(&g_fcond), pthread_cond_broadcast(&g_scond), pthread_cond_broadcast(&g_acond);
  UNLOCK;
  for (int i = 0; i < cx.nth; i++) pthread_join(cx.th[i], NULL);
  LOCK;
  Module *all[5] = {&s->sys, &s->tl[0], &s->tl[1], &s->ifc[0], &s->ifc[1]};
  for (int i = 0; i < 5; i++) freeregs(all[i]);
  for (int i = 0; i < 3; i++) {
    Cam *c = &s->cam[i];
    freeregs(&c->m), freeregs(&c->ld);
    for (int j = 0; j < c->cfg->ns; j++) {
      revoke(&c->st[j], 0);
      freeregs(&c->st[j].m);
      free(c->st[j].fr);
    }
  }
  while (s->chunks) {
    Module *m = s->chunks;
    s->chunks = m->next;
    freeregs(m), free(m);
  }
  free(s);
  UNLOCK;
}

/* ---------------------------------------------------------------- modules and cameras */
static int visible(Cam *c) { return c->plugged && S->ifplug[c->cfg->ifc]; }
static void caminfo(Cam *c, VmbCameraInfo_t *o)
{
  const CamCfg *g = c->cfg;
  o->id = g->id, o->idExtended = g->idx, o->name = g->name, o->modelName = g->model, o->serial = g->serial;
  o->tlHandle = &S->tl[g->ifc], o->ifHandle = &S->ifc[g->ifc];
  o->localDeviceHandle = c->open ? &c->ld : NULL;
  o->streamHandles = c->open ? c->sth : NULL;
  o->streamCount = c->open ? (uint32_t)g->ns : 0;
  o->permittedAccess = g->perm;
}
static Cam *findcam(const char *id)
{
  for (int i = 0; i < 3; i++)
    if (!strcmp(id, CFG[i].id) || !strcmp(id, CFG[i].idx)) return &S->cam[i];
  return NULL;
}

#define LIST_BEGIN \
  VmbError_t e = 0; \
  LOCK; \
  if (!S) e = E_NotStarted; \
  else if (!nf || sz < sizeof *l) e = E_BadParam; \
  else {
#define LIST_END \
  *nf = n; \
  if (l && n > len) e = E_MoreData; \
  } \
  UNLOCK; \
  return e;
API VmbError_t VmbCamerasList(VmbCameraInfo_t *l, uint32_t len, uint32_t *nf, uint32_t sz)
{
  LIST_BEGIN
    uint32_t n = 0;
    for (int i = 0; i < 3; i++)
      if (visible(&S->cam[i])) {
        if (l && n < len) caminfo(&S->cam[i], &l[n]);
        n++;
      }
  LIST_END
}

API VmbError_t VmbInterfacesList(VmbInterfaceInfo_t *l, uint32_t len, uint32_t *nf, uint32_t sz)
{
  LIST_BEGIN
    uint32_t n = 0;
    for (int i = 0; i < 2; i++)
      if (S->ifplug[i]) {
        if (l && n < len) l[n] = (VmbInterfaceInfo_t){IFC[i].id, TLC[i].type, &S->ifc[i], &S->tl[i], IFC[i].name};
        n++;
      }
  LIST_END
}

API VmbError_t VmbTransportLayersList(VmbTransportLayerInfo_t *l, uint32_t len, uint32_t *nf, uint32_t sz)
{
  LIST_BEGIN
    for (uint32_t i = 0; l && i < 2 && i < len; i++)
      l[i] = (VmbTransportLayerInfo_t){TLC[i].id, TLC[i].name, TLC[i].model, VENDOR, "1.0.0", TLC[i].path, &S->tl[i], TLC[i].type};
    uint32_t n = 2;
  LIST_END
}

API VmbError_t VmbCameraInfoQuery(const char *id, VmbCameraInfo_t *info, uint32_t sz)
{
  VmbError_t e = 0;
  LOCK;
  Cam *c;
  if (!S) e = E_NotStarted;
  else if (!id || !info || sz < sizeof *info) e = E_BadParam;
  else if (!(c = findcam(id)) || !visible(c)) e = E_NotFound;
  else caminfo(c, info);
  UNLOCK;
  return e;
}

API VmbError_t VmbCameraInfoQueryByHandle(VmbHandle_t h, VmbCameraInfo_t *info, uint32_t sz)
{
  Module *m;
  LOCK;
  VmbError_t e = getm(h, &m);
  if (!e && m->k != K_CAM) e = E_BadHandle;
  if (!e && (!info || sz < sizeof *info)) e = E_BadParam;
  if (!e) caminfo(m->cam, info);
  UNLOCK;
  return e;
}

API VmbError_t VmbCameraOpen(const char *id, uint32_t mode, VmbHandle_t *h)
{
  VmbError_t e = 0;
  Cam *c;
  mode &= 0xFF;
  LOCK;
  if (!S) e = E_NotStarted;
  else if (!id || !h) e = E_BadParam;
  else if (!(c = findcam(id)) || !visible(c)) e = E_NotFound;
  else if ((mode != 1 && mode != 2 && mode != 8) || !(mode & c->cfg->perm)) e = E_InvAccess;
  else if (c->open) e = E_InUse;
  else {
    c->open = 1, c->access = mode;
    for (int j = 0; j < c->cfg->ns; j++) c->st[j].fid = 0;
        *h = &c->m;
  }
  UNLOCK;
  return e;
}

API VmbError_t VmbCameraClose(VmbHandle_t h)
{
  Ctx cx = {0};
  Module *m;
  LOCK;
  VmbError_t e = getm(h, &m);
  if (!e && m->k != K_CAM) e = E_BadHandle;
  if (!e) {
    Cam *c = m->cam;
    int ok = 1;
    stop_acq(c, &cx);
    for (int j = 0; ok && j < c->cfg->ns; j++) {
      Stream *s = &c->st[j];
      s->started = 0;
      if ((ok = wait_cb(s))) revoke(s, 1), freeregs(&s->m);
    }
    if (ok) freeregs(&c->m), freeregs(&c->ld), c->open = 0;
  }
  UNLOCK;
  cx_run(&cx);
  return e;
}

/* ---------------------------------------------------------------- feature API */
static void finfo(int f, VmbFeatureInfo_t *o)
{
  const FDef *d = &D[f];
  *o = (VmbFeatureInfo_t){d->name, d->cat, d->disp, d->desc, d->desc, "Standard", d->unit, d->repr,
    d->type, d->acc, 0, d->vis, d->strm, (VmbBool_t)issel(f)};
}

#define FEAT_BEGIN(chk) \
  Module *m; \
  int f; \
  LOCK; \
  VmbError_t e = lookf(h, n, &m, &f); \
  if (!e && (chk)) e = E_BadParam;
#define FEAT_END \
  UNLOCK; \
  return e;
#define SET_BODY(call) \
  Ctx cx = {0}; \
  Module *m; \
  int f; \
  LOCK; \
  VmbError_t e = lookf(h, n, &m, &f); \
  if (!e) e = call; \
  UNLOCK; \
  cx_run(&cx); \
  return e;

API VmbError_t VmbFeaturesList(VmbHandle_t h, VmbFeatureInfo_t *l, uint32_t len, uint32_t *nf, uint32_t sz)
{
  Module *m;
  LOCK;
  VmbError_t e = getm(h, &m);
  if (!e && (!nf || sz < sizeof *l)) e = E_BadParam;
  if (!e) {
    uint32_t n = (uint32_t)(KE[m->k] - KF[m->k]);
    for (uint32_t i = 0; l && i < n && i < len; i++) finfo(KF[m->k] + (int)i, &l[i]);
  LIST_END
}

API VmbError_t VmbFeatureInfoQuery(VmbHandle_t h, const char *n, VmbFeatureInfo_t *o, uint32_t sz)
{
  FEAT_BEGIN(!o || sz < sizeof *o)
  if (!e) finfo(f, o);
  FEAT_END
}

API VmbError_t VmbFeatureListSelected(VmbHandle_t h, const char *n, VmbFeatureInfo_t *l, uint32_t len, uint32_t *nf, uint32_t sz)
{
  FEAT_BEGIN(!nf || sz < sizeof *l)
  if (!e) {
    uint32_t c = 0;
    for (int g = KF[m->k]; g < KE[m->k]; g++)
      if (D[g].sel == f + 1) {
        if (l && c < len) finfo(g, &l[c]);
        c++;
      }
    *nf = c;
    if (l && c > len) e = E_MoreData;
  }
  FEAT_END
}

API VmbError_t VmbFeatureAccessQuery(VmbHandle_t h, const char *n, VmbBool_t *r, VmbBool_t *w)
{
  FEAT_BEGIN(!r && !w)
  if (!e && r) *r = (D[f].acc & A_R) != 0;
  if (!e && w) *w = (D[f].acc & A_W) && !rdonly(m);
  FEAT_END
}

API VmbError_t VmbFeatureIntGet(VmbHandle_t h, const char *n, int64_t *v)
{
  FEAT_BEGIN(!v)
  if (!e) e = get_int(m, f, v);
  FEAT_END
}
API VmbError_t VmbFeatureIntSet(VmbHandle_t h, const char *n, int64_t v) { SET_BODY(set_int(m, f, v, &cx)) }

API VmbError_t VmbFeatureIntRangeQuery(VmbHandle_t h, const char *n, int64_t *mn, int64_t *mx)
{
  FEAT_BEGIN(!mn && !mx)
  if (!e && !(e = TY(T_INT))) {
    int64_t a, b, c;
    irange(m, f, &a, &b, &c);
    if (mn) *mn = a;
    if (mx) *mx = b;
  }
  FEAT_END
}

API VmbError_t VmbFeatureIntIncrementQuery(VmbHandle_t h, const char *n, int64_t *v)
{
  FEAT_BEGIN(!v)
  if (!e && !(e = TY(T_INT))) {
    int64_t a, b;
    irange(m, f, &a, &b, v);
  }
  FEAT_END
}

API VmbError_t VmbFeatureIntValidValueSetQuery(VmbHandle_t h, const char *n, int64_t *buf, uint32_t len, uint32_t *nset)
{
  FEAT_BEGIN(!nset)
  if (!e && D[f].type != T_INT) e = E_WrongType;
  else if (!e && !D[f].vs) e = E_NoVVS;
  else if (!e) {
    for (uint32_t i = 0; buf && i < D[f].nvs && i < len; i++) buf[i] = D[f].vs[i];
        *nset = D[f].nvs;
    if (buf && len < D[f].nvs) e = E_MoreData;
  }
  FEAT_END
}

API VmbError_t VmbFeatureFloatGet(VmbHandle_t h, const char *n, double *v)
{
  FEAT_BEGIN(!v)
  if (!e && !(e = rchk(m, f, T_FLOAT))) *v = m->v[f].d;
  FEAT_END
}
API VmbError_t VmbFeatureFloatSet(VmbHandle_t h, const char *n, double v) { SET_BODY(set_float(m, f, v, &cx)) }

API VmbError_t VmbFeatureFloatRangeQuery(VmbHandle_t h, const char *n, double *mn, double *mx)
{
  FEAT_BEGIN(!mn && !mx)
  if (!e && !(e = TY(T_FLOAT))) {
    if (mn) *mn = D[f].fmn;
    if (mx) *mx = D[f].fmx;
  }
  FEAT_END
}

API VmbError_t VmbFeatureFloatIncrementQuery(VmbHandle_t h, const char *n, VmbBool_t *has, double *v)
{
  FEAT_BEGIN(!has || !v)
  if (!e && !(e = TY(T_FLOAT))) *has = D[f].finc > 0, *v = D[f].finc;
  FEAT_END
}

API VmbError_t VmbFeatureEnumGet(VmbHandle_t h, const char *n, const char **v)
{
  FEAT_BEGIN(!v)
  if (!e && !(e = rchk(m, f, T_ENUM))) {
    int c;
        *v = ents(m, f, &c)[m->v[f].iv[selidx(m, f)]].name;
  }
  FEAT_END
}
API VmbError_t VmbFeatureEnumSet(VmbHandle_t h, const char *n, const char *v)
{
  SET_BODY(v ? set_enum(m, f, v, &cx) : E_BadParam)
}

API VmbError_t VmbFeatureEnumRangeQuery(VmbHandle_t h, const char *n, const char **arr, uint32_t len, uint32_t *nf)
{
  FEAT_BEGIN(!nf)
  if (!e && !(e = TY(T_ENUM))) {
    int c;
    const EDef *en = ents(m, f, &c);
    for (uint32_t i = 0; arr && i < (uint32_t)c && i < len; i++) arr[i] = en[i].name;
        *nf = (uint32_t)c;
    if (arr && len < (uint32_t)c) e = E_MoreData;
  }
  FEAT_END
}

API VmbError_t VmbFeatureEnumIsAvailable(VmbHandle_t h, const char *n, const char *v, VmbBool_t *av)
{
  FEAT_BEGIN(!v || !av)
  if (!e && !(e = TY(T_ENUM))) {
    int c, i = entidx(m, f, v);
    if (i < 0) e = E_InvValue;
    else *av = ents(m, f, &c)[i].avail;
  }
  FEAT_END
}

API VmbError_t VmbFeatureEnumEntryGet(VmbHandle_t h, const char *n, const char *v, VmbFeatureEnumEntry_t *o, uint32_t sz)
{
  FEAT_BEGIN(!v || !o || sz < sizeof *o)
  if (!e && !(e = TY(T_ENUM))) {
    int c, i = entidx(m, f, v);
    if (i < 0) e = E_InvValue;
    else {
      const EDef *d = &ents(m, f, &c)[i];
            *o = (VmbFeatureEnumEntry_t){d->name, d->disp, d->desc, d->desc, d->iv, "Standard", D[f].vis};
    }
  }
  FEAT_END
}

API VmbError_t VmbFeatureStringGet(VmbHandle_t h, const char *n, char *buf, uint32_t len, uint32_t *filled)
{
  FEAT_BEGIN(!filled)
  if (!e && !(e = rchk(m, f, T_STR))) {
    const char *s = m->v[f].s;
    uint32_t need = (uint32_t)strlen(s) + 1;
    if (buf && len) {
      uint32_t c = need < len ? need : len;
      memcpy(buf, s, c - 1);
      buf[c - 1] = 0;
    }
        *filled = need;
    if (buf && len < need) e = E_MoreData;
  }
  FEAT_END
}
API VmbError_t VmbFeatureStringSet(VmbHandle_t h, const char *n, const char *v)
{
  SET_BODY(v ? set_str(m, f, v, &cx) : E_BadParam)
}
API VmbError_t VmbFeatureStringMaxlengthQuery(VmbHandle_t h, const char *n, uint32_t *v)
{
  FEAT_BEGIN(!v)
  if (!e && !(e = TY(T_STR))) *v = strmax(f);
  FEAT_END
}

API VmbError_t VmbFeatureBoolGet(VmbHandle_t h, const char *n, VmbBool_t *v)
{
  FEAT_BEGIN(!v)
  if (!e && !(e = rchk(m, f, T_BOOL))) *v = m->v[f].iv[selidx(m, f)] != 0;
  FEAT_END
}
API VmbError_t VmbFeatureBoolSet(VmbHandle_t h, const char *n, VmbBool_t v) { SET_BODY(set_bool(m, f, v != 0, &cx)) }

API VmbError_t VmbFeatureCommandRun(VmbHandle_t h, const char *n) { SET_BODY(run_cmd(m, f, &cx)) }
API VmbError_t VmbFeatureCommandIsDone(VmbHandle_t h, const char *n, VmbBool_t *d)
{
  FEAT_BEGIN(!d)
  if (!e && !(e = TY(T_CMD))) *d = f == F_AcquisitionStop ? !m->cam->stoppend : 1;
  FEAT_END
}

API VmbError_t VmbFeatureRawGet(VmbHandle_t h, const char *n, char *buf, uint32_t len, uint32_t *filled)
{
  FEAT_BEGIN(!filled)
  if (!e && !(e = rchk(m, f, T_RAW))) {
    uint32_t c = len < 64 ? len : 64;
    if (buf) memcpy(buf, m->v[f].raw, c);
        *filled = buf ? c : 64;
  }
  FEAT_END
}
API VmbError_t VmbFeatureRawSet(VmbHandle_t h, const char *n, const char *buf, uint32_t len)
{
  SET_BODY(buf || !len ? set_raw(m, f, (const uint8_t *)buf, len, &cx) : E_BadParam)
}
API VmbError_t VmbFeatureRawLengthQuery(VmbHandle_t h, const char *n, uint32_t *v)
{
  FEAT_BEGIN(!v)
  if (!e && !(e = TY(T_RAW))) *v = 64;
  FEAT_END
}

API VmbError_t VmbFeatureInvalidationRegister(VmbHandle_t h, const char *n, InvCb cb, void *x)
{
  FEAT_BEGIN(!cb)
  if (!e) {
    Reg *r = malloc(sizeof *r), **p = &m->regs;
    if (!r) e = E_Internal;
    else {
      while (*p) p = &(*p)->next;
            *r = (Reg){f, cb, x, NULL}, *p = r;
    }
  }
  FEAT_END
}
API VmbError_t VmbFeatureInvalidationUnregister(VmbHandle_t h, const char *n, InvCb cb)
{
  FEAT_BEGIN(!cb)
  if (!e) {
    e = E_NotFound;
    for (Reg **p = &m->regs; *p; p = &(*p)->next)
      if ((*p)->f == f && (*p)->cb == cb) {
        Reg *r = *p;
                *p = r->next, free(r), e = 0;
        break;
      }
  }
  FEAT_END
}

/* ---------------------------------------------------------------- capture API */
API VmbError_t VmbPayloadSizeGet(VmbHandle_t h, uint32_t *v)
{
  Module *m;
  LOCK;
  VmbError_t e = getm(h, &m);
  if (!e && m->k != K_CAM && m->k != K_ST) e = E_BadHandle;
  if (!e && !v) e = E_BadParam;
  if (!e) *v = payload(m->cam);
  UNLOCK;
  return e;
}

API VmbError_t VmbFrameAnnounce(VmbHandle_t h, VmbFrame_t *fr, uint32_t sz)
{
  LOCK;
  VmbError_t e;
  Stream *s = getst(h, &e);
  if (!e && (!fr || sz < sizeof *fr)) e = E_BadParam;
  if (!e && findrec(s, fr)) e = E_Already;
  if (!e && s->nfr == s->cap) {
    int cap = s->cap ? s->cap * 2 : 8;
    FRec *v = realloc(s->fr, cap * sizeof *v);
    if (!v) e = E_Internal;
    else s->fr = v, s->cap = cap;
  }
  if (!e) {
    void *mine = NULL;
    if (!fr->buffer) {
      uint32_t n = fr->bufferSize ? fr->bufferSize : payload(s->m.cam);
      if (!(fr->buffer = calloc(1, n ? n : 1))) e = E_Internal;
      else fr->bufferSize = n, mine = fr->buffer;
    }
    if (!e) s->fr[s->nfr++] = (FRec){fr, mine, ST_IDLE, 0, NULL, 0};
  }
  UNLOCK;
  return e;
}

API VmbError_t VmbFrameRevokeAll(VmbHandle_t h)
{
  LOCK;
  VmbError_t e;
  Stream *s = getst(h, &e);
  if (!e && wait_cb(s)) revoke(s, 1);
  UNLOCK;
  return e;
}

API VmbError_t VmbCaptureStart(VmbHandle_t h)
{
  LOCK;
  VmbError_t e;
  Stream *s = getst(h, &e);
  if (!e && s->nfr < s->m.v[F_StreamAnnounceBufferMinimum].iv[0]) e = E_InsBufCount;
  if (!e) s->started = 1;
  UNLOCK;
  return e;
}

API VmbError_t VmbCaptureEnd(VmbHandle_t h)
{
  LOCK;
  VmbError_t e;
  Stream *s = getst(h, &e);
  if (!e) s->started = 0, wait_cb(s);
  UNLOCK;
  return e;
}

API VmbError_t VmbCaptureFrameQueue(VmbHandle_t h, VmbFrame_t *fr, FrameCb cb)
{
  LOCK;
  VmbError_t e;
  Stream *s = getst(h, &e);
  FRec *r = NULL;
  if (!e && !fr) e = E_BadParam;
  if (!e && !(r = findrec(s, fr))) e = E_BadParam;
  if (!e && !s->started) e = E_InvCall;
  if (!e) {
    if (r->state != ST_QUEUED) r->state = ST_QUEUED, r->q = ++s->qseq;
    r->cb = cb;
    pthread_cond_broadcast(&g_acond);
  }
  UNLOCK;
  return e;
}

API VmbError_t VmbCaptureFrameWait(VmbHandle_t h, VmbFrame_t *fr, uint32_t ms)
{
  LOCK;
  VmbError_t e;
  Stream *s = getst(h, &e);
  if (!e && !fr) e = E_BadParam;
  if (!e) {
    unsigned gen = g_gen;
    struct timespec dl = deadline(ms);
    for (int to = 0;;) {
      FRec *r;
      if (g_gen != gen) { e = E_NotStarted; break; }
      if (!(r = findrec(s, fr))) { e = E_BadParam; break; }
      if (r->state == ST_FILLED) break;
      if (r->state != ST_QUEUED) { e = E_InvCall; break; }
      if (to) { e = E_Timeout; break; }
      if (pthread_cond_timedwait(&g_fcond, &g_mx, &dl) == ETIMEDOUT) to = 1;
    }
  }
  UNLOCK;
  return e;
}

API VmbError_t VmbCaptureQueueFlush(VmbHandle_t h)
{
  LOCK;
  VmbError_t e;
  Stream *s = getst(h, &e);
  if (!e) {
    for (int i = 0; i < s->nfr; i++)
      if (s->fr[i].state == ST_QUEUED) s->fr[i].state = ST_IDLE, s->fr[i].f->receiveStatus = -1;
    pthread_cond_broadcast(&g_fcond);
  }
  UNLOCK;
  return e;
}

API VmbError_t VmbChunkDataAccess(VmbFrame_t *fr, ChunkCb cb, void *x)
{
  VmbError_t e = 0;
  FRec *r;
  Module *m = NULL;
  LOCK;
  if (!S) e = E_NotStarted;
  else if (!fr || !cb) e = E_BadParam;
  else if (!(r = findany(fr))) e = E_NotFound;
  else if (!fr->chunkDataPresent) e = E_NoChunk;
  else if (!(m = calloc(1, sizeof *m))) e = E_Internal;
  else {
    minit(m, K_CH, NULL, NULL, 0);
    m->cf = fr, m->next = S->chunks, S->chunks = m;
  }
  unsigned gen = g_gen;
  UNLOCK;
  if (e) return e;
  e = cb(m, x);
  LOCK;
  if (g_gen == gen) {
    for (Module **p = &S->chunks; *p; p = &(*p)->next)
      if (*p == m) {
                *p = m->next;
        freeregs(m), free(m);
        break;
      }
  }
  UNLOCK;
  return e;
}

/* ---------------------------------------------------------------- memory */
static VmbError_t memop(VmbHandle_t h, uint64_t a, uint32_t n, char *rb, const char *wb, uint32_t *done)
{
  Module *m;
  LOCK;
  VmbError_t e = getm(h, &m);
  if (!e && m->k != K_CAM) e = E_BadHandle;
  if (!e && ((!rb && !wb) || !done)) e = E_BadParam;
  if (!e && wb && rdonly(m)) e = E_InvAccess;
  if (!e) {
    uint32_t c = 0;
    if (a < 4096) c = (uint64_t)n < 4096 - a ? n : (uint32_t)(4096 - a);
    if (rb) memcpy(rb, m->cam->mem + a * (c > 0), c);
    else memcpy(m->cam->mem + a * (c > 0), wb, c);
        *done = c;
    if (c < n) e = E_InvAddr;
  }
  UNLOCK;
  return e;
}
API VmbError_t VmbMemoryRead(VmbHandle_t h, uint64_t a, uint32_t n, char *b, uint32_t *done) { return memop(h, a, n, b, NULL, done); }
API VmbError_t VmbMemoryWrite(VmbHandle_t h, uint64_t a, uint32_t n, const char *b, uint32_t *done) { return memop(h, a, n, NULL, b, done); }

/* ---------------------------------------------------------------- settings */
static int keep(int f, uint32_t pt)
{
  if ((D[f].acc & A_RW) != A_RW || D[f].type == T_CMD) return 0;
  if (pt == 1) return D[f].strm;
  if (pt == 2) return f != F_LUTValueAll;
  return 1;
}
static void xesc(FILE *o, const char *s)
{
  for (; *s; s++) {
    switch (*s) {
    case '&': fputs("&amp;", o); break;
    case '<': fputs("&lt;", o); break;
    case '>': fputs("&gt;", o); break;
    case '"': fputs("&quot;", o); break;
    case '\'': fputs("&apos;", o); break;
    default: fputc(*s, o);
    }
  }
}
static void xfeat(FILE *o, Module *m, int f, int idx)
{
  int c;
  fprintf(o, "  <Feature Name=\"%s\">", D[f].name);
  switch (D[f].type) {
  case T_INT: fprintf(o, "%lld", (long long)m->v[f].iv[idx]); break;
  case T_FLOAT: fprintf(o, "%.17g", m->v[f].d); break;
  case T_BOOL: fputs(m->v[f].iv[idx] ? "true" : "false", o); break;
  case T_ENUM: fputs(ents(m, f, &c)[m->v[f].iv[idx]].name, o); break;
  case T_STR: xesc(o, m->v[f].s); break;
  case T_RAW:
    for (int i = 0; i < 64; i++) fprintf(o, "%02x", m->v[f].raw[i]);
    break;
  }
  fputs("</Feature>\n", o);
}

/* the modules of an open camera that take part in its settings by modulePersistFlags: mark, flag, module */
static const char *const MARKS[5] = {"TransportLayer", "Interface", "LocalDevice", "Stream0", "Stream1"};
static Module *part(Module *m, int n, uint32_t *flag)
{
  static const uint32_t flags[5] = {0x01, 0x02, 0x08, 0x10, 0x10};
  Cam *c = m->cam;
  if (m->k != K_CAM || n >= 3 + c->cfg->ns) return NULL;
  *flag = flags[n];
  return n == 0 ? &S->tl[c->cfg->ifc] : n == 1 ? &S->ifc[c->cfg->ifc] : n == 2 ? &c->ld : &c->st[n - 3].m;
}
static void xmod(FILE *o, Module *m, uint32_t pt)
{
  for (int f = KF[m->k]; f < KE[m->k]; f++) {
    if (D[f].sel || !keep(f, pt)) continue;
    if (!issel(f)) {
      xfeat(o, m, f, 0);
      continue;
    }
    int c;
    ents(m, f, &c);
    for (int i = 0; i < c; i++) {
      fprintf(o, "  <Feature Name=\"%s\">%s</Feature>\n", D[f].name, ents(m, f, &c)[i].name);
      for (int g = KF[m->k]; g < KE[m->k]; g++)
        if (D[g].sel == f + 1 && keep(g, pt)) xfeat(o, m, g, i);
    }
    xfeat(o, m, f, 0);
  }
}

API VmbError_t VmbSettingsSave(VmbHandle_t h, const char *path, const VmbFeaturePersistSettings_t *ps, uint32_t sz)
{
  Module *m;
  LOCK;
  VmbError_t e = getm(h, &m);
  FILE *o = NULL;
  if (!e && (!path || (ps && sz < sizeof *ps))) e = E_BadParam;
  if (!e && !(o = fopen(path, "w"))) e = E_IO;
  if (!e) {
    uint32_t pt = ps ? ps->persistType : 2, mods = ps ? ps->modulePersistFlags : 0, flag = 0;
    fputs("<?xml version=\"1.0\"?>\n<Settings>\n", o);
    xmod(o, m, pt);
    for (int n = 0; n < 5; n++) {
      Module *pm = part(m, n, &flag);
      if (!pm || !(mods & flag)) continue;
      fprintf(o, "  <Module Name=\"%s\">\n", MARKS[n]);
      xmod(o, pm, pt);
      fputs("  </Module>\n", o);
    }
    fputs("</Settings>\n", o);
    if (ferror(o)) e = E_IO;
    if (fclose(o)) e = E_IO;
  }
  UNLOCK;
  return e;
}

static int skipws(const char **p)
{
  while (**p == ' ' || **p == '\t' || **p == '\r' || **p == '\n') (*p)++;
  return 1;
}
static int lit(const char **p, const char *s)
{
  size_t n = strlen(s);
  if (strncmp(*p, s, n)) return 0;
    *p += n;
  return 1;
}
/* copies the text before the next stop char, decoding entities; returns a malloc'd string or NULL */
static char *xtext(const char **p, char stop)
{
  const char *q = strchr(*p, stop);
  if (!q) return NULL;
  char *r = malloc((size_t)(q - *p) + 1), *w = r;
  if (!r) return NULL;
  static const char *ent[][2] = {{"&amp;", "&"}, {"&lt;", "<"}, {"&gt;", ">"}, {"&quot;", "\""}, {"&apos;", "'"}};
  while (*p < q) {
    int hit = 0;
    for (int i = 0; i < 5 && !hit; i++)
      if (lit(p, ent[i][0])) *w++ = ent[i][1][0], hit = 1;
    if (!hit) {
      if (**p == '&') return free(r), NULL;
            *w++ = *(*p)++;
    }
  }
    *w = 0;
  return r;
}
static int hexv(char c) { return c >= '0' && c <= '9' ? c - '0' : c >= 'a' && c <= 'f' ? c - 'a' + 10 : c >= 'A' && c <= 'F' ? c - 'A' + 10 : -1; }
static VmbError_t set_text(Module *m, int f, const char *s, Ctx *cx)
{
  char *end;
  switch (D[f].type) {
  case T_INT: {
    long long v = strtoll(s, &end, 10);
    if (end == s || (skipws((const char **)&end) && *end)) return E_InvValue;
    return set_int(m, f, v, cx);
  }
  case T_FLOAT: {
    double v = strtod(s, &end);
    if (end == s || (skipws((const char **)&end) && *end)) return E_InvValue;
    return set_float(m, f, v, cx);
  }
  case T_BOOL:
    if (!strcmp(s, "true") || !strcmp(s, "1")) return set_bool(m, f, 1, cx);
    if (!strcmp(s, "false") || !strcmp(s, "0")) return set_bool(m, f, 0, cx);
    return wchk(m, f, T_BOOL) ? wchk(m, f, T_BOOL) : E_InvValue;
  case T_ENUM: return set_enum(m, f, s, cx);
  case T_STR: return set_str(m, f, s, cx);
  case T_RAW: {
    uint8_t b[64];
    size_t n = strlen(s);
    if (n % 2 || n > 128) return E_InvValue;
    for (size_t i = 0; i < n / 2; i++) {
      int hi = hexv(s[2 * i]), lo = hexv(s[2 * i + 1]);
      if (hi < 0 || lo < 0) return E_InvValue;
      b[i] = (uint8_t)(hi << 4 | lo);
    }
    return set_raw(m, f, b, (uint32_t)(n / 2), cx);
  }
  }
  return E_WrongType;
}

API VmbError_t VmbSettingsLoad(VmbHandle_t h, const char *path, const VmbFeaturePersistSettings_t *ps, uint32_t sz)
{
  Module *m;
  Ctx cx = {0};
  char *txt = NULL, **nm = NULL, **val = NULL;
  int n = 0, cap = 0, *sec = NULL, cur = -1;
  LOCK;
  VmbError_t e = getm(h, &m);
  UNLOCK;
  if (!e && (!path || (ps && sz < sizeof *ps))) e = E_BadParam;
  if (!e) { /* read and parse without the lock */
    FILE *in = fopen(path, "rb");
    long len = -1;
    if (in && !fseek(in, 0, SEEK_END)) len = ftell(in), rewind(in);
    if (!in || len < 0 || !(txt = malloc((size_t)len + 1)) || fread(txt, 1, (size_t)len, in) != (size_t)len) e = E_IO;
    if (in) fclose(in);
    if (!e) {
      const char *p = txt;
      txt[len] = 0;
      skipws(&p);
      if (lit(&p, "<?xml")) {
        const char *q = strstr(p, "?>");
        p = q ? q + 2 : p + strlen(p);
        if (!q) e = E_Xml;
      }
      if (!e && !(skipws(&p) && lit(&p, "<Settings>"))) e = E_Xml;
      while (!e) {
        skipws(&p);
        if (cur < 0 && lit(&p, "</Settings>")) {
          if (skipws(&p) && *p) e = E_Xml;
          break;
        }
        char *a = NULL, *b = NULL;
        if (cur < 0 && lit(&p, "<Module")) {
          if (!skipws(&p) || !lit(&p, "Name=\"") || !(a = xtext(&p, '"')) || !lit(&p, "\"") || !(skipws(&p) && lit(&p, ">"))) e = E_Xml;
          for (int s = 0; s < 5 && !e; s++)
            if (!strcmp(a, MARKS[s])) cur = s;
          if (cur < 0) e = E_Xml;
          free(a);
          continue;
        }
        if (cur >= 0 && lit(&p, "</Module>")) {
          cur = -1;
          continue;
        }
        if (!lit(&p, "<Feature") || !skipws(&p) || !lit(&p, "Name=\"") || !(a = xtext(&p, '"')) ||
            !lit(&p, "\"") || !(skipws(&p) && lit(&p, ">")) || !(b = xtext(&p, '<')) || !lit(&p, "</Feature>")) {
          free(a), free(b), e = E_Xml;
          break;
        }
        if (n == cap) {
          cap = cap ? cap * 2 : 32;
          char **x = realloc(nm, cap * sizeof *x), **y = x ? realloc(val, cap * sizeof *y) : NULL;
          int *z = y ? realloc(sec, cap * sizeof *z) : NULL;
          if (x) nm = x;
          if (y) val = y;
          if (z) sec = z;
          if (!x || !y || !z) { free(a), free(b), e = E_Internal; break; }
        }
        sec[n] = cur, nm[n] = a, val[n++] = b;
      }
    }
  }
  if (!e) {
    uint32_t pt = ps ? ps->persistType : 2, it = ps && ps->maxIterations ? ps->maxIterations : 5;
    uint32_t mods = ps ? ps->modulePersistFlags : 0, flag = 0;
    int *pend = malloc((size_t)(n ? n : 1) * sizeof *pend), np = 0;
    Module **tm = malloc((size_t)(n ? n : 1) * sizeof *tm);
    LOCK;
    if (!pend || !tm) e = E_Internal;
    else if (getmod(h) != m) e = E_BadHandle;
    else
      for (int i = 0; i < n; i++) {
        int f = -1;
        tm[i] = sec[i] < 0 ? m : part(m, sec[i], &flag);
        if (!tm[i] || (sec[i] >= 0 && !(mods & flag))) continue;
        for (int g = KF[tm[i]->k]; g < KE[tm[i]->k]; g++)
          if (!strcmp(D[g].name, nm[i])) f = g;
        if (f >= 0 && D[f].type != T_CMD && ((D[f].acc & A_RW) != A_RW || keep(f, pt))) pend[np++] = i;
      }
    for (uint32_t pass = 0; !e && np && pass < it; pass++) {
      int nf = 0;
      VmbError_t last = 0;
      for (int j = 0; j < np; j++) {
        int i = pend[j], f = KF[tm[i]->k];
        while (strcmp(D[f].name, nm[i])) f++;
        VmbError_t r = set_text(tm[i], f, val[i], &cx);
        if (r) last = r, pend[nf++] = i;
      }
      np = nf;
      if (np && pass + 1 == it) e = last;
    }
    UNLOCK;
    free(pend), free(tm);
  }
  for (int i = 0; i < n; i++) free(nm[i]), free(val[i]);
  free(nm), free(val), free(sec), free(txt);
  cx_run(&cx);
  return e;
}

/* ---------------------------------------------------------------- test export */
API VmbError_t VmbStubSetPlugged(const char *id, VmbBool_t plugged)
{
  Ctx cx = {0};
  VmbError_t e = 0;
  LOCK;
  if (!S) e = E_NotStarted;
  else if (!id) e = E_BadParam;
  else {
    int p = plugged != 0, sel = -1, *state = NULL;
    const char *mid = NULL;
    Cam *c = findcam(id);
    if (c) state = &c->plugged, sel = 0, mid = c->cfg->id;
    for (int i = 0; i < 2 && !c; i++)
      if (!strcmp(id, IFC[i].id)) state = &S->ifplug[i], sel = 1, mid = IFC[i].id;
    if (!state) e = E_NotFound;
    else if (*state != p) {
      *state = p;
      Module *s = &S->sys;
      if (s->v[F_EventNotification].iv[sel] == 1) {
        int fc = sel ? F_EventInterfaceDiscovery : F_EventCameraDiscovery;
        snprintf(s->v[fc + 1].s, 64, "%s", mid);
        s->v[fc + 2].iv[0] = p ? 1 : 0;
        s->v[fc].iv[0]++;
        notify(&cx, s, fc + 1), notify(&cx, s, fc + 2), notify(&cx, s, fc);
      }
    }
  }
  UNLOCK;
  cx_run(&cx);
  return e;
}
