/*
 * Stand-in for the Windows DLLs the installer calls (kernel32, advapi32, user32, setupapi,
 * cfgmgr32, wtsapi32), so that its own code runs under Mono on Linux. It is not Windows: the
 * working directory plays C:\Windows, devices.txt there is the device list, a process runs as
 * LocalSystem when it runs as root, and no restart ever happens.
 * Under Mono, CharSet.Auto strings are UTF-8 char* and CharSet.Unicode ones UTF-16; errno is
 * what Marshal.GetLastWin32Error reads, so each function that succeeds sets it to 0.
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/utsname.h>
#include <sys/wait.h>
#include <unistd.h>

typedef uint16_t WCHAR;
typedef int BOOL;

#define IDOK 1
#define IDYES 6
#define IDNO 7
#define MB_YESNO 0x4u
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_NO_TOKEN 1008

static BOOL ok(void) { errno = 0; return 1; }

/* UTF-16 to UTF-8, in a buffer the caller frees. */
static char *utf8(const WCHAR *s)
{
    size_t n = 0;
    while (s && s[n]) n++;
    char *out = malloc(n * 3 + 1), *p = out;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n) c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) *p++ = (char)c;
        else if (c < 0x800) { *p++ = (char)(0xC0 | c >> 6); *p++ = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { *p++ = (char)(0xE0 | c >> 12); *p++ = (char)(0x80 | (c >> 6 & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F)); }
        else { *p++ = (char)(0xF0 | c >> 18); *p++ = (char)(0x80 | (c >> 12 & 0x3F)); *p++ = (char)(0x80 | (c >> 6 & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F)); }
    }
    *p = 0;
    return out;
}

/* ---- kernel32: process, architecture, firmware ---- */

void *GetCurrentProcess(void) { return (void *)(intptr_t)-1; }

BOOL CloseHandle(void *handle) { (void)handle; return ok(); }

static uint16_t native_machine(void)
{
    struct utsname u;
    uname(&u);
    if (strcmp(u.machine, "x86_64") == 0) return 0x8664;
    if (strcmp(u.machine, "aarch64") == 0) return 0xAA64;
    if (u.machine[0] == 'i' && strcmp(u.machine + 2, "86") == 0) return 0x014C;
    return 0;
}

BOOL IsWow64Process2(void *process, uint16_t *processMachine, uint16_t *nativeMachine)
{
    (void)process;
    *processMachine = 0;
    *nativeMachine = native_machine();
    return ok();
}

typedef struct {
    uint16_t wProcessorArchitecture, wReserved;
    uint32_t dwPageSize;
    void *lpMinimumApplicationAddress, *lpMaximumApplicationAddress;
    uintptr_t dwActiveProcessorMask;
    uint32_t dwNumberOfProcessors, dwProcessorType, dwAllocationGranularity;
    uint16_t wProcessorLevel, wProcessorRevision;
} SYSTEM_INFO;

BOOL GetNativeSystemInfo(SYSTEM_INFO *info)
{
    uint16_t m = native_machine();
    memset(info, 0, sizeof *info);
    info->wProcessorArchitecture = m == 0x8664 ? 9 : m == 0xAA64 ? 12 : m == 0x014C ? 0 : 0xFFFF;
    info->dwPageSize = (uint32_t)sysconf(_SC_PAGESIZE);
    info->dwNumberOfProcessors = (uint32_t)sysconf(_SC_NPROCESSORS_ONLN);
    return ok();
}

BOOL Wow64DisableWow64FsRedirection(void **oldValue) { *oldValue = NULL; return ok(); }

BOOL Wow64RevertWow64FsRedirection(void *oldValue) { (void)oldValue; return ok(); }

/* 'RSMB': the raw table from WINAPI_SMBIOS, else the kernel's copy, behind an 8-byte header. */
uint32_t GetSystemFirmwareTable(uint32_t provider, uint32_t id, void *buffer, uint32_t size)
{
    (void)id;
    if (provider != 0x52534D42u) { errno = 1; return 0; }
    const char *path = getenv("WINAPI_SMBIOS");
    FILE *f = fopen(path && *path ? path : "/sys/firmware/dmi/tables/DMI", "rb");
    if (!f) { errno = 2; return 0; }
    unsigned char table[65536];
    size_t length = fread(table, 1, sizeof table, f);
    fclose(f);
    uint32_t needed = (uint32_t)length + 8;
    if (buffer == NULL || size < needed) { errno = 122; return needed; }
    unsigned char *out = buffer;
    memset(out, 0, 8);
    out[1] = 3;
    uint32_t len32 = (uint32_t)length;
    memcpy(out + 4, &len32, 4);
    memcpy(out + 8, table, length);
    errno = 0;
    return needed;
}

