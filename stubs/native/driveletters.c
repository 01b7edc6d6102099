/*
 * Stand-in for Windows' drive letters, loaded with LD_PRELOAD.
 *
 * Mono builds DriveInfo.GetDrives() from /proc/self/mountinfo and takes each drive's type and
 * sizes from statfs/statvfs of the drive's name. This library rewrites what a process reads
 * from its own mountinfo: the line of the root "/" gets the mount point "C:\" (written "C:\134",
 * the file's octal escape for a backslash) and every other mount that Mono would list as a fixed
 * or removable drive gets "D:\", "E:\", ... in mountinfo order (one letter per mount point).
 * All other lines are passed on byte for byte, so readers such as the dotnet host still find
 * their cgroup mounts. statfs/statvfs (and stat, for DriveInfo.IsReady) of a name "X:\..." with
 * an assigned letter go to that mount point instead.
 */
#define _GNU_SOURCE
#include <ctype.h>
#include <dlfcn.h>
#include <errno.h>
#include <fcntl.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>
#include <sys/stat.h>
#include <sys/statfs.h>
#include <sys/statvfs.h>
#include <sys/syscall.h>
#include <sys/types.h>
#include <unistd.h>

#define MAX_LETTERS 24 /* C: .. Z: */

/* statfs f_type values Mono reports as fixed or removable disks. */
static const unsigned long disk_types[] = {
    0xEF53,     /* ext2/3/4 */
    0x58465342, /* xfs */
    0x9123683E, /* btrfs */
    0xF2F52010, /* f2fs */
    0x3153464A, /* jfs */
    0x52654973, /* reiserfs */
    0x5346544E, /* ntfs */
    0x7366746E, /* ntfs3 */
    0x2FC12FC1, /* zfs */
    0xCA451A4E, /* bcachefs */
    0x3434,     /* nilfs */
    0x4244,     /* hfs */
    0x482B,     /* hfs+ */
    0x4D44,     /* msdos/vfat */
    0x2011BAB0, /* exfat */
};

struct letters {
    int count;
    char *mount[MAX_LETTERS]; /* decoded mount point of C:, D:, ... */
};

/* ---- the real functions ------------------------------------------------------------------ */

