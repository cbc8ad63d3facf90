/*
 * Stand-in for the USB gateway, a device that is not rebuilt here. It replaces the Windows
 * functions that the library calls (setupapi.dll, winusb.dll and kernel32.dll's CreateFile) so
 * that the library runs under Mono on Linux, and behaves as a loopback gateway: one device with
 * the gateway's interface GUID, one bulk-in and one bulk-out pipe, and every byte written to the
 * bulk-out pipe comes back from the bulk-in pipe. The build compiles it into setupapi.dll and
 * winusb.dll beside the test and example programs.
 */
#include <pthread.h>
#include <stdint.h>
#include <string.h>
#include <time.h>

typedef int BOOL;
typedef struct { uint32_t Data1; uint16_t Data2; uint16_t Data3; uint8_t Data4[8]; } GUID;
typedef struct { uint32_t cbSize; GUID InterfaceClassGuid; uint32_t Flags; void *Reserved; } SP_DEVICE_INTERFACE_DATA;
typedef struct { int32_t PipeType; uint8_t PipeId; uint16_t MaximumPacketSize; uint8_t Interval; } WINUSB_PIPE_INFORMATION;

static const GUID gateway_guid = { 0xBA5AD543, 0x26DE, 0x42EE, { 0x95, 0xF4, 0x38, 0x64, 0x40, 0xFB, 0x88, 0x12 } };
static const char device_path[] = "\\\\?\\usb#loopback-gateway#{ba5ad543-26de-42ee-95f4-386440fb8812}";

/* Handle values that no Mono file descriptor reaches; both copies of this file agree on them. */
#define DEVICE_HANDLE ((void *)0x6A7E0)
#define INTERFACE_HANDLE ((void *)0x6A7E1)
#define INVALID_HANDLE_VALUE ((void *)-1)
#define BULK_IN 0x81
#define BULK_OUT 0x01
#define PIPE_TYPE_BULK 2
#define READ_WAIT_MS 200

static int device_info_sets[2]; /* [1] lists the gateway, [0] lists nothing */

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t written = PTHREAD_COND_INITIALIZER;
static uint8_t pending[1 << 16];
static size_t pending_count;

void *SetupDiGetClassDevs(const GUID *guid, const void *enumerator, void *parent, uint32_t flags)
{
    return &device_info_sets[memcmp(guid, &gateway_guid, sizeof(GUID)) == 0];
}

BOOL SetupDiEnumDeviceInterfaces(void *set, void *info, const GUID *guid, uint32_t index, SP_DEVICE_INTERFACE_DATA *data)
{
    if (set != &device_info_sets[1] || index != 0 || memcmp(guid, &gateway_guid, sizeof(GUID)) != 0)
        return 0;
    data->InterfaceClassGuid = gateway_guid;
    data->Flags = 1;
    return 1;
}

/* The detail is a 4-byte cbSize followed by the path. */
BOOL SetupDiGetDeviceInterfaceDetail(void *set, SP_DEVICE_INTERFACE_DATA *data, void *detail, uint32_t size, uint32_t *required, void *info)
{
    uint32_t needed = 4 + sizeof(device_path);
    if (required)
        *required = needed;
    if (set != &device_info_sets[1] || !detail || size < needed)
        return 0;
    memcpy((char *)detail + 4, device_path, sizeof(device_path));
    return 1;
}

BOOL SetupDiDestroyDeviceInfoList(void *set)
{
    return 1;
}

void *CreateFile(const char *name, uint32_t access, uint32_t share, void *security, uint32_t disposition, uint32_t flags, void *template_file)
{
    return strcmp(name, device_path) == 0 ? DEVICE_HANDLE : INVALID_HANDLE_VALUE;
}

BOOL WinUsb_Initialize(void *device, void **interface_handle)
{
    *interface_handle = device == DEVICE_HANDLE ? INTERFACE_HANDLE : 0;
    return device == DEVICE_HANDLE;
}

BOOL WinUsb_QueryPipe(void *interface_handle, uint8_t alternate, uint8_t index, WINUSB_PIPE_INFORMATION *pipe)
{
    if (interface_handle != INTERFACE_HANDLE || alternate != 0 || index > 1)
        return 0;
    pipe->PipeType = PIPE_TYPE_BULK;
    pipe->PipeId = index == 0 ? BULK_IN : BULK_OUT;
    pipe->MaximumPacketSize = 512;
    pipe->Interval = 0;
    return 1;
}

BOOL WinUsb_WritePipe(void *interface_handle, uint8_t pipe, const uint8_t *buffer, uint32_t length, uint32_t *transferred, void *overlapped)
{
    BOOL ok;
    pthread_mutex_lock(&lock);
    ok = interface_handle == INTERFACE_HANDLE && pipe == BULK_OUT && length <= sizeof(pending) - pending_count;
    if (ok) {
        memcpy(pending + pending_count, buffer, length);
        pending_count += length;
        *transferred = length;
        pthread_cond_broadcast(&written);
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

/* Waits a short while for bytes and then answers false, as a timed-out read does. */
BOOL WinUsb_ReadPipe(void *interface_handle, uint8_t pipe, uint8_t *buffer, uint32_t length, uint32_t *transferred, void *overlapped)
{
    struct timespec until;
    size_t count;
    if (interface_handle != INTERFACE_HANDLE || pipe != BULK_IN)
        return 0;
    clock_gettime(CLOCK_REALTIME, &until);
    until.tv_nsec += READ_WAIT_MS * 1000000L;
    until.tv_sec += until.tv_nsec / 1000000000L;
    until.tv_nsec %= 1000000000L;
    pthread_mutex_lock(&lock);
    while (pending_count == 0 && pthread_cond_timedwait(&written, &lock, &until) == 0)
        ;
    count = pending_count < length ? pending_count : length;
    memcpy(buffer, pending, count);
    memmove(pending, pending + count, pending_count - count);
    pending_count -= count;
    pthread_mutex_unlock(&lock);
    *transferred = (uint32_t)count;
    return count > 0;
}

BOOL WinUsb_Free(void *interface_handle)
{
    return interface_handle == INTERFACE_HANDLE;
}
