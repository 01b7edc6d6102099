/*
 * Stand-in for Windows' kernel32.dll: the calls the hardware monitor makes.
 *
 *  - Named file mappings backed by the paging file (hFile 0xFFFFFFFF), over POSIX shared memory:
 *    CreateFileMapping, OpenFileMapping, MapViewOfFile, UnmapViewOfFile and CloseHandle. The name
 *    "Global\HardwareMonitorCpuStatus" is the shm object "/Global.HardwareMonitorCpuStatus"
 *    ('\' and '/' turn into '.'). An object is removed when the handle that created it is closed,
 *    or its process exits. What the security descriptor's DACL (advapi32's stand-in) lets
 *    Everyone do, read or write, other users may do with the object.
 *  - RtlMoveMemory, and LocalFree for what advapi32's stand-in allocated (malloc).
 *  - GlobalMemoryStatusEx from /proc/meminfo.
 *  - GetPrivateProfileString and WritePrivateProfileString on plain-text INI files.
 *
 * Strings come in as UTF-16 (CharSet.Unicode). Mono looks kernel32.dll's calls up in the process
 * itself, so stubs/run preloads this library.
 */
#define _GNU_SOURCE
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/mman.h>
#include <sys/stat.h>
#include <fcntl.h>
#include <unistd.h>

typedef int BOOL;
typedef uint32_t DWORD;
typedef uint16_t WCHAR;

/* Windows' layouts, as the C# declarations marshal them. */
#include "security_descriptor.h"

typedef struct {
    DWORD nLength;
    SECURITY_DESCRIPTOR *lpSecurityDescriptor;
    BOOL bInheritHandle;
} SECURITY_ATTRIBUTES;

typedef struct {
    DWORD dwLength;
    DWORD dwMemoryLoad;
    uint64_t ullTotalPhys;
    uint64_t ullAvailPhys;
    uint64_t ullTotalPageFile;
    uint64_t ullAvailPageFile;
    uint64_t ullTotalVirtual;
    uint64_t ullAvailVirtual;
    uint64_t ullAvailExtendedVirtual;
} MEMORYSTATUSEX;

/* A malloc'd UTF-8 copy of a UTF-16 string. */
static char *to_utf8(const WCHAR *s)
{
    size_t n = 0, i, o = 0;
    char *out;
    while (s[n])
        n++;
    out = malloc(n * 3 + 1);
    for (i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) {
            out[o++] = (char)c;
        } else if (c < 0x800) {
            out[o++] = (char)(0xC0 | c >> 6);
            out[o++] = (char)(0x80 | (c & 0x3F));
        } else if (c < 0x10000) {
            out[o++] = (char)(0xE0 | c >> 12);
            out[o++] = (char)(0x80 | (c >> 6 & 0x3F));
            out[o++] = (char)(0x80 | (c & 0x3F));
        } else {
            out[o++] = (char)(0xF0 | c >> 18);
            out[o++] = (char)(0x80 | (c >> 12 & 0x3F));
            out[o++] = (char)(0x80 | (c >> 6 & 0x3F));
            out[o++] = (char)(0x80 | (c & 0x3F));
        }
    }
    out[o] = 0;
    return out;
}

/* Copies n bytes of UTF-8 into out as UTF-16, at most size - 1 units and a NUL; returns the count. */
static DWORD to_utf16(const char *s, size_t n, WCHAR *out, DWORD size)
{
    const unsigned char *p = (const unsigned char *)s, *end = p + n;
    DWORD o = 0;
    if (size == 0)
        return 0;
    while (p < end && o + 1 < size) {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= 0x7F >> more;
        while (more-- > 0 && p < end)
            c = c << 6 | (*p++ & 0x3F);
        if (c >= 0x10000) {
            if (o + 2 >= size)
                break;
            c -= 0x10000;
            out[o++] = (WCHAR)(0xD800 + (c >> 10));
            c = 0xDC00 + (c & 0x3FF);
        }
        out[o++] = (WCHAR)c;
    }
    out[o] = 0;
    return o;
}

/* ---- file mappings ----------------------------------------------------------------------- */

/* One handle a CreateFileMapping or OpenFileMapping call, until CloseHandle. */
typedef struct mapping {
    int fd;
    char *name;
    int created;
    struct mapping *next;
} mapping;

