/*
 * Stand-in for the Windows Bluetooth LE stack and for MMX card readers, so that the library's own
 * code runs on Linux. It is not Bluetooth: it simulates a list of BLE devices behind the
 * SetupAPI, kernel32 and Bluetooth GATT functions that the library imports, under their Windows
 * names and with their Windows calling rules (two-call size queries, cbSize checks, UTF-16 for the
 * W functions, HRESULT results, the last error in errno, which .NET reads for SetLastError).
 *
 * Built into bluetoothapis.dll.so; setupapi.dll.so and kernel32.dll.so are links to the same
 * file, so the three share one state (see BleStandIn.targets).
 *
 * Devices come from BLE_STANDIN_DEVICES, entries "kind:name" separated by ';', kind "mmx" (the MMX
 * service with its write and notify characteristics) or "other" (only another service); the name
 * may be blank. Each device is a node of the BLE device interface class with one child node for
 * its GATT service. An MMX device sends back every value written to its write characteristic as a
 * notification on its notify characteristic. StandInSetLinkLost marks a device's link as lost.
 */
#include <ctype.h>
#include <errno.h>
#include <fcntl.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>

typedef int BOOL;
typedef uint32_t DWORD;
typedef uint16_t WCHAR;
typedef uint32_t HRESULT;
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_DATA 13
#define ERROR_NOT_SUPPORTED 50
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_MORE_DATA 234
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_NOT_FOUND 1168
#define ERROR_INVALID_USER_BUFFER 1784
#define S_OK 0u
#define HRESULT_FROM_WIN32(e) (0x80070000u | (e))
#define DIGCF_DEVICEINTERFACE 0x10
#define SPDRP_HARDWAREID 0x01
#define SPDRP_FRIENDLYNAME 0x0C
#define REG_SZ 1
#define REG_MULTI_SZ 7
#define DEVPROP_TYPE_UINT32 7
#define DEVPROP_TYPE_STRING 0x12
#define DN_DRIVER_LOADED 0x2
#define DN_STARTED 0x8
#define DN_HAS_PROBLEM 0x400

static const GUID BLE_DEVICE = {0x781aee18, 0x7733, 0x4ce4, {0xad, 0xd0, 0x91, 0xf4, 0x1c, 0x67, 0xb5, 0x92}};
static const GUID MMX_SERVICE = {0x0cba14b7, 0xff24, 0x47b0, {0xbe, 0x09, 0x26, 0x44, 0x05, 0x38, 0x53, 0x0c}};
static const GUID MMX_WRITE = {0x47f05ffa, 0x5909, 0x4969, {0xbc, 0x57, 0x25, 0x0d, 0x47, 0xe8, 0x74, 0xe5}};
static const GUID MMX_NOTIFY = {0xfed49118, 0xc7e2, 0x4a61, {0x9e, 0xd5, 0xe6, 0xdd, 0x65, 0xc3, 0x07, 0x1b}};
/* Health Thermometer, the service of an "other" device */
static const GUID OTHER_SERVICE = {0x00001809, 0x0000, 0x1000, {0x80, 0x00, 0x00, 0x80, 0x5f, 0x9b, 0x34, 0xfb}};
/* GUID_DEVCLASS_BLUETOOTH, the setup class of every node */
static const GUID BLUETOOTH_CLASS = {0xe0cbf06c, 0xcd8b, 0x4647, {0xbb, 0x8a, 0x26, 0x3b, 0x43, 0xf0, 0xf9, 0x74}};
/* fmtid of DEVPKEY_Device_Parent (pid 8) and DEVPKEY_Device_DevNodeStatus (pid 2) */
static const GUID DEVPKEY_DEVICE = {0x4340a6c5, 0x93fa, 0x4706, {0x97, 0x2c, 0x7b, 0x64, 0x80, 0x08, 0xa5, 0xa7}};