/* ---- processes: the control panel is started through these ---- */

typedef struct {
    void *hProcess, *hThread;
    int dwProcessId, dwThreadId;
} PROCESS_INFORMATION;

/* Splits a command line the way Windows programs do: quotes group, 2n backslashes before a quote
 * give n and the quote groups, 2n+1 give n and a literal quote. */
static char **split_command_line(const char *line)
{
    size_t cap = 8, count = 0;
    char **argv = calloc(cap, sizeof *argv);
    const char *p = line;
    for (;;) {
        while (*p == ' ' || *p == '\t') p++;
        if (!*p) break;
        char *arg = malloc(strlen(p) + 1), *o = arg;
        int quoted = 0;
        while (*p && (quoted || (*p != ' ' && *p != '\t'))) {
            size_t slashes = 0;
            while (*p == '\\') { slashes++; p++; }
            if (*p == '"') {
                for (size_t i = 0; i < slashes / 2; i++) *o++ = '\\';
                if (slashes % 2) *o++ = '"'; else quoted = !quoted;
                p++;
            } else {
                for (size_t i = 0; i < slashes; i++) *o++ = '\\';
                if (*p && (quoted || (*p != ' ' && *p != '\t'))) *o++ = *p++;
            }
        }
        *o = 0;
        if (count + 2 > cap) argv = realloc(argv, (cap *= 2) * sizeof *argv);
        argv[count++] = arg;
        argv[count] = NULL;
    }
    return argv;
}

static BOOL start_process(const WCHAR *commandLine, const WCHAR *currentDirectory, PROCESS_INFORMATION *pi)
{
    char *line = utf8(commandLine), *dir = currentDirectory ? utf8(currentDirectory) : NULL;
    char **argv = split_command_line(line);
    memset(pi, 0, sizeof *pi);
    if (!argv[0]) { free(line); free(dir); errno = 2; return 0; }
    fflush(NULL);
    pid_t pid = fork();
    if (pid == 0) {
        if (dir && chdir(dir) != 0) _exit(127);
        execvp(argv[0], argv);
        _exit(127);
    }
    for (char **a = argv; *a; a++) free(*a);
    free(argv); free(line); free(dir);
    if (pid < 0) return 0;
    pi->hProcess = (void *)(intptr_t)pid;
    pi->hThread = (void *)(intptr_t)pid;
    pi->dwProcessId = pi->dwThreadId = pid;
    return ok();
}

BOOL CreateProcessW(const WCHAR *app, const WCHAR *commandLine, void *pa, void *ta, BOOL inherit,
                    uint32_t flags, void *env, const WCHAR *currentDirectory, void *si, PROCESS_INFORMATION *pi)
{
    (void)app; (void)pa; (void)ta; (void)inherit; (void)flags; (void)env; (void)si;
    return start_process(commandLine, currentDirectory, pi);
}

BOOL CreateProcessAsUserW(void *token, const WCHAR *app, const WCHAR *commandLine, void *pa, void *ta, BOOL inherit,
                          uint32_t flags, void *env, const WCHAR *currentDirectory, void *si, PROCESS_INFORMATION *pi)
{
    (void)token; (void)app; (void)pa; (void)ta; (void)inherit; (void)flags; (void)env; (void)si;
    return start_process(commandLine, currentDirectory, pi);
}

uint32_t WaitForSingleObject(void *handle, uint32_t milliseconds)
{
    (void)milliseconds;
    int status;
    waitpid((pid_t)(intptr_t)handle, &status, 0);
    errno = 0;
    return 0;
}

/* ---- wtsapi32: root stands for LocalSystem ---- */

uint32_t WTSGetActiveConsoleSessionId(void) { return 1; }

BOOL WTSQueryUserToken(uint32_t sessionId, void **token)
{
    (void)sessionId;
    *token = NULL;
    if (geteuid() != 0) { errno = ERROR_NO_TOKEN; return 0; }
    *token = (void *)(intptr_t)1;
    return ok();
}

/* ---- user32 and advapi32: the restart prompt ---- */

