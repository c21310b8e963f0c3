/*
 * Stand-in for the Windows API on Linux: helpers shared by the stand-in's DLLs (error codes,
 * UTF-8 and UTF-16 text, /proc/<pid>/stat).
 */
#include "win32.h"

#include <errno.h>
#include <fcntl.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

DWORD win32_error(int err)
{
    switch (err)
    {
    case ENOENT: return ERROR_FILE_NOT_FOUND;
    case ENOTDIR: return ERROR_PATH_NOT_FOUND;
    case EACCES: case EPERM: case EISDIR: return ERROR_ACCESS_DENIED;
    case ENOMEM: return ERROR_NOT_ENOUGH_MEMORY;
    default: return ERROR_GEN_FAILURE;
    }
}

BOOL fail(DWORD error)
{
    errno = (int)error;
    return FALSE;
}

size_t utf8_to_utf16(const char *text, WCHAR *out, size_t cap)
{
    const unsigned char *s = (const unsigned char *)text;
    size_t n = 0;
    while (*s)
    {
        uint32_t c = *s++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (c >= 0x80 && more == 0)
            c = 0xFFFD; /* a stray continuation byte */
        else if (more)
        {
            c &= 0x3F >> more;
            for (; more && (*s & 0xC0) == 0x80; more--)
                c = c << 6 | (*s++ & 0x3F);
            if (more || c > 0x10FFFF)
                c = 0xFFFD;
        }
        if (c >= 0x10000)
        {
            if (n + 2 < cap)
            {
                out[n] = (WCHAR)(0xD800 | (c - 0x10000) >> 10);
                out[n + 1] = (WCHAR)(0xDC00 | (c & 0x3FF));
            }
            n += 2;
        }
        else
        {
            if (n + 1 < cap)
                out[n] = (WCHAR)c;
            n++;
        }
    }
    if (cap)
        out[n < cap ? n : cap - 1] = 0;
    return n;
}

char *utf16_to_utf8(const WCHAR *text)
{
    size_t length = 0;
    while (text[length])
        length++;
    char *out = malloc(length * 3 + 1), *p = out;
    if (!out)
        return NULL;
    for (size_t i = 0; i < length; i++)
    {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && text[i + 1] >= 0xDC00 && text[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        if (c < 0x80)
            *p++ = (char)c;
        else if (c < 0x800)
            *p++ = (char)(0xC0 | c >> 6), *p++ = (char)(0x80 | (c & 0x3F));
        else if (c < 0x10000)
            *p++ = (char)(0xE0 | c >> 12), *p++ = (char)(0x80 | (c >> 6 & 0x3F)), *p++ = (char)(0x80 | (c & 0x3F));
        else
            *p++ = (char)(0xF0 | c >> 18), *p++ = (char)(0x80 | (c >> 12 & 0x3F)),
            *p++ = (char)(0x80 | (c >> 6 & 0x3F)), *p++ = (char)(0x80 | (c & 0x3F));
    }
    *p = 0;
    return out;
}

int proc_stat(DWORD pid, char *state, unsigned long long *fields, int count)
{
    char path[32], buffer[1024];
    snprintf(path, sizeof path, "/proc/%u/stat", pid);
    int fd = open(path, O_RDONLY);
    if (fd < 0)
        return -1;
    ssize_t length = read(fd, buffer, sizeof buffer - 1);
    int saved = errno;
    close(fd);
    if (length < 0)
    {
        errno = saved;
        return -1;
    }
    buffer[length] = 0;
    /* The command name in parentheses may itself hold ") ", so the fields follow the last ')'. */
    char *p = strrchr(buffer, ')');
    if (!p || p[1] != ' ')
    {
        errno = EINVAL;
        return -1;
    }
    p += 2;
    *state = *p++;
    for (int i = 4; i < count; i++)
        fields[i] = strtoull(p, &p, 10);
    return 0;
}

int process_exists(DWORD pid)
{
    char path[32];
    snprintf(path, sizeof path, "/proc/%u", pid);
    return pid != 0 && access(path, F_OK) == 0;
}