/* GATT attribute handles of an MMX device */
enum { SERVICE_ATTR = 0x10, WRITE_ATTR = 0x11, WRITE_VALUE = 0x12, NOTIFY_ATTR = 0x13, NOTIFY_VALUE = 0x14, CCC_ATTR = 0x15 };

/* The Windows layouts, natural alignment, byte for byte as Win32BLE.cs declares them */
typedef struct { int32_t IsShortUuid; union { uint16_t ShortUuid; GUID LongUuid; } u; } BTH_LE_UUID;
typedef struct { BTH_LE_UUID ServiceUuid; uint32_t AttributeHandle; } BTH_LE_GATT_SERVICE;
typedef struct {
    uint32_t ServiceHandle;
    BTH_LE_UUID CharacteristicUuid;
    uint16_t AttributeHandle, CharacteristicValueHandle;
    uint8_t IsBroadcastable, IsReadable, IsWritable, IsWritableWithoutResponse, IsSignedWritable, IsNotifiable, IsIndicatable, HasExtendedProperties;
} BTH_LE_GATT_CHARACTERISTIC;
typedef struct { uint16_t ServiceHandle, CharacteristicHandle; int32_t DescriptorType; BTH_LE_UUID DescriptorUuid; uint16_t AttributeHandle; } BTH_LE_GATT_DESCRIPTOR;
typedef struct { uint32_t DataSize; uint8_t Data[]; } BTH_LE_GATT_CHARACTERISTIC_VALUE;
typedef struct { uint32_t NumCharacteristics; BTH_LE_GATT_CHARACTERISTIC Characteristics[1]; } BLUETOOTH_GATT_VALUE_CHANGED_EVENT_REGISTRATION;
typedef struct { uint16_t ChangedAttributeHandle; size_t CharacteristicValueDataSize; BTH_LE_GATT_CHARACTERISTIC_VALUE *CharacteristicValue; } BLUETOOTH_GATT_VALUE_CHANGED_EVENT;
typedef void (*GATT_CALLBACK)(int eventType, void *eventOutParameter, void *context);

typedef struct { DWORD cbSize; GUID ClassGuid; DWORD DevInst; uintptr_t Reserved; } SP_DEVINFO_DATA;
typedef struct { DWORD cbSize; GUID InterfaceClassGuid; DWORD Flags; uintptr_t Reserved; } SP_DEVICE_INTERFACE_DATA;
typedef struct { DWORD cbSize; WCHAR DevicePath[1]; } SP_DEVICE_INTERFACE_DETAIL_DATA_W;
typedef struct { GUID fmtid; DWORD pid; } DEVPROPKEY;

#define MAX_DEVICES 32
#define MAX_VALUE 512
typedef struct {
    WCHAR name[128];
    int mmx, lost, ccc;
    uint32_t value_len;
    uint8_t value[MAX_VALUE];
} device_t;

typedef struct registration { int device; GATT_CALLBACK callback; void *context; struct registration *next; } registration_t;

#define LIST_MAGIC 0x53444942u
typedef struct { uint32_t magic; int count; int nodes[2 * MAX_DEVICES]; } devinfo_list_t;

static device_t devices[MAX_DEVICES];
static int device_count;
static registration_t *registrations;
static int *fd_nodes; /* fd -> node + 1 */
static int fd_capacity;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_once_t once = PTHREAD_ONCE_INIT;

/* UTF-8 to UTF-16, null-terminated, cut at max - 1 units */
static void utf8_to_utf16(const char *s, size_t n, WCHAR *out, int max)
{
    int o = 0;
    for (size_t i = 0; i < n && o < max - 2;) {
        uint32_t c = (uint8_t)s[i], extra = c >= 0xf0 ? 3 : c >= 0xe0 ? 2 : c >= 0xc0 ? 1 : 0;
        c &= extra ? 0x3f >> extra : 0x7f;
        for (i++; extra-- && i < n; i++) c = (c << 6) | ((uint8_t)s[i] & 0x3f);
        if (c >= 0x10000) { out[o++] = 0xd800 + ((c - 0x10000) >> 10); c = 0xdc00 + (c & 0x3ff); }
        out[o++] = (WCHAR)c;
    }
    out[o] = 0;
}

