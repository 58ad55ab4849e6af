/*
 * iomap.c - stand-in for Mono's MONO_IOMAP (Windows path mapping), which Mono 6 no longer honours:
 * preloaded into mono (LD_PRELOAD=libiomap.so), it lets the program's Windows paths reach the files,
 * as MONO_IOMAP=all did: '\' is a directory separator and a leading drive letter ("C:\") is dropped.
 * Only the C library's file calls that Mono, its native System.IO layer and libgdiplus use are mapped.
 */
#define _GNU_SOURCE
#include <dirent.h>
#include <dlfcn.h>
#include <fcntl.h>
#include <limits.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/time.h>
#include <unistd.h>

static const char *map(const char *path, char *buf)
{
    if (path == NULL)
        return path;
    int drive = ((path[0] | 0x20) >= 'a' && (path[0] | 0x20) <= 'z' && path[1] == ':' && (path[2] == '\\' || path[2] == '/'));
    if (!drive && strchr(path, '\\') == NULL)
        return path;
    snprintf(buf, PATH_MAX, "%s", path + (drive ? 2 : 0));
    for (char *c = buf; *c; c++)
        if (*c == '\\')
            *c = '/';
    return buf;
}

#define REAL(name) static __typeof__(name) *real; if (!real) real = (__typeof__(name) *)dlsym(RTLD_NEXT, #name)
#define MAPPED1(ret, name, params, args) \
    ret name params { char b[PATH_MAX]; REAL(name); path = map(path, b); return real args; }

static mode_t open_mode(int flags, va_list ap)
{
    return (flags & (O_CREAT | O_TMPFILE)) ? va_arg(ap, mode_t) : 0;
}

int open(const char *path, int flags, ...)
{
    char b[PATH_MAX]; va_list ap; va_start(ap, flags); mode_t mode = open_mode(flags, ap); va_end(ap);
    REAL(open); return real(map(path, b), flags, mode);
}

int open64(const char *path, int flags, ...)
{
    char b[PATH_MAX]; va_list ap; va_start(ap, flags); mode_t mode = open_mode(flags, ap); va_end(ap);
    REAL(open64); return real(map(path, b), flags, mode);
}

MAPPED1(int, stat, (const char *path, struct stat *st), (path, st))
MAPPED1(int, lstat, (const char *path, struct stat *st), (path, st))
MAPPED1(int, stat64, (const char *path, struct stat64 *st), (path, st))
MAPPED1(int, lstat64, (const char *path, struct stat64 *st), (path, st))
MAPPED1(int, access, (const char *path, int mode), (path, mode))
MAPPED1(int, mkdir, (const char *path, mode_t mode), (path, mode))
MAPPED1(int, rmdir, (const char *path), (path))
MAPPED1(int, unlink, (const char *path), (path))
MAPPED1(int, chmod, (const char *path, mode_t mode), (path, mode))
MAPPED1(int, utimes, (const char *path, const struct timeval times[2]), (path, times))
MAPPED1(DIR *, opendir, (const char *path), (path))
MAPPED1(char *, realpath, (const char *path, char *resolved), (path, resolved))
MAPPED1(FILE *, fopen, (const char *path, const char *mode), (path, mode))
MAPPED1(FILE *, fopen64, (const char *path, const char *mode), (path, mode))

int rename(const char *from, const char *to)
{
    char b1[PATH_MAX], b2[PATH_MAX];
    REAL(rename); return real(map(from, b1), map(to, b2));
}
