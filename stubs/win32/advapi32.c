/*
 * Stand-in for the Windows API on Linux: the advapi32 service functions PortWho imports. The
 * services are the init scripts in /etc/init.d: a script's display name is its
 * "# Short-Description:" header line, else its name, and it runs in process P when /run/<name>.pid
 * holds P and /proc/P exists. Enumeration pages as Windows pages it.
 */
#include "win32.h"

#include <dirent.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define SC_ENUM_PROCESS_INFO 0
#define SERVICE_WIN32_OWN_PROCESS 0x10
#define SERVICE_ACTIVE 1
#define SERVICE_INACTIVE 2
#define SERVICE_STOPPED 1
#define SERVICE_RUNNING 4

typedef struct
{
    DWORD dwServiceType, dwCurrentState, dwControlsAccepted, dwWin32ExitCode, dwServiceSpecificExitCode,
        dwCheckPoint, dwWaitHint, dwProcessId, dwServiceFlags;
} SERVICE_STATUS_PROCESS;

typedef struct
{
    WCHAR *lpServiceName, *lpDisplayName;
    SERVICE_STATUS_PROCESS ServiceStatusProcess;
} ENUM_SERVICE_STATUS_PROCESSW;

typedef struct
{
    char name[256], display[256];
    DWORD pid;
} Service;

/* The one service control manager there is; its handle is this object's address. */
static char manager;

/* Init scripts are the executable regular files; alphasort keeps the order, and so the resume
   handle, stable between calls. */
static int is_script(const struct dirent *entry)
{
    char path[300];
    struct stat info;
    snprintf(path, sizeof path, "/etc/init.d/%s", entry->d_name);
    return entry->d_name[0] != '.' && stat(path, &info) == 0 && S_ISREG(info.st_mode) && (info.st_mode & S_IXUSR);
}

static void describe(Service *service)
{
    char path[300], line[512];
    snprintf(path, sizeof path, "/etc/init.d/%s", service->name);
    strcpy(service->display, service->name);
    FILE *script = fopen(path, "r");
    while (script && fgets(line, sizeof line, script))
    {
        char *text = line + strlen("# Short-Description:");
        if (strncmp(line, "# Short-Description:", strlen("# Short-Description:")) != 0)
            continue;
        text += strspn(text, " \t");
        text[strcspn(text, "\r\n")] = 0;
        if (*text)
            snprintf(service->display, sizeof service->display, "%s", text);
        break;
    }
    if (script)
        fclose(script);

    snprintf(path, sizeof path, "/run/%s.pid", service->name);
    FILE *pidFile = fopen(path, "r");
    long pid = 0;
    if (pidFile && fscanf(pidFile, "%ld", &pid) == 1 && pid > 0 && pid <= UINT32_MAX && process_exists((DWORD)pid))
        service->pid = (DWORD)pid;
    if (pidFile)
        fclose(pidFile);
}

static size_t entry_size(const Service *service)
{
    return sizeof(ENUM_SERVICE_STATUS_PROCESSW)
           + (utf8_to_utf16(service->name, NULL, 0) + utf8_to_utf16(service->display, NULL, 0) + 2) * sizeof(WCHAR);
}

EXPORT HANDLE OpenSCManagerW(const WCHAR *machineName, const WCHAR *databaseName, DWORD desiredAccess)
{
    (void)machineName;
    (void)databaseName;
    (void)desiredAccess;
    return &manager;
}

EXPORT BOOL CloseServiceHandle(HANDLE service)
{
    return service == &manager ? TRUE : fail(ERROR_INVALID_HANDLE);
}

EXPORT BOOL EnumServicesStatusExW(HANDLE scManager, int infoLevel, DWORD serviceType, DWORD serviceState,
                                  BYTE *services, DWORD bufSize, DWORD *bytesNeeded, DWORD *servicesReturned,
                                  DWORD *resumeHandle, const WCHAR *groupName)
{
    if (scManager != &manager)
        return fail(ERROR_INVALID_HANDLE);
    if (infoLevel != SC_ENUM_PROCESS_INFO)
        return fail(ERROR_INVALID_LEVEL);

    struct dirent **scripts;
    int found = scandir("/etc/init.d", &scripts, is_script, alphasort);
    if (found < 0)
        found = 0;
    Service *list = calloc((size_t)found + 1, sizeof(Service));
    DWORD count = 0;
    for (int i = 0; i < found; i++)
    {
        if (list)
        {
            Service *service = &list[count];
            strcpy(service->name, scripts[i]->d_name);
            describe(service);
            /* Each script runs in its own process, and belongs to no load-order group. */
            DWORD state = service->pid ? SERVICE_ACTIVE : SERVICE_INACTIVE;
            if ((serviceType & SERVICE_WIN32_OWN_PROCESS) && (serviceState & state) && (!groupName || !*groupName))
                count++;
        }
        free(scripts[i]);
    }
    if (found > 0)
        free(scripts);
    if (!list)
        return fail(ERROR_NOT_ENOUGH_MEMORY);

    /* Entries fill the buffer from its start and their strings from its end. */
    DWORD index = resumeHandle ? *resumeHandle : 0, returned = 0;
    size_t room = services ? bufSize & ~(DWORD)1 : 0, used = 0;
    ENUM_SERVICE_STATUS_PROCESSW *entries = (ENUM_SERVICE_STATUS_PROCESSW *)services;
    WCHAR *strings = services ? (WCHAR *)(services + room) : NULL;
    for (; index < count && used + entry_size(&list[index]) <= room; index++, returned++)
    {
        Service *service = &list[index];
        ENUM_SERVICE_STATUS_PROCESSW *entry = &entries[returned];
        size_t nameLength = utf8_to_utf16(service->name, NULL, 0) + 1;
        size_t displayLength = utf8_to_utf16(service->display, NULL, 0) + 1;
        used += entry_size(service);
        strings -= nameLength;
        utf8_to_utf16(service->name, strings, nameLength);
        entry->lpServiceName = strings;
        strings -= displayLength;
        utf8_to_utf16(service->display, strings, displayLength);
        entry->lpDisplayName = strings;
        memset(&entry->ServiceStatusProcess, 0, sizeof entry->ServiceStatusProcess);
        entry->ServiceStatusProcess.dwServiceType = SERVICE_WIN32_OWN_PROCESS;
        entry->ServiceStatusProcess.dwCurrentState = service->pid ? SERVICE_RUNNING : SERVICE_STOPPED;
        entry->ServiceStatusProcess.dwProcessId = service->pid;
    }
    *servicesReturned = returned;

    size_t rest = 0;
    for (DWORD i = index; i < count; i++)
        rest += entry_size(&list[i]);
    free(list);
    if (index >= count)
    {
        *bytesNeeded = 0;
        if (resumeHandle)
            *resumeHandle = 0;
        return TRUE;
    }
    /* ERROR_MORE_DATA: the bytes the remaining entries need, and where the next call resumes. */
    *bytesNeeded = (DWORD)rest;
    if (resumeHandle)
        *resumeHandle = index;
    return fail(ERROR_MORE_DATA);
}