static void load_devices(void)
{
    const char *list = getenv("BLE_STANDIN_DEVICES");
    if (!list) list = "mmx:Reader A;mmx:Reader B;mmx:;other:Thermometer";
    while (*list && device_count < MAX_DEVICES) {
        size_t len = strcspn(list, ";");
        const char *colon = memchr(list, ':', len);
        if (colon) {
            device_t *d = &devices[device_count++];
            d->mmx = strncasecmp(list, "mmx:", 4) == 0;
            utf8_to_utf16(colon + 1, len - (colon + 1 - list), d->name, 128);
        }
        list += len + (list[len] == ';');
    }
}

static void guid_text(const GUID *g, char *out)
{
    sprintf(out, "%08x-%04x-%04x-%02x%02x-%02x%02x%02x%02x%02x%02x", g->d1, g->d2, g->d3,
            g->d4[0], g->d4[1], g->d4[2], g->d4[3], g->d4[4], g->d4[5], g->d4[6], g->d4[7]);
}

/* Node 2i is device i, node 2i + 1 its GATT service. */
static const GUID *node_class(int node)
{
    if (node % 2 == 0) return &BLE_DEVICE;
    return devices[node / 2].mmx ? &MMX_SERVICE : &OTHER_SERVICE;
}

static void node_instance_id(int node, char *out)
{
    char uuid[40];
    int address = node / 2 + 1;
    guid_text(node_class(node), uuid);
    if (node % 2 == 0) sprintf(out, "BTHLE\\DEV_C0FFEE0000%02X\\7&2D5E1F3A&0&C0FFEE0000%02X", address, address);
    else sprintf(out, "BTHLEDEVICE\\{%s}_DEV_C0FFEE0000%02X\\8&3A4B5C6D&0&0010", uuid, address);
}

static void node_path(int node, char *out)
{
    char uuid[40];
    int address = node / 2 + 1;
    guid_text(node_class(node), uuid);
    if (node % 2 == 0) sprintf(out, "\\\\?\\bthle#dev_c0ffee0000%02x#7&2d5e1f3a&0&c0ffee0000%02x#{%s}", address, address, uuid);
    else sprintf(out, "\\\\?\\bthledevice#{%s}_dev_c0ffee0000%02x#8&3a4b5c6d&0&0010#{%s}", uuid, address, uuid);
}

static void node_parent_id(int node, char *out)
{
    if (node % 2 == 0) strcpy(out, "BTH\\MS_BTHLE\\6&1C2B3A4D&0&3");
    else node_instance_id(node - 1, out);
}

static int wide_equals_ascii(const WCHAR *w, const char *a)
{
    for (; *w && *a; w++, a++)
        if (*w > 0x7f || tolower(*w) != tolower((unsigned char)*a)) return 0;
    return *w == 0 && *a == 0;
}

static int ascii_to_wide(const char *a, WCHAR *out)
{
    int n = 0;
    while ((out[n] = (unsigned char)a[n])) n++;
    return n;
}

static BOOL fail(int error)
{
    errno = error;
    return 0;
}

static devinfo_list_t *as_list(void *set)
{
    devinfo_list_t *list = set;
    return list && list != (void *)-1 && list->magic == LIST_MAGIC ? list : NULL;
}

/* The node that SP_DEVINFO_DATA names, if it belongs to the set, else -1 */
static int devinfo_node(void *set, const SP_DEVINFO_DATA *data)
{
    devinfo_list_t *list = as_list(set);
    if (!list || !data || data->cbSize != sizeof(SP_DEVINFO_DATA)) return -1;
    for (int i = 0; i < list->count; i++)
        if (list->nodes[i] + 1 == (int)data->DevInst) return list->nodes[i];
    return -1;
}