typedef struct view {
    void *addr;
    size_t len;
    struct view *next;
} view;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static mapping *mappings;
static view *views;

static void remove_created(void)
{
    mapping *m;
    for (m = mappings; m; m = m->next)
        if (m->created)
            shm_unlink(m->name);
}

static char *shm_name(const WCHAR *name)
{
    char *u = to_utf8(name), *out = malloc(strlen(u) + 2), *p;
    out[0] = '/';
    strcpy(out + 1, u);
    free(u);
    for (p = out + 1; *p; p++)
        if (*p == '\\' || *p == '/')
            *p = '.';
    return out;
}

static mapping *new_handle(int fd, char *name, int created)
{
    static int registered;
    mapping *m = calloc(1, sizeof *m);
    m->fd = fd;
    m->name = name;
    m->created = created;
    pthread_mutex_lock(&lock);
    m->next = mappings;
    mappings = m;
    if (created && !registered)
        registered = !atexit(remove_created);
    pthread_mutex_unlock(&lock);
    return m;
}

/* The open handle h, unlinked from the list when take is set; NULL when h is none. Under lock. */
static mapping *find_handle(void *h, int take)
{
    mapping **pp, *m;
    for (pp = &mappings; *pp && *pp != h; pp = &(*pp)->next)
        ;
    m = *pp;
    if (m && take)
        *pp = m->next;
    return m;
}

/* What the descriptor's DACL lets Everyone (S-1-1-0) do, as the permissions of other users. */
static mode_t others_mode(const SECURITY_DESCRIPTOR *sd)
{
    static const uint8_t world[6] = { 0, 0, 0, 0, 0, 1 };
    const uint8_t *at;
    mode_t mode = 0;
    int i;
    if (!sd || (sd->control & (SE_DACL_PRESENT | SE_SELF_RELATIVE)) != (SE_DACL_PRESENT | SE_SELF_RELATIVE) || !sd->dacl)
        return 0;
    at = (const uint8_t *)sd + sd->dacl + sizeof(ACL);
    for (i = 0; i < ((const ACL *)((const uint8_t *)sd + sd->dacl))->ace_count; i++, at += ((const ACE *)at)->size) {
        const ACE *ace = (const ACE *)at;
        const SID *sid = (const SID *)(ace + 1);
        uint32_t sub;
        memcpy(&sub, sid + 1, sizeof sub);
        if (ace->type != ACCESS_ALLOWED_ACE_TYPE || sid->sub_authority_count != 1 ||
            memcmp(sid->authority, world, sizeof world) != 0 || sub != 0)
            continue;
        if (ace->mask & (GENERIC_ALL | GENERIC_READ))
            mode |= 0044;
        if (ace->mask & (GENERIC_ALL | GENERIC_WRITE))
            mode |= 0022;
    }
    return mode;
}

void *CreateFileMapping(DWORD hFile, SECURITY_ATTRIBUTES *attrs, DWORD flProtect, DWORD sizeHigh,
                        int32_t sizeLow, const WCHAR *name)
{
    off_t size = (off_t)((uint64_t)sizeHigh << 32 | (uint32_t)sizeLow);
    mode_t mode = 0600 | others_mode(attrs ? attrs->lpSecurityDescriptor : NULL);
    char *sname;
    struct stat st;
    int fd, created = 1;
    (void)flProtect;

    if (hFile != 0xFFFFFFFFu || !name)
        return NULL; /* only named mappings backed by the paging file are stood in for */
    sname = shm_name(name);
    fd = shm_open(sname, O_RDWR | O_CREAT | O_EXCL, mode);
    if (fd >= 0) {
        fchmod(fd, mode); /* past the umask */
    } else {
        created = 0;
        fd = shm_open(sname, O_RDWR, 0);
    }
    if (fd < 0 || fstat(fd, &st) != 0 || (st.st_size < size && ftruncate(fd, size) != 0)) {
        if (fd >= 0)
            close(fd);
        free(sname);
        return NULL;
    }
    return new_handle(fd, sname, created);
}

/* Without FILE_MAP_WRITE the object opens read-only, as a user the DACL lets only read may. */
void *OpenFileMapping(DWORD access, BOOL inherit, const WCHAR *name)
{
    char *sname = shm_name(name);
    int fd = shm_open(sname, access & FILE_MAP_WRITE ? O_RDWR : O_RDONLY, 0);
    (void)inherit;
    if (fd < 0) {
        free(sname);
        return NULL;
    }
    return new_handle(fd, sname, 0);
}

