/*
 * Stand-in for the Windows kernel32 calls that Jalsatro.dll imports, for running under Mono on
 * Linux, where kernel32 does not exist. Jalsatro.dll.config maps kernel32 to this library.
 * Paths follow Windows rules: '\' separates folders (GetFullPathName answers with it) and a
 * leading \\?\ is dropped; run under MONO_IOMAP=all, Mono accepts such paths too.
 *   SetDllDirectory, LoadLibrary            (DynamicDllLoader; ANSI, that is UTF-8 here)
 *   MoveFileW, CopyFileW, GetFileAttributesExW, GetFullPathNameW, CreateFileW,
 *   CreateDirectoryW                        (NativeAccess; UTF-16 strings)
 */
#include <dlfcn.h>
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

typedef uint16_t WCHAR;

int SetDllDirectory(const char *path)
{
    (void)path;
    return 1;
}

void *LoadLibrary(const char *path)
{
    return dlopen(path, RTLD_NOW | RTLD_GLOBAL);
}

/* UTF-16 to UTF-8, with '\' as '/' and without a \\?\ prefix; the caller frees the result. */
static char *to_path(const WCHAR *w)
{
    size_t n = 0, i = 0;
    char *out, *p;
    while (w[n]) n++;
    if (n >= 4 && w[0] == '\\' && w[1] == '\\' && w[2] == '?' && w[3] == '\\') i = 4;
    p = out = malloc(n * 3 + 1);
    for (; i < n; i++) {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && w[i + 1] >= 0xDC00 && w[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        if (c == '\\') c = '/';
        if (c < 0x80) {
            *p++ = c;
        } else if (c < 0x800) {
            *p++ = 0xC0 | c >> 6;
            *p++ = 0x80 | (c & 0x3F);
        } else if (c < 0x10000) {
            *p++ = 0xE0 | c >> 12;
            *p++ = 0x80 | (c >> 6 & 0x3F);
            *p++ = 0x80 | (c & 0x3F);
        } else {
            *p++ = 0xF0 | c >> 18;
            *p++ = 0x80 | (c >> 12 & 0x3F);
            *p++ = 0x80 | (c >> 6 & 0x3F);
            *p++ = 0x80 | (c & 0x3F);
        }
    }
    *p = 0;
    return out;
}

/* UTF-8 to UTF-16 with '/' as '\'; returns the number of units, not counting the terminator. */
static size_t to_wide(const char *s, WCHAR *out)
{
    const unsigned char *p = (const unsigned char *)s;
    size_t n = 0;
    while (*p) {
        uint32_t c = *p++;
        int extra = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= extra ? 0x3F >> extra : 0x7F;
        while (extra-- > 0 && *p) c = c << 6 | (*p++ & 0x3F);
        if (c == '/') c = '\\';
        if (c >= 0x10000) {
            if (out) {
                out[n] = 0xD800 + ((c - 0x10000) >> 10);
                out[n + 1] = 0xDC00 + ((c - 0x10000) & 0x3FF);
            }
            n += 2;
        } else {
            if (out) out[n] = c;
            n++;
        }
    }
    if (out) out[n] = 0;
    return n;
}

static int copy_file(const char *from, const char *to, int fail_if_exists)
{
    char buf[65536];
    ssize_t got;
    int in = open(from, O_RDONLY), out, ok = 1;
    if (in < 0) return 0;
    out = open(to, O_WRONLY | O_CREAT | O_TRUNC | (fail_if_exists ? O_EXCL : 0), 0666);
    if (out < 0) {
        close(in);
        return 0;
    }
    while (ok && (got = read(in, buf, sizeof buf)) > 0) ok = write(out, buf, got) == got;
    ok = ok && got == 0;
    close(in);
    return close(out) == 0 && ok;
}

int CopyFileW(const WCHAR *from, const WCHAR *to, int fail_if_exists)
{
    char *f = to_path(from), *t = to_path(to);
    int ok = copy_file(f, t, fail_if_exists);
    free(f);
    free(t);
    return ok;
}

/* Like Windows, does not replace an existing file; across file systems it copies and deletes. */
int MoveFileW(const WCHAR *from, const WCHAR *to)
{
    char *f = to_path(from), *t = to_path(to);
    int ok = 0;
    if (access(t, F_OK) == 0) errno = EEXIST;
    else if (rename(f, t) == 0) ok = 1;
    else if (errno == EXDEV) ok = copy_file(f, t, 1) && unlink(f) == 0;
    free(f);
    free(t);
    return ok;
}

typedef struct { uint32_t low, high; } FILETIME;

typedef struct {
    uint32_t attributes;
    FILETIME created, accessed, written;
    uint32_t size_high, size_low;
} FILE_ATTRIBUTE_DATA;

static FILETIME file_time(time_t t)
{
    uint64_t ticks = ((uint64_t)t + 11644473600ULL) * 10000000ULL;
    FILETIME ft = {(uint32_t)ticks, (uint32_t)(ticks >> 32)};
    return ft;
}

int GetFileAttributesExW(const WCHAR *name, int level, FILE_ATTRIBUTE_DATA *data)
{
    char *path = to_path(name);
    struct stat st;
    int ok = stat(path, &st) == 0;
    (void)level;
    if (ok) {
        data->attributes = S_ISDIR(st.st_mode) ? 0x10 : 0x80;
        if (access(path, W_OK) != 0) data->attributes |= 0x1;
        data->created = file_time(st.st_ctime);
        data->accessed = file_time(st.st_atime);
        data->written = file_time(st.st_mtime);
        data->size_high = (uint32_t)((uint64_t)st.st_size >> 32);
        data->size_low = (uint32_t)st.st_size;
    }
    free(path);
    return ok;
}

/* Makes the path absolute and resolves "." and ".." without touching the disk. */
uint32_t GetFullPathNameW(const WCHAR *name, uint32_t length, WCHAR *buffer, WCHAR **file_part)
{
    char *path = to_path(name), cwd[4096] = "", *full, *out, *part, *save = NULL;
    size_t needed;
    if (path[0] != '/' && !getcwd(cwd, sizeof cwd)) {
        free(path);
        return 0;
    }
    full = malloc(strlen(cwd) + strlen(path) + 2);
    out = malloc(strlen(cwd) + strlen(path) + 3);
    sprintf(full, "%s/%s", cwd, path);
    out[0] = 0;
    for (part = strtok_r(full, "/", &save); part; part = strtok_r(NULL, "/", &save)) {
        if (!strcmp(part, ".")) continue;
        if (!strcmp(part, "..")) {
            char *last = strrchr(out, '/');
            if (last) *last = 0;
            continue;
        }
        strcat(out, "/");
        strcat(out, part);
    }
    if (!out[0]) strcpy(out, "/");
    needed = to_wide(out, NULL);
    if (file_part) *file_part = NULL;
    if (needed + 1 > length) {
        needed += 1;
    } else {
        to_wide(out, buffer);
    }
    free(path);
    free(full);
    free(out);
    return (uint32_t)needed;
}

intptr_t CreateFileW(const WCHAR *name, uint32_t access_mode, uint32_t share, void *security,
                     uint32_t disposition, uint32_t flags, void *template_file)
{
    static const int create_flags[] = {0, O_CREAT | O_EXCL, O_CREAT | O_TRUNC, 0, O_CREAT, O_TRUNC};
    char *path = to_path(name);
    int reading = access_mode & 0x80000000u, writing = access_mode & 0x40000000u, fd;
    (void)share;
    (void)security;
    (void)flags;
    (void)template_file;
    fd = open(path, (reading && writing ? O_RDWR : writing ? O_WRONLY : O_RDONLY) | (disposition < 6 ? create_flags[disposition] : 0), 0666);
    free(path);
    return fd < 0 ? -1 : fd;
}

/* Also makes missing parent folders: Jalsatro's ExtendedPath.CreateDirectory creates each
 * level in turn by splitting at '\', which finds no levels in a Linux path. */
int CreateDirectoryW(const WCHAR *name, void *security)
{
    char *path = to_path(name), *p;
    int ok;
    (void)security;
    for (p = strchr(path + 1, '/'); p; p = strchr(p + 1, '/')) {
        *p = 0;
        mkdir(path, 0777);
        *p = '/';
    }
    ok = mkdir(path, 0777) == 0;
    free(path);
    return ok;
}