static void fill_devinfo(SP_DEVINFO_DATA *data, int node)
{
    data->ClassGuid = BLUETOOTH_CLASS;
    data->DevInst = node + 1;
    data->Reserved = 0;
}

/* Copies size bytes to a caller's buffer after the size check of the two-call pattern */
static BOOL give(const void *value, DWORD size, void *buffer, DWORD buffer_size, DWORD *required)
{
    if (required) *required = size;
    if (!buffer || buffer_size < size) return fail(ERROR_INSUFFICIENT_BUFFER);
    memcpy(buffer, value, size);
    return 1;
}

/* ---- setupapi.dll ---- */

void *SetupDiGetClassDevsW(const GUID *class_guid, const WCHAR *enumerator, void *parent, DWORD flags)
{
    (void)parent;
    pthread_once(&once, load_devices);
    if (!class_guid || !(flags & DIGCF_DEVICEINTERFACE)) {
        errno = ERROR_INVALID_PARAMETER;
        return (void *)-1;
    }
    devinfo_list_t *list = calloc(1, sizeof(devinfo_list_t));
    list->magic = LIST_MAGIC;
    for (int node = 0; node < 2 * device_count; node++) {
        char id[200];
        node_instance_id(node, id);
        if (memcmp(node_class(node), class_guid, sizeof(GUID)) == 0 && (!enumerator || wide_equals_ascii(enumerator, id)))
            list->nodes[list->count++] = node;
    }
    return list;
}

BOOL SetupDiDestroyDeviceInfoList(void *set)
{
    devinfo_list_t *list = as_list(set);
    if (!list) return fail(ERROR_INVALID_HANDLE);
    list->magic = 0;
    free(list);
    return 1;
}

BOOL SetupDiEnumDeviceInfo(void *set, DWORD index, SP_DEVINFO_DATA *data)
{
    devinfo_list_t *list = as_list(set);
    if (!list) return fail(ERROR_INVALID_HANDLE);
    if (!data || data->cbSize != sizeof(SP_DEVINFO_DATA)) return fail(ERROR_INVALID_USER_BUFFER);
    if (index >= (DWORD)list->count) return fail(ERROR_NO_MORE_ITEMS);
    fill_devinfo(data, list->nodes[index]);
    return 1;
}

BOOL SetupDiGetDeviceInstanceIdA(void *set, const SP_DEVINFO_DATA *data, char *buffer, DWORD size, DWORD *required)
{
    char id[200];
    int node = devinfo_node(set, data);
    if (node < 0) return fail(ERROR_INVALID_PARAMETER);
    node_instance_id(node, id);
    return give(id, strlen(id) + 1, buffer, size, required);
}

BOOL SetupDiEnumDeviceInterfaces(void *set, const SP_DEVINFO_DATA *data, const GUID *class_guid, DWORD index, SP_DEVICE_INTERFACE_DATA *out)
{
    devinfo_list_t *list = as_list(set);
    if (!list) return fail(ERROR_INVALID_HANDLE);
    if (!out || out->cbSize != sizeof(SP_DEVICE_INTERFACE_DATA)) return fail(ERROR_INVALID_USER_BUFFER);
    int only = data ? devinfo_node(set, data) : -1;
    if (data && only < 0) return fail(ERROR_INVALID_PARAMETER);
    /* Each node has one interface: the index counts the set's interfaces of the class. */
    for (int i = 0; i < list->count; i++) {
        int node = list->nodes[i];
        if ((only >= 0 && node != only) || memcmp(node_class(node), class_guid, sizeof(GUID)) != 0) continue;
        if (index-- == 0) {
            out->InterfaceClassGuid = *class_guid;
            out->Flags = 1; /* SPINT_ACTIVE */
            out->Reserved = node + 1;
            return 1;
        }
    }
    return fail(ERROR_NO_MORE_ITEMS);
}