void *MapViewOfFile(void *handle, DWORD access, DWORD offHigh, DWORD offLow, int32_t bytes)
{
    mapping *m;
    struct stat st;
    view *v;
    void *addr = MAP_FAILED;
    off_t off = (off_t)((uint64_t)offHigh << 32 | offLow);
    size_t len = (size_t)(uint32_t)bytes;
    pthread_mutex_lock(&lock);
    m = find_handle(handle, 0);
    if (m && fstat(m->fd, &st) == 0) {
        if (len == 0)
            len = (size_t)(st.st_size - off);
        addr = mmap(NULL, len, access & FILE_MAP_WRITE ? PROT_READ | PROT_WRITE : PROT_READ, MAP_SHARED,
                    m->fd, off);
    }
    if (addr != MAP_FAILED) {
        v = malloc(sizeof *v);
        v->addr = addr;
        v->len = len;
        v->next = views;
        views = v;
    }
    pthread_mutex_unlock(&lock);
    return addr == MAP_FAILED ? NULL : addr;
}

BOOL UnmapViewOfFile(void *addr)
{
    view **pp, *v = NULL;
    pthread_mutex_lock(&lock);
    for (pp = &views; *pp && (*pp)->addr != addr; pp = &(*pp)->next)
        ;
    if (*pp) {
        v = *pp;
        *pp = v->next;
    }
    pthread_mutex_unlock(&lock);
    if (!v)
        return 0;
    munmap(v->addr, v->len);
    free(v);
    return 1;
}

/*
 * Closes a mapping handle; views stay valid. Windows drops the object with its last handle;
 * here the creator's close removes the name, and readers' open descriptors keep the memory.
 */
BOOL CloseHandle(void *handle)
{
    mapping *m;
    pthread_mutex_lock(&lock);
    m = find_handle(handle, 1);
    pthread_mutex_unlock(&lock);
    if (!m)
        return 0;
    close(m->fd);
    if (m->created)
        shm_unlink(m->name);
    free(m->name);
    free(m);
    return 1;
}

void RtlMoveMemory(void *dst, const void *src, DWORD n)
{
    memmove(dst, src, n);
}

void *LocalFree(void *p)
{
    free(p);
    return NULL;
}

/* ---- memory status ----------------------------------------------------------------------- */

/* The bytes of a "Key: N kB" line of a /proc file, 0 when it is missing. */
static uint64_t proc_bytes(const char *file, const char *key)
{
    char line[256];
    size_t kl = strlen(key);
    uint64_t v = 0;
    FILE *f = fopen(file, "r");
    if (!f)
        return 0;
    while (fgets(line, sizeof line, f))
        if (strncmp(line, key, kl) == 0 && line[kl] == ':')
            v = strtoull(line + kl + 1, NULL, 10) * 1024;
    fclose(f);
    return v;
}

BOOL GlobalMemoryStatusEx(MEMORYSTATUSEX *ms)
{
    uint64_t total = proc_bytes("/proc/meminfo", "MemTotal");
    uint64_t avail = proc_bytes("/proc/meminfo", "MemAvailable");
    ms->dwMemoryLoad = total ? (DWORD)((total - avail) * 100 / total) : 0;
    ms->ullTotalPhys = total;
    ms->ullAvailPhys = avail;
    ms->ullTotalPageFile = total + proc_bytes("/proc/meminfo", "SwapTotal");
    ms->ullAvailPageFile = avail + proc_bytes("/proc/meminfo", "SwapFree");
    /* A 64-bit process's user address space, less what it maps now. */
    ms->ullTotalVirtual = 1ULL << 47;
    ms->ullAvailVirtual = ms->ullTotalVirtual - proc_bytes("/proc/self/status", "VmSize");
    ms->ullAvailExtendedVirtual = 0;
    return 1;
}

/* ---- INI files --------------------------------------------------------------------------- */

/* The file's UTF-8 path, with Windows' backslashes as slashes. */
static char *ini_path(const WCHAR *file)
{
    char *path = to_utf8(file), *p;
    for (p = path; *p; p++)
        if (*p == '\\')
            *p = '/';
    return path;
}

