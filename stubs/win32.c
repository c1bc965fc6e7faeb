/*
 * Stand-in for Windows: the Win32 functions that the suite imports, for running it under Mono.
 * The App.config dllmaps point kernel32, user32, advapi32, wtsapi32 and powrprof here.
 * The registry is the one Mono keeps in files: $MONO_REGISTRY_PATH (else /etc/mono/registry),
 * LocalMachine/<key folders in lower case>/values.xml. Windows are Mono's own, so the window
 * calls find no Win32 window, as on a desktop without one, except the shell's desktop chain;
 * PostMessage posts to a Mono window as Mono's Windows Forms does, through the X server.
 */
#include <ctype.h>
#include <limits.h>
#include <malloc.h>
#include <poll.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/inotify.h>
#include <sys/stat.h>
#include <sys/wait.h>
#include <unistd.h>
#include <X11/Xlib.h>

typedef int BOOL;
typedef uint32_t DWORD;
typedef void *HANDLE;

#define INFINITE 0xFFFFFFFFu
#define WAIT_TIMEOUT 0x102
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define HKEY_LOCAL_MACHINE ((intptr_t)(int32_t)0x80000002)

/* kernel32 */

int MulDiv(int number, int numerator, int denominator)
{
    if (denominator == 0)
        return -1;
    long long product = (long long)number * numerator;
    long long divisor = llabs(denominator);
    long long result = (llabs(product) + divisor / 2) / divisor;  /* rounds half away from zero */
    if ((product < 0) != (denominator < 0))
        result = -result;
    return (result > INT_MAX || result < INT_MIN) ? -1 : (int)result;
}

/* The desktop of this machine is session 1, and it is the console's. */
DWORD WTSGetActiveConsoleSessionId(void) { return 1; }

BOOL ProcessIdToSessionId(DWORD pid, DWORD *session)
{
    *session = 1;
    return kill((pid_t)pid, 0) == 0;
}

/* -1 and -1 trim the working set: here, the C heap gives back what it can. */
BOOL SetProcessWorkingSetSize(HANDLE process, intptr_t minimum, intptr_t maximum)
{
    if (minimum == -1 && maximum == -1)
        malloc_trim(0);
    return 1;
}

/* Process handles are process ids; tokens need no closing. */
BOOL CloseHandle(HANDLE handle) { return 1; }

DWORD WaitForSingleObject(HANDLE process, DWORD milliseconds)
{
    int status;
    if (waitpid((pid_t)(intptr_t)process, &status, milliseconds == INFINITE ? 0 : WNOHANG) == 0)
        return WAIT_TIMEOUT;
    return 0;
}

HANDLE LocalFree(HANDLE memory)
{
    free(memory);
    return NULL;
}

/* Reads a value of a key under HKEY_LOCAL_MACHINE from Mono's values.xml; 0 if absent. */
static void key_folder(const char *key, char *folder, size_t size)
{
    const char *root = getenv("MONO_REGISTRY_PATH");
    int n = snprintf(folder, size, "%s/LocalMachine/", root ? root : "/etc/mono/registry");
    for (; *key && n < (int)size - 1; key++)
        folder[n++] = *key == '\\' ? '/' : tolower((unsigned char)*key);
    folder[n] = 0;
}

static int reg_read(const char *key, const char *name, char *value, size_t size)
{
    char path[PATH_MAX], pattern[256], text[8192];
    key_folder(key, path, sizeof path - 12);
    strcat(path, "/values.xml");
    FILE *file = fopen(path, "r");
    if (!file)
        return 0;
    size_t length = fread(text, 1, sizeof text - 1, file);
    fclose(file);
    text[length] = 0;
    snprintf(pattern, sizeof pattern, "name=\"%s\"", name);
    char *start = strstr(text, pattern);
    if (!start || !(start = strchr(start, '>')))
        return 0;
    length = strcspn(++start, "<");
    if (length >= size)
        return 0;
    memcpy(value, start, length);
    value[length] = 0;
    return 1;
}

typedef struct
{
    uint8_t ACLineStatus, BatteryFlag, BatteryLifePercent, SystemStatusFlag;
    DWORD BatteryLifeTime, BatteryFullLifeTime;
} SYSTEM_POWER_STATUS;

