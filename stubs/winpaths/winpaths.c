/* Stand-in for Windows path handling, which this Debian Mono (6.8) no longer maps: MONO_IOMAP
 * there covers only some calls. The programs join paths with '\', as Windows does; preloaded
 * (LD_PRELOAD), this library turns '\' into '/' in every path that reaches the C library's file
 * calls, so that a path means under Mono what it means on Windows. Paths without '\' pass as
 * they are. Build: gcc -shared -fPIC -O2 -o winpaths.so winpaths.c -ldl */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <fcntl.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/types.h>
#include <dirent.h>
#include <unistd.h>
#include <utime.h>
#include <sys/time.h>

#define MAP(p, buf) const char *p##_m = map(p, buf)
static const char *map(const char *p, char *buf)
{
    if (p == NULL || strchr(p, '\\') == NULL || strlen(p) >= 4096) return p;
    char *d = buf;
    for (; *p; p++) *d++ = (*p == '\\') ? '/' : *p;
    *d = 0;
    return buf;
}
#define REAL(name) static __typeof__(name) *real; if (!real) real = dlsym(RTLD_NEXT, #name)

#define WRAP1(ret, name, T1) ret name(const char *a, T1 b) { char buf[4096]; REAL(name); return real(map(a, buf), b); }
#define WRAP0(ret, name) ret name(const char *a) { char buf[4096]; REAL(name); return real(map(a, buf)); }
#define WRAP2P(ret, name) ret name(const char *a, const char *b) { char b1[4096], b2[4096]; REAL(name); return real(map(a, b1), map(b, b2)); }
#define WRAPAT(ret, name, T1, T2) ret name(int fd, const char *a, T1 b, T2 c) { char buf[4096]; REAL(name); return real(fd, map(a, buf), b, c); }

int open(const char *a, int flags, ...)
{
    char buf[4096]; mode_t mode = 0; REAL(open);
    if (flags & (O_CREAT | O_TMPFILE)) { va_list ap; va_start(ap, flags); mode = va_arg(ap, mode_t); va_end(ap); }
    return real(map(a, buf), flags, mode);
}
int open64(const char *a, int flags, ...)
{
    char buf[4096]; mode_t mode = 0; REAL(open64);
    if (flags & (O_CREAT | O_TMPFILE)) { va_list ap; va_start(ap, flags); mode = va_arg(ap, mode_t); va_end(ap); }
    return real(map(a, buf), flags, mode);
}
int openat(int fd, const char *a, int flags, ...)
{
    char buf[4096]; mode_t mode = 0; REAL(openat);
    if (flags & (O_CREAT | O_TMPFILE)) { va_list ap; va_start(ap, flags); mode = va_arg(ap, mode_t); va_end(ap); }
    return real(fd, map(a, buf), flags, mode);
}
WRAP1(FILE *, fopen, const char *)
WRAP1(FILE *, fopen64, const char *)
WRAP1(int, creat, mode_t)
WRAP1(int, stat, struct stat *)
WRAP1(int, lstat, struct stat *)
WRAP1(int, stat64, struct stat64 *)
WRAP1(int, lstat64, struct stat64 *)
WRAPAT(int, fstatat, struct stat *, int)
WRAPAT(int, fstatat64, struct stat64 *, int)
WRAP1(int, access, int)
WRAPAT(int, faccessat, int, int)
/* Directory.CreateDirectory finds the parents to create by '/', so a '\' path asks for its
 * last folder alone: create the missing parents too, as CreateDirectory does on Windows. */
int mkdir(const char *a, mode_t m)
{
    char buf[4096]; REAL(mkdir);
    const char *p = map(a, buf);
    int rc = real(p, m);
    if (rc != 0 && p == buf)
    {
        for (char *s = buf + 1; *s; s++)
        {
            if (*s == '/') { *s = 0; real(buf, m); *s = '/'; }
        }
        rc = real(buf, m);
    }
    return rc;
}
WRAP1(int, chmod, mode_t)
WRAP0(int, rmdir)
WRAP0(int, unlink)
WRAP0(int, chdir)
WRAP0(DIR *, opendir)
WRAP2P(int, rename)
WRAP2P(int, link)
WRAP2P(int, symlink)
WRAP1(char *, realpath, char *)
WRAP1(int, utime, const struct utimbuf *)
int utimes(const char *a, const struct timeval t[2]) { char buf[4096]; REAL(utimes); return real(map(a, buf), t); }
WRAP1(int, truncate, off_t)
int unlinkat(int fd, const char *a, int flags) { char buf[4096]; REAL(unlinkat); return real(fd, map(a, buf), flags); }
int mkdirat(int fd, const char *a, mode_t m) { char buf[4096]; REAL(mkdirat); return real(fd, map(a, buf), m); }
int utimensat(int fd, const char *a, const struct timespec t[2], int flags) { char buf[4096]; REAL(utimensat); return real(fd, map(a, buf), t, flags); }
int renameat(int fa, const char *a, int fb, const char *b) { char b1[4096], b2[4096]; REAL(renameat); return real(fa, map(a, b1), fb, map(b, b2)); }
ssize_t readlink(const char *a, char *b, size_t n) { char buf[4096]; REAL(readlink); return real(map(a, buf), b, n); }
int statx(int fd, const char *a, int flags, unsigned int mask, struct statx *s) { char buf[4096]; REAL(statx); return real(fd, map(a, buf), flags, mask, s); }