/* The whole file, NUL-terminated, or "" when it cannot be read. */
static char *read_all(const char *path)
{
    FILE *f = fopen(path, "rb");
    char *text = calloc(1, 1);
    size_t n = 0, got;
    char buf[4096];
    while (f && (got = fread(buf, 1, sizeof buf, f)) > 0) {
        text = realloc(text, n + got + 1);
        memcpy(text + n, buf, got);
        n += got;
        text[n] = 0;
    }
    if (f)
        fclose(f);
    return text;
}

/* Trims the blanks around [*s, *s + *n). */
static void trim(const char **s, size_t *n)
{
    while (*n && (**s == ' ' || **s == '\t'))
        (*s)++, (*n)--;
    while (*n && ((*s)[*n - 1] == ' ' || (*s)[*n - 1] == '\t' || (*s)[*n - 1] == '\r'))
        (*n)--;
}

static int same(const char *a, size_t n, const char *b)
{
    return strlen(b) == n && strncasecmp(a, b, n) == 0;
}

/*
 * Classifies the line [line, line + n): 1 a section header "[name]", 2 an entry "key=value",
 * 0 anything else. Sets the name or the key, and the value.
 */
static int parse_line(const char *line, size_t n, const char **name, size_t *nn,
                      const char **val, size_t *vn)
{
    const char *eq;
    trim(&line, &n);
    if (n >= 2 && line[0] == '[' && line[n - 1] == ']') {
        *name = line + 1;
        *nn = n - 2;
        trim(name, nn);
        return 1;
    }
    eq = memchr(line, '=', n);
    if (!eq)
        return 0;
    *name = line;
    *nn = (size_t)(eq - line);
    *val = eq + 1;
    *vn = n - *nn - 1;
    trim(name, nn);
    trim(val, vn);
    return 2;
}

DWORD GetPrivateProfileString(const WCHAR *section, const WCHAR *key, const WCHAR *def,
                              WCHAR *out, DWORD size, const WCHAR *file)
{
    char *path = ini_path(file), *sec = to_utf8(section), *k = to_utf8(key), *text = read_all(path);
    char *d = def ? to_utf8(def) : strdup("");
    const char *line = text, *value = d, *name, *val = NULL;
    size_t value_n = strlen(d), nn, vn;
    int in_section = 0, kind;
    DWORD copied;

    while (*line) {
        size_t n = strcspn(line, "\n");
        kind = parse_line(line, n, &name, &nn, &val, &vn);
        if (kind == 1)
            in_section = same(name, nn, sec);
        else if (kind == 2 && in_section && same(name, nn, k)) {
            value = val;
            value_n = vn;
            break;
        }
        line += n + (line[n] == '\n');
    }
    copied = to_utf16(value, value_n, out, size);
    free(path);
    free(sec);
    free(k);
    free(text);
    free(d);
    return copied;
}

/* Sets the key in the section, adding the file, the section or the key where they are missing. */
long WritePrivateProfileString(const WCHAR *section, const WCHAR *key, const WCHAR *val,
                               const WCHAR *file)
{
    char *path = ini_path(file), *sec = to_utf8(section), *k = to_utf8(key), *v = to_utf8(val);
    char *text = read_all(path);
    const char *line = text, *name, *value;
    size_t nn, vn;
    int in_section = 0, done = 0, kind;
    FILE *f = fopen(path, "wb");

    if (f) {
        while (*line) {
            size_t n = strcspn(line, "\n");
            kind = parse_line(line, n, &name, &nn, &value, &vn);
            if (kind == 1 && in_section && !done) {
                fprintf(f, "%s=%s\n", k, v); /* the section ends without the key */
                done = 1;
            }
            if (kind == 1)
                in_section = same(name, nn, sec);
            if (kind == 2 && in_section && !done && same(name, nn, k)) {
                fprintf(f, "%s=%s\n", k, v);
                done = 1;
            } else {
                fprintf(f, "%.*s\n", (int)n, line);
            }
            line += n + (line[n] == '\n');
        }
        if (!done && !in_section)
            fprintf(f, "[%s]\n", sec);
        if (!done)
            fprintf(f, "%s=%s\n", k, v);
        fclose(f);
    }
    free(path);
    free(sec);
    free(k);
    free(v);
    free(text);
    return f != NULL;
}
