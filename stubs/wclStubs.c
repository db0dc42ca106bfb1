/* Stand-in for Windows' registry (advapi32.dll) and configuration manager (cfgmgr32.dll) on other
 * systems. Its store is registry/ in the current directory: the key HKEY_LOCAL_MACHINE\A\B is the
 * folder registry/HKEY_LOCAL_MACHINE/A/B, and a string value is a file in it holding the text. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define ROOT "registry/HKEY_LOCAL_MACHINE/"
#define ENUM_KEY "SYSTEM\\CurrentControlSet\\Enum\\"
#define COMPORT_SUFFIX "#{86e0d1e0-8089-11d0-9ce4-08003e301f73}"

#define HKEY_LOCAL_MACHINE ((intptr_t)(int32_t)0x80000002)
#define ERROR_SUCCESS 0
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_MORE_DATA 234
#define REG_SZ 1

#define CR_SUCCESS 0x00
#define CR_INVALID_DEVNODE 0x05
#define CR_NO_SUCH_DEVNODE 0x0D
#define CR_BUFFER_SMALL 0x1A
#define CR_NO_SUCH_VALUE 0x25
#define CR_NO_SUCH_DEVICE_INTERFACE 0x37
#define DEVPROP_TYPE_STRING 0x12

typedef uint16_t WCHAR;
typedef struct { uint32_t Data1; uint16_t Data2, Data3; uint8_t Data4[8]; } GUID;
typedef struct { GUID fmtid; uint32_t pid; } DEVPROPKEY;

static const GUID GUID_DEVINTERFACE_COMPORT =
    { 0x86e0d1e0, 0x8089, 0x11d0, { 0x9c, 0xe4, 0x08, 0x00, 0x3e, 0x30, 0x1f, 0x73 } };
static const DEVPROPKEY DEVPKEY_Device_FriendlyName =
    { { 0xa45c254e, 0xdf1c, 0x4efd, { 0x80, 0x20, 0x67, 0xd1, 0x46, 0xa8, 0x50, 0xe0 } }, 14 };
static const DEVPROPKEY PKEY_DeviceInterface_Serial_PortName =
    { { 0x4c6bf15c, 0x4c03, 0x4aac, { 0x91, 0xf5, 0x64, 0xc0, 0xf8, 0x52, 0xbc, 0xf4 } }, 2 };

/* The instances found by CM_Locate_DevNodeW; a DEVINST is an index into it, plus one. */
static char **Nodes = NULL;
static uint32_t NodeCount = 0;

static char *JoinPath(const char *Folder, const char *Name)
{
    char *Path = malloc(strlen(Folder) + strlen(Name) + 2);
    sprintf(Path, "%s/%s", Folder, Name);
    return Path;
}

/* The folder of the key HKEY_LOCAL_MACHINE\<Prefix><SubKey>. */
static char *KeyFolder(const char *Prefix, const char *SubKey)
{
    char *Folder = malloc(strlen(ROOT) + strlen(Prefix) + strlen(SubKey) + 1), *c;
    sprintf(Folder, "%s%s%s", ROOT, Prefix, SubKey);
    for (c = Folder; *c; c++) if (*c == '\\') *c = '/';
    return Folder;
}

static int IsFolder(const char *Path)
{
    struct stat st;
    return stat(Path, &st) == 0 && S_ISDIR(st.st_mode);
}

/* The text of the value Name of a key folder and its length in bytes; NULL where it is missing. */
static char *ReadValue(const char *Folder, const char *Name, size_t *Len)
{
    char *Path = JoinPath(Folder, Name), *Text = NULL;
    struct stat st;
    FILE *f;
    if (stat(Path, &st) == 0 && S_ISREG(st.st_mode) && (f = fopen(Path, "rb")) != NULL) {
        Text = malloc(st.st_size + 1);
        *Len = fread(Text, 1, st.st_size, f);
        Text[*Len] = 0;
        fclose(f);
    }
    free(Path);
    return Text;
}

