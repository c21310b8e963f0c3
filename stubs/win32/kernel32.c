/*
 * Stand-in for the Windows API on Linux: the kernel32 functions PortWho imports. A process handle
 * is the process id itself, so opening a process allocates nothing and closing it has nothing to
 * free (.NET's SafeProcessHandle on Linux never calls CloseHandle). Times are FILETIMEs: 100 ns
 * units since 1601-01-01 UTC.
 */
#include "win32.h"

#include <errno.h>
#include <limits.h>
#include <stdio.h>
#include <string.h>
#include <sys/wait.h>
#include <time.h>
#include <unistd.h>

#define STILL_ACTIVE 259
#define PROCESS_NAME_NATIVE 1
/* Seconds from 1601-01-01 to 1970-01-01. */
#define EPOCH_DIFFERENCE 11644473600ULL
#define TICKS_PER_SECOND 10000000ULL

/* proc(5)'s /proc/<pid>/stat fields used here. */
#define STAT_UTIME 14
#define STAT_STIME 15
#define STAT_STARTTIME 22
#define STAT_EXIT_CODE 52

static void to_filetime(unsigned long long ticks, FILETIME *time)
{
    time->dwLowDateTime = (DWORD)ticks;
    time->dwHighDateTime = (DWORD)(ticks >> 32);
}

static void clock_filetime(clockid_t clock, FILETIME *time)
{
    struct timespec now;
    clock_gettime(clock, &now);
    to_filetime(((unsigned long long)now.tv_sec + EPOCH_DIFFERENCE) * TICKS_PER_SECOND
                    + (unsigned long long)now.tv_nsec / 100, time);
}

/* The process id a handle names, or 0 for a value no OpenProcess returned. */
static DWORD handle_pid(HANDLE process)
{
    uintptr_t value = (uintptr_t)process;
    return value <= UINT32_MAX ? (DWORD)value : 0;
}

EXPORT void GetSystemTimeAsFileTime(FILETIME *time)
{
    clock_filetime(CLOCK_REALTIME_COARSE, time);
}

EXPORT void GetSystemTimePreciseAsFileTime(FILETIME *time)
{
    clock_filetime(CLOCK_REALTIME, time);
}

EXPORT HANDLE OpenProcess(DWORD desiredAccess, BOOL inheritHandle, DWORD processId)
{
    (void)desiredAccess;
    (void)inheritHandle;
    if (!process_exists(processId))
    {
        fail(ERROR_INVALID_PARAMETER);
        return NULL;
    }
    /* Reading the image link needs the rights Windows' limited query access stands for. */
    char path[32], target[8];
    snprintf(path, sizeof path, "/proc/%u/exe", processId);
    if (readlink(path, target, sizeof target) < 0 && (errno == EACCES || errno == EPERM))
    {
        fail(ERROR_ACCESS_DENIED);
        return NULL;
    }
    return (HANDLE)(uintptr_t)processId;
}

EXPORT BOOL QueryFullProcessImageNameW(HANDLE process, DWORD flags, WCHAR *exeName, DWORD *size)
{
    DWORD pid = handle_pid(process);
    if (!pid)
        return fail(ERROR_INVALID_HANDLE);
    /* Linux has no device paths, so the native form is the same path. */
    if (flags & ~(DWORD)PROCESS_NAME_NATIVE)
        return fail(ERROR_INVALID_PARAMETER);
    char path[32], target[PATH_MAX];
    snprintf(path, sizeof path, "/proc/%u/exe", pid);
    ssize_t length = readlink(path, target, sizeof target - 1);
    if (length < 0)
        return fail(win32_error(errno));
    target[length] = 0;
    size_t needed = utf8_to_utf16(target, NULL, 0);
    if (needed + 1 > *size)
        return fail(ERROR_INSUFFICIENT_BUFFER);
    utf8_to_utf16(target, exeName, *size);
    *size = (DWORD)needed;
    return TRUE;
}

EXPORT BOOL GetExitCodeProcess(HANDLE process, DWORD *exitCode)
{
    DWORD pid = handle_pid(process);
    if (!pid)
        return fail(ERROR_INVALID_HANDLE);
    char state;
    unsigned long long fields[STAT_EXIT_CODE + 1] = {0};
    if (proc_stat(pid, &state, fields, STAT_EXIT_CODE + 1) != 0)
    {
        /* The process is gone and reaped; Linux keeps no exit status for it. */
        *exitCode = 0;
        return TRUE;
    }
    if (state != 'Z' && state != 'X')
    {
        *exitCode = STILL_ACTIVE;
        return TRUE;
    }
    /* A zombie's wait status, read as a shell reports it. */
    int status = (int)fields[STAT_EXIT_CODE];
    *exitCode = WIFSIGNALED(status) ? 128 + (DWORD)WTERMSIG(status) : (DWORD)WEXITSTATUS(status);
    return TRUE;
}

EXPORT BOOL GetProcessTimes(HANDLE process, FILETIME *creationTime, FILETIME *exitTime,
                            FILETIME *kernelTime, FILETIME *userTime)
{
    DWORD pid = handle_pid(process);
    char state;
    unsigned long long fields[STAT_STARTTIME + 1] = {0}, bootTime = 0;
    if (!pid || proc_stat(pid, &state, fields, STAT_STARTTIME + 1) != 0)
        return fail(ERROR_INVALID_HANDLE);

    FILE *stat = fopen("/proc/stat", "r");
    char line[256];
    while (stat && fgets(line, sizeof line, stat) && sscanf(line, "btime %llu", &bootTime) != 1)
    {
    }
    if (stat)
        fclose(stat);
    if (!bootTime)
        return fail(ERROR_GEN_FAILURE);

    /* The start time counts clock ticks since boot. */
    unsigned long long hz = (unsigned long long)sysconf(_SC_CLK_TCK);
    to_filetime((bootTime + EPOCH_DIFFERENCE) * TICKS_PER_SECOND
                    + fields[STAT_STARTTIME] * TICKS_PER_SECOND / hz, creationTime);
    /* Linux records no exit time, so it stays 0 as for a running process. */
    to_filetime(0, exitTime);
    to_filetime(fields[STAT_STIME] * TICKS_PER_SECOND / hz, kernelTime);
    to_filetime(fields[STAT_UTIME] * TICKS_PER_SECOND / hz, userTime);
    return TRUE;
}

EXPORT DWORD QueryDosDeviceW(const WCHAR *deviceName, WCHAR *targetPath, DWORD max)
{
    (void)deviceName;
    (void)targetPath;
    (void)max;
    /* Linux has no drive letters, so no DOS device name exists. */
    fail(ERROR_FILE_NOT_FOUND);
    return 0;
}

EXPORT BOOL SetDefaultDllDirectories(DWORD directoryFlags)
{
    /* Linux's loader has no System32 to restrict to. */
    (void)directoryFlags;
    return TRUE;
}