/* ACLineStatus comes from HKLM\SYSTEM\CurrentControlSet\Control\Power; 255 is unknown. */
BOOL GetSystemPowerStatus(SYSTEM_POWER_STATUS *status)
{
    char value[16];
    memset(status, 0, sizeof *status);
    status->ACLineStatus = reg_read("SYSTEM\\CurrentControlSet\\Control\\Power", "ACLineStatus", value, sizeof value)
        ? (uint8_t)atoi(value) : 255;
    status->BatteryFlag = 255;
    status->BatteryLifePercent = 255;
    status->BatteryLifeTime = status->BatteryFullLifeTime = 0xFFFFFFFF;
    return 1;
}

/* powrprof */

DWORD PowerGetActiveScheme(HANDLE userRootPowerKey, uint8_t **activePolicyGuid)
{
    char text[64];
    unsigned int d1, d2, d3, d4[8];
    if (!reg_read("SYSTEM\\CurrentControlSet\\Control\\Power\\User\\PowerSchemes", "ActivePowerScheme", text, sizeof text) ||
        sscanf(text, "%8x-%4x-%4x-%2x%2x-%2x%2x%2x%2x%2x%2x", &d1, &d2, &d3,
               &d4[0], &d4[1], &d4[2], &d4[3], &d4[4], &d4[5], &d4[6], &d4[7]) != 11)
        return ERROR_FILE_NOT_FOUND;
    uint8_t *guid = malloc(16);
    uint32_t data1 = d1;
    uint16_t data2 = d2, data3 = d3;
    memcpy(guid, &data1, 4);
    memcpy(guid + 4, &data2, 2);
    memcpy(guid + 6, &data3, 2);
    for (int i = 0; i < 8; i++)
        guid[8 + i] = (uint8_t)d4[i];
    *activePolicyGuid = guid;
    return 0;
}

/* wtsapi32 and advapi32: starting a process as the console user, who is the user running this. */

BOOL WTSQueryUserToken(DWORD session, HANDLE *token)
{
    *token = (HANDLE)(intptr_t)(getuid() + 1);
    return session == 1;
}

typedef struct
{
    HANDLE hProcess, hThread;
    DWORD dwProcessId, dwThreadId;
} PROCESS_INFORMATION;

/* The first word of the command line (quoted or not) is the program, backslashes read as slashes;
   a .exe runs through mono. The other words are its arguments. */
BOOL CreateProcessAsUser(HANDLE token, const char *application, const char *commandLine, void *processAttributes,
                         void *threadAttributes, BOOL inheritHandles, DWORD creationFlags, void *environment,
                         const char *currentDirectory, void *startupInfo, PROCESS_INFORMATION *information)
{
    char *line = strdup(commandLine), *argv[64], *cursor = line, *directory = NULL;
    int argc = 0;
    for (char *c = line; *c; c++)
        if (*c == '\\')
            *c = '/';
    argv[argc++] = "mono";
    while (*cursor && argc < 63)
    {
        while (*cursor == ' ')
            cursor++;
        if (!*cursor)
            break;
        char end = *cursor == '"' ? '"' : ' ';
        argv[argc++] = cursor + (end == '"');
        cursor = strchr(cursor + 1, end);
        if (!cursor)
            break;
        *cursor++ = 0;
    }
    argv[argc] = NULL;
    size_t length = argc > 1 ? strlen(argv[1]) : 0;
    int managed = length > 4 && strcasecmp(argv[1] + length - 4, ".exe") == 0;
    if (currentDirectory)
        for (directory = strdup(currentDirectory), cursor = directory; *cursor; cursor++)
            if (*cursor == '\\')
                *cursor = '/';
    pid_t pid = argc > 1 ? fork() : -1;
    if (pid == 0)
    {
        if (directory && chdir(directory) != 0)
            _exit(127);
        execvp(argv[managed ? 0 : 1], argv + (managed ? 0 : 1));
        _exit(127);
    }
    free(line);
    free(directory);
    if (pid < 0)
        return 0;
    information->hProcess = information->hThread = (HANDLE)(intptr_t)pid;
    information->dwProcessId = information->dwThreadId = (DWORD)pid;
    return 1;
}

/* A key handle is its folder; closing it ends a notification that waits on it. */
typedef struct
{
    char folder[PATH_MAX];
    volatile int closed;
} KEY;