BOOL SetupDiGetDeviceInterfaceDetailW(void *set, const SP_DEVICE_INTERFACE_DATA *interface, SP_DEVICE_INTERFACE_DETAIL_DATA_W *detail, DWORD size, DWORD *required, SP_DEVINFO_DATA *data)
{
    devinfo_list_t *list = as_list(set);
    if (!list) return fail(ERROR_INVALID_HANDLE);
    if (!interface || interface->Reserved < 1 || interface->Reserved > (uintptr_t)(2 * device_count)) return fail(ERROR_INVALID_PARAMETER);
    int node = (int)interface->Reserved - 1;
    char path[300];
    node_path(node, path);
    DWORD need = 4 + (strlen(path) + 1) * sizeof(WCHAR);
    if (required) *required = need;
    if (detail && detail->cbSize != 8) return fail(ERROR_INVALID_USER_BUFFER);
    if (!detail || size < need) return fail(ERROR_INSUFFICIENT_BUFFER);
    ascii_to_wide(path, detail->DevicePath);
    if (data) {
        if (data->cbSize != sizeof(SP_DEVINFO_DATA)) return fail(ERROR_INVALID_USER_BUFFER);
        fill_devinfo(data, node);
    }
    return 1;
}

BOOL SetupDiGetDeviceRegistryPropertyW(void *set, const SP_DEVINFO_DATA *data, DWORD property, DWORD *type, uint8_t *buffer, DWORD size, DWORD *required)
{
    WCHAR text[300] = {0};
    int units;
    int node = devinfo_node(set, data);
    if (node < 0) return fail(ERROR_INVALID_PARAMETER);
    device_t *d = &devices[node / 2];
    if (property == SPDRP_FRIENDLYNAME && node % 2 == 0 && d->name[0]) {
        for (units = 0; d->name[units]; units++) text[units] = d->name[units];
        units++;
        if (type) *type = REG_SZ;
    } else if (property == SPDRP_HARDWAREID) {
        char id[200];
        node_instance_id(node, id);
        *strrchr(id, '\\') = 0;
        units = ascii_to_wide(id, text) + 2; /* REG_MULTI_SZ: one entry and the closing null */
        if (type) *type = REG_MULTI_SZ;
    } else {
        return fail(ERROR_INVALID_DATA);
    }
    return give(text, units * sizeof(WCHAR), buffer, size, required);
}

BOOL SetupDiGetDevicePropertyW(void *set, const SP_DEVINFO_DATA *data, const DEVPROPKEY *key, DWORD *type, uint8_t *buffer, DWORD size, DWORD *required, DWORD flags)
{
    (void)flags;
    int node = devinfo_node(set, data);
    if (node < 0) return fail(ERROR_INVALID_PARAMETER);
    if (!key || memcmp(&key->fmtid, &DEVPKEY_DEVICE, sizeof(GUID)) != 0) return fail(ERROR_NOT_FOUND);
    if (key->pid == 8) {
        char parent[200];
        WCHAR text[200];
        node_parent_id(node, parent);
        *type = DEVPROP_TYPE_STRING;
        return give(text, (ascii_to_wide(parent, text) + 1) * sizeof(WCHAR), buffer, size, required);
    }
    if (key->pid == 2) {
        pthread_mutex_lock(&lock);
        uint32_t status = devices[node / 2].lost ? DN_HAS_PROBLEM : DN_DRIVER_LOADED | DN_STARTED;
        pthread_mutex_unlock(&lock);
        *type = DEVPROP_TYPE_UINT32;
        return give(&status, sizeof(status), buffer, size, required);
    }
    return fail(ERROR_NOT_FOUND);
}

/* ---- kernel32.dll ---- */

/* Opens a device or service path. The handle is a descriptor on /dev/null that the stand-in
 * owns, since .NET closes a SafeFileHandle with close(). */
