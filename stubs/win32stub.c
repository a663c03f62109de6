/*
 * Stand-in, for Linux, for the Windows calls that src/Win32Imports.cs declares (hid.dll,
 * setupapi.dll, kernel32.dll) and for the USB switch box behind them, so that the library runs
 * without Windows or the box. Not the real DLLs and not a real device.
 *
 * The present HID devices are the hardware IDs in SWITCHBOX_STUB_DEVICES, separated by ';'
 * (unset: the box alone; empty: none). While SWITCHBOX_STUB_HELD is set, another process holds
 * the devices and CreateFile refuses them with ERROR_SHARING_VIOLATION. Errors return FALSE
 * (CreateFile: -1) with the Windows error code in errno, which .NET hands back from
 * Marshal.GetLastWin32Error.
 * The box is wired back on itself: its pins read what 0x21 last wrote, and its input switch is
 * what 0x01 last set.
 */
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <ctype.h>

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_SHARING_VIOLATION 32
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_DEVICE_NOT_CONNECTED 1167

#define BOX_ID "HID\\VID_22EA&PID_001E&MI_03"
#define REPORT_SIZE 65
#define MAX_DEVICES 16
#define MAX_ID 200

typedef struct
{
    uint32_t Data1;
    uint16_t Data2;
    uint16_t Data3;
    uint8_t Data4[8];
} GUID;

typedef struct
{
    uint32_t cbSize;
    GUID InterfaceClassGuid;
    uint32_t Flags;
    uintptr_t Reserved;
} SP_DEVICE_INTERFACE_DATA;

typedef struct
{
    uint32_t cbSize;
    GUID ClassGuid;
    uint32_t DevInst;
    uintptr_t Reserved;
} SP_DEVINFO_DATA;

typedef struct
{
    int count;
    char ids[MAX_DEVICES][MAX_ID];
} DEVICE_SET;

static const GUID s_hidGuid = { 0x4d1e55b2, 0xf16f, 0x11cf, { 0x88, 0xcb, 0x00, 0x11, 0x11, 0x00, 0x00, 0x30 } };

/* The box's state, all zero at the start and kept for the life of the process. */
static uint8_t s_pullUpStop, s_inputPort1, s_inputPort2, s_outputPort1, s_outputPort2, s_switch;
static uint8_t s_reply[REPORT_SIZE];

static int fail(int error)
{
    errno = error;
    return 0;
}

/* Reads the present devices from the environment. */
static void read_devices(DEVICE_SET *set)
{
    const char *list = getenv("SWITCHBOX_STUB_DEVICES");
    set->count = 0;
    if (list == NULL)
        list = BOX_ID;
    while (*list != '\0' && set->count < MAX_DEVICES)
    {
        size_t len = strcspn(list, ";");
        if (len > 0 && len < MAX_ID)
        {
            memcpy(set->ids[set->count], list, len);
            set->ids[set->count++][len] = '\0';
        }
        list += len;
        if (*list == ';')
            list++;
    }
}

static int box_present(void)
{
    DEVICE_SET set;
    read_devices(&set);
    for (int i = 0; i < set.count; i++)
    {
        if (strcmp(set.ids[i], BOX_ID) == 0)
            return 1;
    }
    return 0;
}

/* \\?\hid#vid_22ea&pid_001e&mi_03#{4d1e55b2-...}: the hardware ID in lower case, '\' as '#'. */
static void device_path(const char *id, char *path)
{
    char *p = path + strlen(strcpy(path, "\\\\?\\"));
    for (; *id != '\0'; id++)
        *p++ = (*id == '\\') ? '#' : (char)tolower((unsigned char)*id);
    *p = '\0';
    strcat(path, "#{4d1e55b2-f16f-11cf-88cb-001111000030}");
}

void HidD_GetHidGuid(GUID *hidGuid)
{
    *hidGuid = s_hidGuid;
}

void *SetupDiGetClassDevs(const GUID *classGuid, void *enumerator, void *hwndParent, uint32_t flags)
{
    DEVICE_SET *set = malloc(sizeof(DEVICE_SET));
    if (set != NULL)
        read_devices(set);
    return set;
}

int SetupDiDestroyDeviceInfoList(void *deviceInfoSet)
{
    free(deviceInfoSet);
    return 1;
}

int SetupDiEnumDeviceInterfaces(DEVICE_SET *set, void *deviceInfoData, const GUID *interfaceClassGuid, uint32_t index, SP_DEVICE_INTERFACE_DATA *data)
{
    if (index >= (uint32_t)set->count)
        return fail(ERROR_NO_MORE_ITEMS);
    data->InterfaceClassGuid = *interfaceClassGuid;
    data->Reserved = index;
    return 1;
}