long RegOpenKeyEx(intptr_t key, const char *subKey, DWORD options, DWORD desired, KEY **result)
{
    struct stat info;
    KEY *handle = calloc(1, sizeof(KEY));
    key_folder(subKey, handle->folder, sizeof handle->folder);
    if (key != HKEY_LOCAL_MACHINE || stat(handle->folder, &info) != 0)
    {
        free(handle);
        return ERROR_FILE_NOT_FOUND;
    }
    *result = handle;
    return 0;
}

long RegCloseKey(KEY *key)
{
    key->closed = 1;  /* left allocated: a notification may still be reading it */
    return 0;
}

/* Synchronous only: returns 0 when the key's values or subkeys change. */
long RegNotifyChangeKeyValue(KEY *key, BOOL watchSubtree, DWORD filter, HANDLE event, BOOL asynchronous)
{
    int fd = inotify_init1(IN_CLOEXEC);
    long result = ERROR_INVALID_HANDLE;
    if (fd < 0)
        return result;
    if (inotify_add_watch(fd, key->folder, IN_CLOSE_WRITE | IN_MOVED_TO | IN_CREATE | IN_DELETE) >= 0)
    {
        struct pollfd waiting = {fd, POLLIN, 0};
        while (!key->closed)
            if (poll(&waiting, 1, 200) > 0)
            {
                result = 0;
                break;
            }
    }
    close(fd);
    return result;
}

/* user32 */

static const char *registered[256];
static int registeredCount;

/* One id from 0xC000 up per name, for the life of the process. */
unsigned int RegisterWindowMessage(const char *name)
{
    for (int i = 0; i < registeredCount; i++)
        if (strcasecmp(registered[i], name) == 0)
            return 0xC000 + i;
    if (registeredCount == 256)
        return 0;
    registered[registeredCount] = strdup(name);
    return 0xC000 + registeredCount++;
}

/* Mono's Windows Forms reads a client message of type _SWF_PostMessageAtom as a posted message. */
BOOL PostMessage(HANDLE window, unsigned int message, intptr_t wParam, intptr_t lParam)
{
    Display *display = window ? XOpenDisplay(NULL) : NULL;
    if (!display)
        return 0;
    XEvent event;
    memset(&event, 0, sizeof event);
    event.xclient.type = ClientMessage;
    event.xclient.window = (Window)window;
    event.xclient.message_type = XInternAtom(display, "_SWF_PostMessageAtom", False);
    event.xclient.format = 32;
    event.xclient.data.l[0] = (long)window;
    event.xclient.data.l[1] = message;
    event.xclient.data.l[2] = wParam;
    event.xclient.data.l[3] = lParam;
    BOOL sent = XSendEvent(display, (Window)window, False, NoEventMask, &event) != 0;
    XCloseDisplay(display);
    return sent;
}
HANDLE FindWindow(const char *className, const char *windowName) { return NULL; }
BOOL ShowWindowAsync(HANDLE window, int command) { return 0; }
BOOL SetForegroundWindow(HANDLE window) { return 0; }
int SetWindowPos(int window, int insertAfter, int x, int y, int cx, int cy, int flags) { return 0; }
HANDLE SetFocus(HANDLE window) { return NULL; }
HANDLE GetForegroundWindow(void) { return NULL; }
DWORD GetWindowThreadProcessId(HANDLE window, int processId) { return 0; }
BOOL AttachThreadInput(DWORD attach, DWORD attachTo, BOOL doAttach) { return 0; }

/* The shell's desktop: desktop > Progman "Program Manager" > SHELLDLL_DefView > SysListView32. */
static const struct
{
    intptr_t handle, parent;
    const char *className, *title;
} shellWindows[] = {
    {0x10020, 0x10010, "Progman", "Program Manager"},
    {0x10030, 0x10020, "SHELLDLL_DefView", ""},
    {0x10040, 0x10030, "SysListView32", "FolderView"},
};

HANDLE GetDesktopWindow(void) { return (HANDLE)0x10010; }

HANDLE FindWindowEx(HANDLE parent, HANDLE after, const char *className, const char *title)
{
    for (size_t i = 0; i < sizeof shellWindows / sizeof shellWindows[0]; i++)
        if (shellWindows[i].parent == (intptr_t)parent && shellWindows[i].handle > (intptr_t)after &&
            (!className || strcmp(className, shellWindows[i].className) == 0) &&
            (!title || strcmp(title, shellWindows[i].title) == 0))
            return (HANDLE)shellWindows[i].handle;
    return NULL;
}