int MessageBoxW(void *hwnd, const WCHAR *text, const WCHAR *caption, uint32_t type)
{
    (void)hwnd;
    char *c = utf8(caption), *t = utf8(text);
    printf("[%s] %s%s\n", c, t, (type & 0xF) == MB_YESNO ? " (y/n)" : "");
    fflush(stdout);
    free(c); free(t);
    if ((type & 0xF) != MB_YESNO) { errno = 0; return IDOK; }
    char answer[64] = "";
    if (!fgets(answer, sizeof answer, stdin)) answer[0] = 0;
    answer[strcspn(answer, "\r\n")] = 0;
    errno = 0;
    return strcasecmp(answer, "y") == 0 || strcasecmp(answer, "yes") == 0 ? IDYES : IDNO;
}

BOOL OpenProcessToken(void *process, uint32_t access, void **token)
{
    (void)process; (void)access;
    *token = (void *)(intptr_t)1;
    return ok();
}

BOOL LookupPrivilegeValueW(const WCHAR *system, const WCHAR *name, uint32_t luid[2])
{
    (void)system; (void)name;
    luid[0] = 19; luid[1] = 0;
    return ok();
}

BOOL LookupPrivilegeValue(const WCHAR *system, const WCHAR *name, uint32_t luid[2])
{
    return LookupPrivilegeValueW(system, name, luid);
}

BOOL AdjustTokenPrivileges(void *token, BOOL disableAll, void *newState, uint32_t length, void *previous, void *returnLength)
{
    (void)token; (void)disableAll; (void)newState; (void)length; (void)previous; (void)returnLength;
    return ok();
}

BOOL InitiateSystemShutdown(const WCHAR *machine, const WCHAR *message, uint32_t timeout, BOOL force, BOOL reboot)
{
    (void)machine; (void)force;
    char *m = utf8(message);
    printf("[stand-in] %s asked for in %u seconds: %s (nothing is restarted)\n", reboot ? "restart" : "shutdown", timeout, m);
    fflush(stdout);
    free(m);
    return ok();
}

BOOL InitiateSystemShutdownW(const WCHAR *machine, const WCHAR *message, uint32_t timeout, BOOL force, BOOL reboot)
{
    return InitiateSystemShutdown(machine, message, timeout, force, reboot);
}

/* ---- setupapi and cfgmgr32: devices.txt in the working directory is the device list ---- */

typedef struct {
    size_t count;
    char **ids;
} DEVICE_LIST;

typedef struct {
    uint32_t cbSize;
    unsigned char ClassGuid[16];
    uint32_t DevInst;
    void *Reserved;
} SP_DEVINFO_DATA;

void *SetupDiGetClassDevs(void *classGuid, const char *enumerator, void *hwnd, uint32_t flags)
{
    (void)classGuid; (void)enumerator; (void)hwnd; (void)flags;
    DEVICE_LIST *list = calloc(1, sizeof *list);
    FILE *f = fopen("devices.txt", "r");
    char line[1024];
    while (f && fgets(line, sizeof line, f)) {
        line[strcspn(line, "\r\n")] = 0;
        if (!line[0]) continue;
        list->ids = realloc(list->ids, (list->count + 1) * sizeof *list->ids);
        list->ids[list->count++] = strdup(line);
    }
    if (f) fclose(f);
    errno = 0;
    return list;
}

BOOL SetupDiEnumDeviceInfo(void *set, uint32_t index, SP_DEVINFO_DATA *data)
{
    DEVICE_LIST *list = set;
    if (index >= list->count) { errno = ERROR_NO_MORE_ITEMS; return 0; }
    data->DevInst = index + 1;
    return ok();
}

BOOL SetupDiGetDeviceInstanceId(void *set, SP_DEVINFO_DATA *data, char *id, int size, int *required)
{
    DEVICE_LIST *list = set;
    if (data->DevInst == 0 || data->DevInst > list->count) { errno = 13; return 0; }
    const char *s = list->ids[data->DevInst - 1];
    *required = (int)strlen(s) + 1;
    if (*required > size) { errno = 122; return 0; }
    memcpy(id, s, (size_t)*required);
    return ok();
}

BOOL SetupDiDestroyDeviceInfoList(void *set)
{
    DEVICE_LIST *list = set;
    for (size_t i = 0; i < list->count; i++) free(list->ids[i]);
    free(list->ids);
    free(list);
    return ok();
}

int CM_Locate_DevNode(uint32_t *devInst, const char *deviceId, uint32_t flags)
{
    (void)deviceId; (void)flags;
    *devInst = 0;
    return 0;
}

int CM_Reenumerate_DevNode(uint32_t devInst, uint32_t flags)
{
    (void)devInst; (void)flags;
    return 0;
}