#define REAL(name) \
    static __typeof__(name) *real_fn = NULL; \
    if (!real_fn) real_fn = (__typeof__(name) *)dlsym(RTLD_NEXT, #name); \
    if (!real_fn) { errno = ENOSYS; return -1; }

static int raw_statfs(const char *path, struct statfs *buf)
{
    return (int)syscall(SYS_statfs, path, buf);
}

static int is_disk_type(unsigned long t)
{
    size_t i;
    for (i = 0; i < sizeof disk_types / sizeof disk_types[0]; i++)
        if ((unsigned long)(unsigned int)t == disk_types[i])
            return 1;
    return 0;
}

/* ---- reading and rewriting mountinfo ----------------------------------------------------- */

/* Reads the real file whole; returns a malloc'd, NUL-terminated buffer or NULL. */
static char *read_real(const char *path, size_t *len)
{
    int fd = (int)syscall(SYS_openat, AT_FDCWD, path, O_RDONLY | O_CLOEXEC);
    size_t cap = 65536, n = 0;
    char *buf;
    if (fd < 0)
        return NULL;
    buf = malloc(cap + 1);
    while (buf) {
        ssize_t r;
        if (n == cap) {
            char *nb = realloc(buf, cap * 2 + 1);
            if (!nb) { free(buf); buf = NULL; break; }
            buf = nb;
            cap *= 2;
        }
        r = read(fd, buf + n, cap - n);
        if (r < 0 && errno == EINTR)
            continue;
        if (r <= 0)
            break;
        n += (size_t)r;
    }
    close(fd);
    if (buf) {
        buf[n] = 0;
        *len = n;
    }
    return buf;
}

/* Decodes mountinfo's octal escapes (\040 and the like). */
static char *decode(const char *s, size_t n)
{
    char *out = malloc(n + 1), *o = out;
    size_t i;
    if (!out)
        return NULL;
    for (i = 0; i < n; i++) {
        if (s[i] == '\\' && i + 3 < n && s[i + 1] >= '0' && s[i + 1] <= '3' &&
            s[i + 2] >= '0' && s[i + 2] <= '7' && s[i + 3] >= '0' && s[i + 3] <= '7') {
            *o++ = (char)(((s[i + 1] - '0') << 6) | ((s[i + 2] - '0') << 3) | (s[i + 3] - '0'));
            i += 3;
        } else {
            *o++ = s[i];
        }
    }
    *o = 0;
    return out;
}

struct line {
    const char *mp;      /* mount point field (escaped) */
    size_t mp_len;
    const char *fstype;  /* after " - " */
    size_t fstype_len;
    const char *source;
    size_t source_len;
};

/* Splits one mountinfo line (without its newline); returns 0 if it does not look like one. */
static int parse_line(const char *s, size_t n, struct line *l)
{
    const char *f[64];
    size_t fl[64];
    int nf = 0, i, dash = -1;
    size_t p = 0;
    while (p < n && nf < 64) {
        size_t b;
        while (p < n && s[p] == ' ')
            p++;
        if (p >= n)
            break;
        b = p;
        while (p < n && s[p] != ' ')
            p++;
        f[nf] = s + b;
        fl[nf] = p - b;
        nf++;
    }
    for (i = 6; i < nf; i++)
        if (fl[i] == 1 && f[i][0] == '-') { dash = i; break; }
    if (nf < 5 || dash < 0 || dash + 2 >= nf)
        return 0;
    l->mp = f[4];
    l->mp_len = fl[4];
    l->fstype = f[dash + 1];
    l->fstype_len = fl[dash + 1];
    l->source = f[dash + 2];
    l->source_len = fl[dash + 2];
    return 1;
}

static int field_is(const char *s, size_t n, const char *word)
{
    return strlen(word) == n && memcmp(s, word, n) == 0;
}

/* Whether Mono lists this mount at all (it skips tmpfs, proc, cgroup and the like). */
static int mono_lists(const struct line *l)
{
    if (l->source_len > 0 && l->source[0] == '/')
        return 1;
    if (field_is(l->fstype, l->fstype_len, "overlay") || field_is(l->fstype, l->fstype_len, "aufs") ||
        field_is(l->fstype, l->fstype_len, "nfs") || field_is(l->fstype, l->fstype_len, "nfs4"))
        return 1;
    if (l->fstype_len > 5 && memcmp(l->fstype, "fuse.", 5) == 0 &&
        !field_is(l->fstype, l->fstype_len, "fuse.gvfs-fuse-daemon"))
        return 1;
    return 0;
}

static int find_letter(const struct letters *t, const char *mp)
{
    int i;
    for (i = 0; i < t->count; i++)
        if (t->mount[i] && strcmp(t->mount[i], mp) == 0)
            return i;
    return -1;
}

/*
 * Gives each line's letter index (0 = C:) or -1, filling the table. "/" is always C:; the
 * others follow in file order.
 */
static int letter_for(struct letters *t, const struct line *l)
{
    char *mp = decode(l->mp, l->mp_len);
    struct statfs sf;
    int idx;
    if (!mp)
        return -1;
    if (t->count == 0) {
        t->mount[0] = strdup("/");
        t->count = 1;
    }
    if (strcmp(mp, "/") == 0) {
        free(mp);
        return 0;
    }
    idx = find_letter(t, mp);
    if (idx >= 0) {
        free(mp);
        return idx;
    }
    if (!mono_lists(l) || t->count >= MAX_LETTERS || raw_statfs(mp, &sf) != 0 ||
        !is_disk_type((unsigned long)sf.f_type)) {
        free(mp);
        return -1;
    }
    t->mount[t->count] = mp;
    return t->count++;
}

static void free_letters(struct letters *t)
{
    int i;
    for (i = 0; i < t->count; i++)
        free(t->mount[i]);
    t->count = 0;
}

/*
 * Builds the letter table from the real mountinfo and, when out is given, the rewritten file
 * (malloc'd) in *out / *out_len. Returns 0 on success.
 */
static int build(struct letters *t, char **out, size_t *out_len)
{
    size_t len = 0, pos = 0, o = 0, cap = 0;
    char *in = read_real("/proc/self/mountinfo", &len);
    char *res = NULL;
    t->count = 0;
    if (!in)
        return -1;
    if (out) {
        cap = len + 1024;
        res = malloc(cap);
        if (!res) { free(in); return -1; }
    }
    while (pos < len) {
        size_t end = pos;
        struct line l;
        int idx = -1;
        while (end < len && in[end] != '\n')
            end++;
        if (parse_line(in + pos, end - pos, &l))
            idx = letter_for(t, &l);
        if (res) {
            /* a rewritten line is at most a few bytes longer than the original */
            if (o + (end - pos) + 16 > cap) {
                char *nr = realloc(res, cap * 2 + (end - pos) + 16);
                if (!nr) { free(res); free(in); free_letters(t); return -1; }
                res = nr;
                cap = cap * 2 + (end - pos) + 16;
            }
            if (idx >= 0) {
                size_t before = (size_t)(l.mp - (in + pos));
                size_t after = (end - pos) - before - l.mp_len;
                memcpy(res + o, in + pos, before);
                o += before;
                o += (size_t)snprintf(res + o, cap - o, "%c:\\134", 'C' + idx);
                memcpy(res + o, l.mp + l.mp_len, after);
                o += after;
            } else {
                memcpy(res + o, in + pos, end - pos);
                o += end - pos;
            }
            if (end < len)
                res[o++] = '\n';
        }
        pos = end + 1;
    }
    free(in);
    if (out) {
        *out = res;
        *out_len = o;
    }
    return 0;
}

/* Whether path names this process's own mountinfo. */
static int is_own_mountinfo(const char *path)
{
    char buf[96];
    long pid = (long)getpid();
    if (!path || strncmp(path, "/proc/", 6) != 0)
        return 0;
    if (strcmp(path, "/proc/self/mountinfo") == 0 || strcmp(path, "/proc/thread-self/mountinfo") == 0)
        return 1;
    snprintf(buf, sizeof buf, "/proc/%ld/mountinfo", pid);
    if (strcmp(path, buf) == 0)
        return 1;
    snprintf(buf, sizeof buf, "/proc/%ld/task/%ld/mountinfo", pid, (long)syscall(SYS_gettid));
    if (strcmp(path, buf) == 0)
        return 1;
    snprintf(buf, sizeof buf, "/proc/self/task/%ld/mountinfo", (long)syscall(SYS_gettid));
    return strcmp(path, buf) == 0;
}

/* Returns a file descriptor holding the rewritten mountinfo, or -1. */
static int rewritten_fd(int flags)
{
    struct letters t;
    char *data = NULL;
    size_t len = 0, done = 0;
    int fd;
    if (build(&t, &data, &len) != 0)
        return -1;
    free_letters(&t);
    fd = (int)syscall(SYS_memfd_create, "mountinfo", (flags & O_CLOEXEC) ? MFD_CLOEXEC : 0);
    if (fd < 0) {
        free(data);
        return -1;
    }
    while (done < len) {
        ssize_t w = write(fd, data + done, len - done);
        if (w < 0 && errno == EINTR)
            continue;
        if (w <= 0) {
            close(fd);
            free(data);
            return -1;
        }
        done += (size_t)w;
    }
    free(data);
    lseek(fd, 0, SEEK_SET);
    return fd;
}

/*
 * Finds the drive root in a name: "X:", "X:\" or "X:/" (any number of separators), as such or
 * made absolute against the current directory ("<cwd>/X:\", as Mono's Directory.Exists does).
 * Returns the letter's index (0 = C:) or -1. Longer names such as "C:\usr\x.bat" are left to
 * the file system, where they are literal file names.
 */
static int drive_root(const char *path)
{
    const char *p = path;
    char cwd[4096];
    int letter;
    if (!path || !strchr(path, ':'))
        return -1;
    if (path[0] == '/') {
        size_t n;
        if (!getcwd(cwd, sizeof cwd))
            return -1;
        n = strlen(cwd);
        if (strncmp(path, cwd, n) != 0 || (n > 1 && path[n] != '/'))
            return -1;
        p = path + n;
        while (*p == '/')
            p++;
    }
    if (!isalpha((unsigned char)p[0]) || p[1] != ':')
        return -1;
    letter = toupper((unsigned char)p[0]) - 'C';
    for (p += 2; *p; p++)
        if (*p != '\\' && *p != '/')
            return -1;
    return letter >= 0 && letter < MAX_LETTERS ? letter : -1;
}

/* For a drive root whose letter is assigned, writes its mount point into buf and returns buf;
 * otherwise returns the name unchanged. */
static const char *map_drive(const char *path, char *buf, size_t size)
{
    struct letters t;
    int idx = drive_root(path);
    const char *res = path;
    if (idx < 0 || build(&t, NULL, NULL) != 0)
        return path;
    if (idx < t.count && strlen(t.mount[idx]) < size) {
        strcpy(buf, t.mount[idx]);
        res = buf;
    }
    free_letters(&t);
    return res;
}

/* ---- opening mountinfo ------------------------------------------------------------------- */

static mode_t mode_arg(int flags, va_list ap)
{
    if ((flags & O_CREAT) || (flags & O_TMPFILE) == O_TMPFILE)
        return (mode_t)va_arg(ap, int);
    return 0;
}

static int mountinfo_fd(const char *path, int flags)
{
    if ((flags & O_ACCMODE) != O_RDONLY || !is_own_mountinfo(path))
        return -2;
    return rewritten_fd(flags);
}

/* Mono opens mountinfo with open(), open64() where it is built with large-file names. */
#define OPEN(name) \
    int name(const char *path, int flags, ...) \
    { \
        va_list ap; \
        mode_t mode; \
        int fd; \
        REAL(name); \
        va_start(ap, flags); \
        mode = mode_arg(flags, ap); \
        va_end(ap); \
        if ((fd = mountinfo_fd(path, flags)) >= 0) \
            return fd; \
        return real_fn(path, flags, mode); \
    }

OPEN(open)
OPEN(open64)

/* ---- sizes, type and existence of "X:\" names -------------------------------------------- */

/* Each of these looks a drive's name up as its mount point (stat for DriveInfo.IsReady). */
#define MAPPED(name, type) \
    int name(const char *path, type *buf) \
    { \
        char tmp[4096]; \
        REAL(name); \
        return real_fn(map_drive(path, tmp, sizeof tmp), buf); \
    }

MAPPED(statfs, struct statfs)
MAPPED(statfs64, struct statfs64)
MAPPED(statvfs, struct statvfs)
MAPPED(statvfs64, struct statvfs64)
MAPPED(stat, struct stat)
MAPPED(stat64, struct stat64)