void *CreateFileW(const WCHAR *name, DWORD access, DWORD share, void *security, DWORD disposition, DWORD flags, void *template_file)
{
    (void)access; (void)share; (void)security; (void)disposition; (void)flags; (void)template_file;
    pthread_once(&once, load_devices);
    for (int node = 0; name && node < 2 * device_count; node++) {
        char path[300];
        node_path(node, path);
        if (!wide_equals_ascii(name, path)) continue;
        int fd = open("/dev/null", O_RDWR | O_CLOEXEC);
        if (fd < 0) break;
        pthread_mutex_lock(&lock);
        if (fd >= fd_capacity) {
            int capacity = fd + 64;
            fd_nodes = realloc(fd_nodes, capacity * sizeof(int));
            memset(fd_nodes + fd_capacity, 0, (capacity - fd_capacity) * sizeof(int));
            fd_capacity = capacity;
        }
        fd_nodes[fd] = node + 1;
        pthread_mutex_unlock(&lock);
        return (void *)(intptr_t)fd;
    }
    errno = ERROR_FILE_NOT_FOUND;
    return (void *)-1;
}

/* ---- bluetoothapis.dll ---- */

/* The device that a device or service handle was opened on, or -1 */
static int handle_device(void *handle)
{
    intptr_t fd = (intptr_t)handle;
    int node = -1;
    pthread_mutex_lock(&lock);
    if (fd >= 0 && fd < fd_capacity) node = fd_nodes[fd] - 1;
    pthread_mutex_unlock(&lock);
    return node < 0 ? -1 : node / 2;
}

static void set_uuid(BTH_LE_UUID *uuid, const GUID *guid)
{
    memset(uuid, 0, sizeof(*uuid));
    uuid->u.LongUuid = *guid;
}

static void fill_characteristic(BTH_LE_GATT_CHARACTERISTIC *c, int notify)
{
    memset(c, 0, sizeof(*c));
    c->ServiceHandle = SERVICE_ATTR;
    set_uuid(&c->CharacteristicUuid, notify ? &MMX_NOTIFY : &MMX_WRITE);
    c->AttributeHandle = notify ? NOTIFY_ATTR : WRITE_ATTR;
    c->CharacteristicValueHandle = notify ? NOTIFY_VALUE : WRITE_VALUE;
    c->IsReadable = c->IsNotifiable = notify;
    c->IsWritable = !notify;
}

/* The MMX characteristic that a caller's structure names: WRITE_ATTR, NOTIFY_ATTR or 0 */
static int mmx_characteristic(int device, const BTH_LE_GATT_CHARACTERISTIC *c)
{
    if (device < 0 || !devices[device].mmx || !c) return 0;
    return c->AttributeHandle == WRITE_ATTR || c->AttributeHandle == NOTIFY_ATTR ? c->AttributeHandle : 0;
}

HRESULT BluetoothGATTGetServices(void *handle, uint16_t count, BTH_LE_GATT_SERVICE *buffer, uint16_t *actual, uint32_t flags)
{
    (void)flags;
    int device = handle_device(handle);
    if (device < 0) return HRESULT_FROM_WIN32(ERROR_INVALID_HANDLE);
    if (!actual) return HRESULT_FROM_WIN32(ERROR_INVALID_PARAMETER);
    *actual = 1;
    if (!buffer || count < 1) return HRESULT_FROM_WIN32(ERROR_MORE_DATA);
    set_uuid(&buffer[0].ServiceUuid, devices[device].mmx ? &MMX_SERVICE : &OTHER_SERVICE);
    buffer[0].AttributeHandle = SERVICE_ATTR;
    return S_OK;
}

HRESULT BluetoothGATTGetCharacteristics(void *handle, const BTH_LE_GATT_SERVICE *service, uint16_t count, BTH_LE_GATT_CHARACTERISTIC *buffer, uint16_t *actual, uint32_t flags)
{
    (void)flags;
    int device = handle_device(handle);
    if (device < 0) return HRESULT_FROM_WIN32(ERROR_INVALID_HANDLE);
    if (!actual || (service && service->AttributeHandle != SERVICE_ATTR)) return HRESULT_FROM_WIN32(ERROR_INVALID_PARAMETER);
    *actual = devices[device].mmx ? 2 : 0;
    if (*actual == 0) return HRESULT_FROM_WIN32(ERROR_NOT_FOUND);
    if (!buffer || count < *actual) return HRESULT_FROM_WIN32(ERROR_MORE_DATA);
    fill_characteristic(&buffer[0], 0);
    fill_characteristic(&buffer[1], 1);
    return S_OK;
}

