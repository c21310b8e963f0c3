/*
 * Stand-in for the Windows API on Linux: the types, error codes and helpers shared by the
 * stand-in's kernel32, iphlpapi, advapi32, wintrust and crypt32. Every file is built into one
 * shared library, which the Makefile installs under each DLL's name; EXPORT marks the functions
 * that PortWho's interop imports, and nothing else is visible.
 */
#ifndef WIN32_STANDIN_H
#define WIN32_STANDIN_H

#include <stddef.h>
#include <stdint.h>

#define EXPORT __attribute__((visibility("default")))

typedef uint8_t BYTE;
typedef uint16_t WCHAR;
typedef uint32_t DWORD;
typedef int32_t BOOL;
typedef int32_t LONG;
typedef void *HANDLE;

typedef struct { DWORD dwLowDateTime, dwHighDateTime; } FILETIME;

#define TRUE 1
#define FALSE 0

#define ERROR_SUCCESS 0
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_PATH_NOT_FOUND 3
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_GEN_FAILURE 31
#define ERROR_NOT_SUPPORTED 50
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_INVALID_LEVEL 124
#define ERROR_MORE_DATA 234
#define ERROR_NOT_FOUND 1168

/* The Win32 error closest to an errno value. */
DWORD win32_error(int err);

/* Records error as the last error, where .NET reads it (errno), and returns FALSE. */
BOOL fail(DWORD error);

/* Converts UTF-8 to UTF-16, writing at most cap units including the terminating null; returns the
   units the text needs without it. Ill-formed bytes become U+FFFD. */
size_t utf8_to_utf16(const char *text, WCHAR *out, size_t cap);

/* Converts null-terminated UTF-16 to a newly allocated UTF-8 string, or NULL when out of memory. */
char *utf16_to_utf8(const WCHAR *text);

/* Reads /proc/<pid>/stat: the state letter and fields 4 to count-1 as proc(5) numbers them,
   into fields[4..count-1]. Returns 0, or -1 with errno set. */
int proc_stat(DWORD pid, char *state, unsigned long long *fields, int count);

/* Whether /proc/<pid> exists, that is, whether a process (or zombie) has that id. */
int process_exists(DWORD pid);

#endif