int SetupDiEnumDeviceInfo(DEVICE_SET *set, uint32_t index, SP_DEVINFO_DATA *data)
{
    if (index >= (uint32_t)set->count)
        return fail(ERROR_NO_MORE_ITEMS);
    data->ClassGuid = s_hidGuid;
    data->Reserved = index;
    return 1;
}

/* Gives the device's hardware ID as a UTF-16 multi-string. */
int SetupDiGetDeviceRegistryProperty(DEVICE_SET *set, SP_DEVINFO_DATA *data, uint32_t property, uint32_t *regDataType, uint8_t *buffer, uint32_t bufferSize, uint32_t *requiredSize)
{
    if (data->Reserved >= (uintptr_t)set->count)
        return fail(ERROR_INVALID_PARAMETER);
    const char *id = set->ids[data->Reserved];
    uint32_t size = (uint32_t)(strlen(id) + 2) * 2;
    if (requiredSize != NULL)
        *requiredSize = size;
    if (buffer == NULL || bufferSize < size)
        return fail(ERROR_INSUFFICIENT_BUFFER);
    memset(buffer, 0, size);
    for (size_t i = 0; id[i] != '\0'; i++)
        buffer[i * 2] = (uint8_t)id[i];
    *regDataType = 7; /* REG_MULTI_SZ */
    return 1;
}

/* Gives the device path as a UTF-8 string at offset 4. */
int SetupDiGetDeviceInterfaceDetail(DEVICE_SET *set, SP_DEVICE_INTERFACE_DATA *data, uint8_t *detail, uint32_t detailSize, uint32_t *requiredSize, void *deviceInfoData)
{
    char path[MAX_ID + 64];
    if (data->Reserved >= (uintptr_t)set->count)
        return fail(ERROR_INVALID_PARAMETER);
    device_path(set->ids[data->Reserved], path);
    uint32_t size = (uint32_t)(4 + strlen(path) + 1);
    if (requiredSize != NULL)
        *requiredSize = size;
    if (detail == NULL || detailSize < size)
        return fail(ERROR_INSUFFICIENT_BUFFER);
    strcpy((char *)detail + 4, path);
    return 1;
}

intptr_t CreateFile(const char *fileName, uint32_t access, uint32_t shareMode, void *security, uint32_t disposition, uint32_t flags, void *templateFile)
{
    DEVICE_SET set;
    char path[MAX_ID + 64];
    if (getenv("SWITCHBOX_STUB_HELD") != NULL)
    {
        errno = ERROR_SHARING_VIOLATION;
        return -1;
    }
    read_devices(&set);
    for (int i = 0; i < set.count; i++)
    {
        device_path(set.ids[i], path);
        if (strcmp(path, fileName) == 0)
            return open("/dev/null", O_RDWR);
    }
    errno = ERROR_FILE_NOT_FOUND;
    return -1;
}

/* Takes one report (ID 0, then the 64-byte message) and makes the box's reply to it. */
int WriteFile(intptr_t file, const uint8_t *buffer, uint32_t size, uint32_t *written, void *overlapped)
{
    if (!box_present())
        return fail(ERROR_DEVICE_NOT_CONNECTED);
    if (size != REPORT_SIZE)
        return fail(ERROR_INVALID_PARAMETER);
    const uint8_t *message = buffer + 1;
    uint8_t *reply = s_reply + 1;
    memset(s_reply, 0, REPORT_SIZE);
    reply[0] = message[0];
    switch (message[0])
    {
    case 0xF9:
        s_pullUpStop = message[2];
        s_inputPort1 = message[5];
        s_inputPort2 = message[6];
        break;
    case 0xF8:
        reply[2] = s_pullUpStop;
        reply[5] = s_inputPort1;
        reply[6] = s_inputPort2;
        break;
    case 0x21:
        s_outputPort1 = message[2];
        s_outputPort2 = message[4];
        break;
    case 0x20:
        reply[1] = s_outputPort1;
        reply[2] = s_outputPort2;
        break;
    case 0x01:
        s_switch = message[1];
        break;
    case 0x02:
        reply[1] = s_switch;
        break;
    }
    *written = size;
    return 1;
}

/* Gives the reply to the last report written. */
int ReadFile(intptr_t file, uint8_t *buffer, uint32_t size, uint32_t *read, void *overlapped)
{
    if (!box_present())
        return fail(ERROR_DEVICE_NOT_CONNECTED);
    if (size < REPORT_SIZE)
        return fail(ERROR_INSUFFICIENT_BUFFER);
    memcpy(buffer, s_reply, REPORT_SIZE);
    *read = REPORT_SIZE;
    return 1;
}