HRESULT BluetoothGATTGetDescriptors(void *handle, const BTH_LE_GATT_CHARACTERISTIC *characteristic, uint16_t count, BTH_LE_GATT_DESCRIPTOR *buffer, uint16_t *actual, uint32_t flags)
{
    (void)flags;
    int device = handle_device(handle);
    if (device < 0) return HRESULT_FROM_WIN32(ERROR_INVALID_HANDLE);
    if (!actual || !characteristic) return HRESULT_FROM_WIN32(ERROR_INVALID_PARAMETER);
    /* Only the notify characteristic has a descriptor: its Client Characteristic Configuration. */
    *actual = mmx_characteristic(device, characteristic) == NOTIFY_ATTR;
    if (*actual == 0) return HRESULT_FROM_WIN32(ERROR_NOT_FOUND);
    if (!buffer || count < 1) return HRESULT_FROM_WIN32(ERROR_MORE_DATA);
    memset(buffer, 0, sizeof(*buffer));
    buffer->ServiceHandle = SERVICE_ATTR;
    buffer->CharacteristicHandle = NOTIFY_ATTR;
    buffer->DescriptorType = 2; /* ClientCharacteristicConfiguration */
    buffer->DescriptorUuid.IsShortUuid = 1;
    buffer->DescriptorUuid.u.ShortUuid = 0x2902;
    buffer->AttributeHandle = CCC_ATTR;
    return S_OK;
}

/* value: DescriptorType at 0, IsSubscribeToNotification and IsSubscribeToIndication at 24 */
HRESULT BluetoothGATTSetDescriptorValue(void *handle, const BTH_LE_GATT_DESCRIPTOR *descriptor, const uint8_t *value, uint32_t flags)
{
    (void)flags;
    int device = handle_device(handle);
    if (device < 0) return HRESULT_FROM_WIN32(ERROR_INVALID_HANDLE);
    if (!descriptor || !value) return HRESULT_FROM_WIN32(ERROR_INVALID_PARAMETER);
    if (!devices[device].mmx || descriptor->AttributeHandle != CCC_ATTR) return HRESULT_FROM_WIN32(ERROR_NOT_FOUND);
    if (*(const int32_t *)value != 2) return HRESULT_FROM_WIN32(ERROR_INVALID_PARAMETER);
    pthread_mutex_lock(&lock);
    devices[device].ccc = value[24] || value[25];
    pthread_mutex_unlock(&lock);
    return S_OK;
}

HRESULT BluetoothGATTRegisterEvent(void *handle, int type, const BLUETOOTH_GATT_VALUE_CHANGED_EVENT_REGISTRATION *parameter, GATT_CALLBACK callback, void *context, void **event_handle, uint32_t flags)
{
    (void)flags;
    int device = handle_device(handle);
    if (device < 0) return HRESULT_FROM_WIN32(ERROR_INVALID_HANDLE);
    if (type != 0 || !parameter || parameter->NumCharacteristics < 1 || !callback || !event_handle) return HRESULT_FROM_WIN32(ERROR_INVALID_PARAMETER);
    if (mmx_characteristic(device, &parameter->Characteristics[0]) != NOTIFY_ATTR) return HRESULT_FROM_WIN32(ERROR_NOT_SUPPORTED);
    registration_t *r = malloc(sizeof(registration_t));
    r->device = device;
    r->callback = callback;
    r->context = context;
    pthread_mutex_lock(&lock);
    r->next = registrations;
    registrations = r;
    pthread_mutex_unlock(&lock);
    *event_handle = r;
    return S_OK;
}

