/* Stand-in for Windows' setupapi.dll and winusb.dll and the USB devices behind them, so that the
   library runs off Windows; it is not part of the library. Built as setupapi.dll.so and
   winusb.dll.so. A device is a file in the folder usb-devices of the working directory, its name
   the device's interface path; deleting the file unplugs the device. */
#define _GNU_SOURCE
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

typedef struct { uint32_t data1; uint16_t data2, data3; uint8_t data4[8]; } GUID;
typedef struct { uint32_t cbSize; GUID interfaceClassGuid; uint32_t flags; uintptr_t reserved; } SP_DEVICE_INTERFACE_DATA;
typedef struct { uint32_t cbSize; char devicePath[1]; } SP_DEVICE_INTERFACE_DETAIL_DATA;
typedef struct { int count; char **paths; } DEVICE_INFO_SET;

/* Keeps the device files whose name holds the GUID, written in braces. */
void *SetupDiGetClassDevs(const GUID *classGuid, const char *enumerator, void *hwndParent, uint32_t flags)
{
    char guid[40];
    const uint8_t *d = classGuid->data4;
    sprintf(guid, "{%08x-%04x-%04x-%02x%02x-%02x%02x%02x%02x%02x%02x}", classGuid->data1, classGuid->data2,
            classGuid->data3, d[0], d[1], d[2], d[3], d[4], d[5], d[6], d[7]);
    DEVICE_INFO_SET *set = calloc(1, sizeof *set);
    DIR *dir = opendir("usb-devices");
    struct dirent *entry;
    while (dir && (entry = readdir(dir)))
    {
        if (strcasestr(entry->d_name, guid))
        {
            set->paths = realloc(set->paths, (set->count + 1) * sizeof *set->paths);
            asprintf(&set->paths[set->count++], "usb-devices/%s", entry->d_name);
        }
    }
    if (dir)
    {
        closedir(dir);
    }
    return set;
}

int SetupDiEnumDeviceInterfaces(DEVICE_INFO_SET *set, void *deviceInfoData, const GUID *guid, uint32_t index, SP_DEVICE_INTERFACE_DATA *data)
{
    if (index >= (uint32_t)set->count || data->cbSize != sizeof *data)
    {
        return 0;
    }
    data->interfaceClassGuid = *guid;
    data->reserved = index;
    return 1;
}

int SetupDiGetDeviceInterfaceDetail(DEVICE_INFO_SET *set, SP_DEVICE_INTERFACE_DATA *data, SP_DEVICE_INTERFACE_DETAIL_DATA *detail,
                                    uint32_t size, uint32_t *requiredSize, void *deviceInfoData)
{
    const char *path = set->paths[data->reserved];
    uint32_t required = sizeof(uint32_t) + strlen(path) + 1;
    if (requiredSize)
    {
        *requiredSize = required;
    }
    if (!detail || size < required || detail->cbSize != sizeof *detail)
    {
        return 0;
    }
    strcpy(detail->devicePath, path);
    return 1;
}

int SetupDiDestroyDeviceInfoList(DEVICE_INFO_SET *set)
{
    for (int i = 0; i < set->count; i++)
    {
        free(set->paths[i]);
    }
    free(set->paths);
    free(set);
    return 1;
}

/* The interface handle is the opened device file's descriptor, plus one so that it is never zero. */
int WinUsb_Initialize(intptr_t deviceHandle, intptr_t *interfaceHandle)
{
    struct stat st;
    if (fstat((int)deviceHandle, &st) != 0 || !S_ISREG(st.st_mode))
    {
        return 0;
    }
    *interfaceHandle = deviceHandle + 1;
    return 1;
}

/* Answers with an 18-byte device descriptor while the device's file still has a link. */
int WinUsb_GetDescriptor(intptr_t interfaceHandle, uint8_t type, uint8_t index, uint16_t languageID, uint8_t *buffer,
                         uint32_t length, uint32_t *transferred)
{
    struct stat st;
    if (type != 1 || length < 18 || fstat((int)(interfaceHandle - 1), &st) != 0 || st.st_nlink == 0)
    {
        return 0;
    }
    memset(buffer, 0, 18);
    buffer[0] = 18;
    buffer[1] = type;
    *transferred = 18;
    return 1;
}