static char *Utf8(const WCHAR *Text)
{
    size_t n = 0, i;
    char *Res, *o;
    while (Text[n]) n++;
    Res = o = malloc(n * 3 + 1);
    for (i = 0; i < n; i++) {
        uint32_t c = Text[i];
        if (c >= 0xD800 && c < 0xDC00 && Text[i + 1] >= 0xDC00 && Text[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (Text[++i] - 0xDC00);
        if (c < 0x80) *o++ = c;
        else if (c < 0x800) { *o++ = 0xC0 | c >> 6; *o++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *o++ = 0xE0 | c >> 12; *o++ = 0x80 | (c >> 6 & 0x3F); *o++ = 0x80 | (c & 0x3F); }
        else { *o++ = 0xF0 | c >> 18; *o++ = 0x80 | (c >> 12 & 0x3F); *o++ = 0x80 | (c >> 6 & 0x3F); *o++ = 0x80 | (c & 0x3F); }
    }
    *o = 0;
    return Res;
}

/* The text in UTF-16 and its length in characters, the null not counted. */
static WCHAR *Utf16(const char *Text, size_t *Count)
{
    const unsigned char *s = (const unsigned char *)Text;
    WCHAR *Res = malloc((strlen(Text) + 1) * sizeof(WCHAR)), *o = Res;
    while (*s) {
        uint32_t c = *s++;
        int More = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (More) c &= 0x3F >> More;
        for (; More && (*s & 0xC0) == 0x80; More--) c = c << 6 | (*s++ & 0x3F);
        if (c >= 0x10000) { c -= 0x10000; *o++ = 0xD800 | c >> 10; *o++ = 0xDC00 | (c & 0x3FF); }
        else *o++ = c;
    }
    *o = 0;
    *Count = o - Res;
    return Res;
}

int32_t RegOpenKeyEx(void *hKey, const char *lpSubKey, uint32_t ulOptions, uint32_t samDesired,
    void **phkResult)
{
    char *Folder;
    *phkResult = NULL;
    if ((intptr_t)hKey != HKEY_LOCAL_MACHINE) return ERROR_INVALID_HANDLE;
    Folder = KeyFolder("", lpSubKey);
    if (!IsFolder(Folder)) {
        free(Folder);
        return ERROR_FILE_NOT_FOUND;
    }
    *phkResult = Folder;
    return ERROR_SUCCESS;
}

int32_t RegQueryValueEx(void *hKey, const char *lpValueName, uint32_t *lpReserved, uint32_t *lpType,
    uint8_t *lpData, uint32_t *lpcbData)
{
    size_t Len;
    char *Text;
    int32_t Res = ERROR_SUCCESS;
    if (!hKey) return ERROR_INVALID_HANDLE;
    if ((Text = ReadValue(hKey, lpValueName, &Len)) == NULL) return ERROR_FILE_NOT_FOUND;
    if (lpType) *lpType = REG_SZ;
    if (lpData && *lpcbData < Len + 1) Res = ERROR_MORE_DATA;
    else if (lpData) memcpy(lpData, Text, Len + 1);
    *lpcbData = Len + 1;
    free(Text);
    return Res;
}

int32_t RegCloseKey(void *hKey)
{
    if (!hKey) return ERROR_INVALID_HANDLE;
    free(hKey);
    return ERROR_SUCCESS;
}

/* A string value of a key folder as a property: UTF-16, its size in bytes with the null. */
static uint32_t StringProperty(const char *Folder, const char *Name, uint32_t *PropertyType,
    uint8_t *PropertyBuffer, uint32_t *PropertyBufferSize)
{
    size_t Len, Count;
    char *Text = ReadValue(Folder, Name, &Len);
    WCHAR *Wide;
    uint32_t Res = CR_SUCCESS, Need;
    if (!Text) return CR_NO_SUCH_VALUE;
    Wide = Utf16(Text, &Count);
    Need = (Count + 1) * sizeof(WCHAR);
    if (*PropertyBufferSize < Need) Res = CR_BUFFER_SMALL;
    else memcpy(PropertyBuffer, Wide, Need);
    *PropertyBufferSize = Need;
    *PropertyType = DEVPROP_TYPE_STRING;
    free(Text);
    free(Wide);
    return Res;
}

/* The path of the device's COM port interface; NULL where it has none. */
static char *InterfacePath(const GUID *InterfaceClassGuid, const WCHAR *pDeviceID)
{
    char *Instance = Utf8(pDeviceID), *Folder = KeyFolder(ENUM_KEY, Instance);
    char *Params = JoinPath(Folder, "Device Parameters"), *Path = NULL, *c;
    if (memcmp(InterfaceClassGuid, &GUID_DEVINTERFACE_COMPORT, sizeof(GUID)) == 0 && IsFolder(Params)) {
        Path = malloc(4 + strlen(Instance) + strlen(COMPORT_SUFFIX) + 1);
        sprintf(Path, "\\\\?\\%s" COMPORT_SUFFIX, Instance);
        for (c = Path + 4; *c; c++) if (*c == '\\') *c = '#';
    }
    free(Instance);
    free(Folder);
    free(Params);
    return Path;
}

uint32_t CM_Locate_DevNodeW(uint32_t *pdnDevInst, const WCHAR *pDeviceID, uint32_t ulFlags)
{
    char *Instance = Utf8(pDeviceID), *Folder = KeyFolder(ENUM_KEY, Instance);
    int Found = IsFolder(Folder);
    uint32_t i;
    free(Folder);
    *pdnDevInst = 0;
    if (!Found) {
        free(Instance);
        return CR_NO_SUCH_DEVNODE;
    }
    for (i = 0; i < NodeCount && strcmp(Nodes[i], Instance) != 0; i++);
    if (i == NodeCount) {
        Nodes = realloc(Nodes, ++NodeCount * sizeof(char *));
        Nodes[i] = Instance;
    }
    else free(Instance);
    *pdnDevInst = i + 1;
    return CR_SUCCESS;
}

uint32_t CM_Get_DevNode_PropertyW(uint32_t dnDevInst, const DEVPROPKEY *PropertyKey,
    uint32_t *PropertyType, uint8_t *PropertyBuffer, uint32_t *PropertyBufferSize, uint32_t ulFlags)
{
    char *Folder;
    uint32_t Res;
    if (dnDevInst == 0 || dnDevInst > NodeCount) return CR_INVALID_DEVNODE;
    if (memcmp(PropertyKey, &DEVPKEY_Device_FriendlyName, sizeof(DEVPROPKEY)) != 0) return CR_NO_SUCH_VALUE;
    Folder = KeyFolder(ENUM_KEY, Nodes[dnDevInst - 1]);
    Res = StringProperty(Folder, "FriendlyName", PropertyType, PropertyBuffer, PropertyBufferSize);
    free(Folder);
    return Res;
}

uint32_t CM_Get_Device_Interface_List_SizeW(uint32_t *pulLen, const GUID *InterfaceClassGuid,
    const WCHAR *pDeviceID, uint32_t ulFlags)
{
    char *Path = InterfacePath(InterfaceClassGuid, pDeviceID);
    size_t Count;
    *pulLen = 0;
    if (Path) {
        free(Utf16(Path, &Count));
        *pulLen = Count + 2;
        free(Path);
    }
    return CR_SUCCESS;
}

uint32_t CM_Get_Device_Interface_ListW(const GUID *InterfaceClassGuid, const WCHAR *pDeviceID,
    WCHAR *Buffer, uint32_t BufferLen, uint32_t ulFlags)
{
    char *Path = InterfacePath(InterfaceClassGuid, pDeviceID);
    size_t Count;
    WCHAR *Wide = Utf16(Path ? Path : "", &Count);
    uint32_t Res = CR_SUCCESS, Need = Path ? Count + 2 : 1;
    if (BufferLen < Need) Res = CR_BUFFER_SMALL;
    else {
        memcpy(Buffer, Wide, (Count + 1) * sizeof(WCHAR));
        Buffer[Need - 1] = 0;
    }
    free(Path);
    free(Wide);
    return Res;
}

uint32_t CM_Get_Device_Interface_PropertyW(const WCHAR *pszDeviceInterface,
    const DEVPROPKEY *PropertyKey, uint32_t *PropertyType, uint8_t *PropertyBuffer,
    uint32_t *PropertyBufferSize, uint32_t ulFlags)
{
    char *Path = Utf8(pszDeviceInterface), *Folder, *Params, *c;
    size_t Len = strlen(Path), SuffixLen = strlen(COMPORT_SUFFIX);
    uint32_t Res = CR_NO_SUCH_DEVICE_INTERFACE;
    if (Len > 4 + SuffixLen && strncmp(Path, "\\\\?\\", 4) == 0
        && strcmp(Path + Len - SuffixLen, COMPORT_SUFFIX) == 0) {
        Path[Len - SuffixLen] = 0;
        for (c = Path + 4; *c; c++) if (*c == '#') *c = '\\';
        Folder = KeyFolder(ENUM_KEY, Path + 4);
        Params = JoinPath(Folder, "Device Parameters");
        if (memcmp(PropertyKey, &PKEY_DeviceInterface_Serial_PortName, sizeof(DEVPROPKEY)) != 0)
            Res = CR_NO_SUCH_VALUE;
        else
            Res = StringProperty(Params, "PortName", PropertyType, PropertyBuffer, PropertyBufferSize);
        free(Folder);
        free(Params);
    }
    free(Path);
    return Res;
}