HRESULT BluetoothGATTUnregisterEvent(void *event_handle, uint32_t flags)
{
    (void)flags;
    HRESULT result = HRESULT_FROM_WIN32(ERROR_INVALID_HANDLE);
    pthread_mutex_lock(&lock);
    for (registration_t **r = &registrations; *r; r = &(*r)->next) {
        if (*r == event_handle) {
            registration_t *gone = *r;
            *r = gone->next;
            free(gone);
            result = S_OK;
            break;
        }
    }
    pthread_mutex_unlock(&lock);
    return result;
}

HRESULT BluetoothGATTGetCharacteristicValue(void *handle, const BTH_LE_GATT_CHARACTERISTIC *characteristic, DWORD size, BTH_LE_GATT_CHARACTERISTIC_VALUE *value, uint16_t *required, uint32_t flags)
{
    (void)flags;
    int device = handle_device(handle);
    if (device < 0) return HRESULT_FROM_WIN32(ERROR_INVALID_HANDLE);
    if (mmx_characteristic(device, characteristic) != NOTIFY_ATTR) return HRESULT_FROM_WIN32(ERROR_NOT_SUPPORTED);
    HRESULT result = S_OK;
    pthread_mutex_lock(&lock);
    device_t *d = &devices[device];
    DWORD need = sizeof(uint32_t) + d->value_len;
    if (required) *required = (uint16_t)need;
    if (!value || size < need) {
        result = HRESULT_FROM_WIN32(ERROR_MORE_DATA);
    } else {
        value->DataSize = d->value_len;
        memcpy(value->Data, d->value, d->value_len);
    }
    pthread_mutex_unlock(&lock);
    return result;
}

/* The device's work: the value written comes back as the notify characteristic's value and, while
 * its notifications are switched on, to every callback registered for it, on the caller's thread. */
HRESULT BluetoothGATTSetCharacteristicValue(void *handle, const BTH_LE_GATT_CHARACTERISTIC *characteristic, const BTH_LE_GATT_CHARACTERISTIC_VALUE *value, uint64_t reliable_write_context, uint32_t flags)
{
    (void)reliable_write_context; (void)flags;
    int device = handle_device(handle);
    if (device < 0) return HRESULT_FROM_WIN32(ERROR_INVALID_HANDLE);
    if (mmx_characteristic(device, characteristic) != WRITE_ATTR) return HRESULT_FROM_WIN32(ERROR_NOT_SUPPORTED);
    if (!value || value->DataSize > MAX_VALUE) return HRESULT_FROM_WIN32(ERROR_INVALID_PARAMETER);

    size_t size = sizeof(uint32_t) + value->DataSize;
    BTH_LE_GATT_CHARACTERISTIC_VALUE *copy = malloc(size);
    memcpy(copy, value, size);
    registration_t targets[64];
    int count = 0;
    pthread_mutex_lock(&lock);
    device_t *d = &devices[device];
    d->value_len = value->DataSize;
    memcpy(d->value, value->Data, value->DataSize);
    for (registration_t *r = registrations; r && d->ccc && count < 64; r = r->next)
        if (r->device == device) targets[count++] = *r;
    pthread_mutex_unlock(&lock);

    BLUETOOTH_GATT_VALUE_CHANGED_EVENT event = { NOTIFY_VALUE, size, copy };
    for (int i = 0; i < count; i++)
        targets[i].callback(0, &event, targets[i].context);
    free(copy);
    return S_OK;
}

/* ---- for tests: mark device index's link as lost (DevNodeStatus gets DN_HAS_PROBLEM) or back ---- */

BOOL StandInSetLinkLost(int device, BOOL lost)
{
    pthread_once(&once, load_devices);
    if (device < 0 || device >= device_count) return fail(ERROR_INVALID_PARAMETER);
    pthread_mutex_lock(&lock);
    devices[device].lost = lost;
    pthread_mutex_unlock(&lock);
    return 1;
}
