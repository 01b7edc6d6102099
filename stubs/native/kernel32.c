/*
 * Stand-in for Windows' kernel32.dll: the few calls the hardware monitor makes.
 *
 *  - Named file mappings backed by the paging file, over POSIX shared memory: CreateFileMapping,
 *    OpenFileMapping, MapViewOfFile, UnmapViewOfFile. The name "Global\HardwareMonitorCpuStatus"
 *    becomes the shm object "/Global.HardwareMonitorCpuStatus" (/dev/shm/Global.Hardware...):
 *    '\' and '/' turn into '.'. An object this process created is unlinked when the process
 *    exits, as Windows drops a mapping whose last handle goes away.
 *  - RtlMoveMemory and LocalFree.
 *  - GlobalMemoryStatusEx from /proc/meminfo.
 *  - GetPrivateProfileString and WritePrivateProfileString on plain-text INI files.
 *
 * Strings come in as UTF-16 (CharSet.Unicode). Functions that fail leave a Windows error code in
 * errno, which Mono hands to Marshal.GetLastWin32Error for SetLastError = true.
 */
#define _GNU_SOURCE
#include <ctype.h>
#include <errno.h>
#include <fcntl.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/file.h>
#include <sys/mman.h>
#include <sys/resource.h>
#include <sys/stat.h>
#include <sys/syscall.h>
#include <sys/types.h>
#include <unistd.h>

typedef int BOOL;
typedef uint32_t DWORD;
typedef uint16_t WCHAR;

#define TRUE 1
#define FALSE 0

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_INVALID_PARAMETER 87
#define ERROR_ALREADY_EXISTS 183
#define ERROR_INVALID_ADDRESS 487
#define ERROR_MAPPED_ALIGNMENT 1132

#define INVALID_HANDLE_VALUE32 0xFFFFFFFFu
#define SE_DACL_PRESENT 0x0004
#define PAGE_READONLY 0x02
#define PAGE_EXECUTE_READ 0x20
#define FILE_MAP_COPY 0x0001
#define FILE_MAP_WRITE 0x0002

/* Windows' layouts, as the C# declarations marshal them. */
typedef struct {
    uint8_t revision;
    uint8_t sbz1;
    uint16_t control;
    void *owner;
    void *group;
    void *sacl;
    void *dacl;
} SECURITY_DESCRIPTOR;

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

#define EXPORT __attribute__((visibility("default")))

/* ---- UTF-16 <-> UTF-8 -------------------------------------------------------------------- */

static size_t wlen(const WCHAR *s)
{
    size_t n = 0;
    while (s[n])
        n++;
    return n;
}

/* Returns a malloc'd UTF-8 copy of a NUL-terminated UTF-16 string, or NULL for NULL. */
static char *to_utf8(const WCHAR *s)
{
    size_t n, i, o = 0;
    char *out;
    if (!s)
        return NULL;
    n = wlen(s);
    out = malloc(n * 3 + 1);
    if (!out)
        return NULL;
    for (i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c <= 0xDBFF && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] <= 0xDFFF) {
            c = 0x10000 + ((c - 0xD800) << 10) + (s[i + 1] - 0xDC00);
            i++;
        } else if (c >= 0xD800 && c <= 0xDFFF) {
            c = 0xFFFD;
        }
        if (c < 0x80) {
            out[o++] = (char)c;
        } else if (c < 0x800) {
            out[o++] = (char)(0xC0 | (c >> 6));
            out[o++] = (char)(0x80 | (c & 0x3F));
        } else if (c < 0x10000) {
            out[o++] = (char)(0xE0 | (c >> 12));
            out[o++] = (char)(0x80 | ((c >> 6) & 0x3F));
            out[o++] = (char)(0x80 | (c & 0x3F));
        } else {
            out[o++] = (char)(0xF0 | (c >> 18));
            out[o++] = (char)(0x80 | ((c >> 12) & 0x3F));
            out[o++] = (char)(0x80 | ((c >> 6) & 0x3F));
            out[o++] = (char)(0x80 | (c & 0x3F));
        }
    }
    out[o] = 0;
    return out;
}

/*
 * Decodes n bytes of UTF-8 into out (room for cap units); returns the number of UTF-16 units
 * the whole text needs (so callers can see truncation). Bad bytes become U+FFFD.
 */
static size_t from_utf8(const char *s, size_t n, WCHAR *out, size_t cap)
{
    size_t i = 0, o = 0;
    while (i < n) {
        unsigned char b = (unsigned char)s[i];
        uint32_t c;
        int extra;
        if (b < 0x80) { c = b; extra = 0; }
        else if ((b & 0xE0) == 0xC0) { c = b & 0x1F; extra = 1; }
        else if ((b & 0xF0) == 0xE0) { c = b & 0x0F; extra = 2; }
        else if ((b & 0xF8) == 0xF0) { c = b & 0x07; extra = 3; }
        else { c = 0xFFFD; extra = -1; }
        i++;
        if (extra > 0) {
            int k;
            for (k = 0; k < extra; k++) {
                if (i >= n || ((unsigned char)s[i] & 0xC0) != 0x80) { c = 0xFFFD; break; }
                c = (c << 6) | ((unsigned char)s[i] & 0x3F);
                i++;
            }
        }
        if (c >= 0x10000 && c <= 0x10FFFF) {
            if (o + 1 < cap) {
                out[o] = (WCHAR)(0xD800 + ((c - 0x10000) >> 10));
                out[o + 1] = (WCHAR)(0xDC00 + ((c - 0x10000) & 0x3FF));
            }
            o += 2;
        } else {
            if (c > 0x10FFFF)
                c = 0xFFFD;
            if (o < cap)
                out[o] = (WCHAR)c;
            o++;
        }
    }
    return o;
}

/* ---- file mappings ----------------------------------------------------------------------- */

typedef struct mapping {
    uint32_t magic;
    int fd;
    int writable;
    dev_t dev;
    ino_t ino;
    char *shm_name;          /* NULL for an unnamed mapping */
    struct mapping *next;    /* in the table of named handles */
} mapping;

#define MAPPING_MAGIC 0x4D415031u

typedef struct view {
    void *addr;
    size_t len;
    struct view *next;
} view;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static mapping *handles;  /* named handles, newest first; handles are never closed */
static view *views;

/* Names of objects this process created; unlinked at exit. */
static char **created;
static size_t created_count;

static void unlink_created(void)
{
    size_t i;
    for (i = 0; i < created_count; i++)
        shm_unlink(created[i]);
}

static void remember_created(const char *name)
{
    char **nc = realloc(created, (created_count + 1) * sizeof *nc);
    if (!nc)
        return;
    created = nc;
    created[created_count] = strdup(name);
    if (created[created_count]) {
        if (created_count++ == 0)
            atexit(unlink_created);
    }
}

/* "Global\Name" -> "/Global.Name". */
static char *shm_name_of(const WCHAR *name)
{
    char *u = to_utf8(name), *out, *p;
    if (!u)
        return NULL;
    out = malloc(strlen(u) + 2);
    if (out) {
        out[0] = '/';
        strcpy(out + 1, u);
        for (p = out + 1; *p; p++)
            if (*p == '\\' || *p == '/')
                *p = '.';
    }
    free(u);
    return out;
}

/* Returns the handle for an open shm object, reusing this process's earlier one for the same
 * object; takes ownership of fd and name. Called with the lock held. */
static mapping *handle_for(int fd, char *name, int writable)
{
    struct stat st;
    mapping *m;
    if (fstat(fd, &st) != 0) {
        close(fd);
        free(name);
        return NULL;
    }
    for (m = handles; m; m = m->next) {
        if (m->dev == st.st_dev && m->ino == st.st_ino && (m->writable || !writable)) {
            close(fd);
            free(name);
            return m;
        }
    }
    m = calloc(1, sizeof *m);
    if (!m) {
        close(fd);
        free(name);
        return NULL;
    }
    m->magic = MAPPING_MAGIC;
    m->fd = fd;
    m->writable = writable;
    m->dev = st.st_dev;
    m->ino = st.st_ino;
    m->shm_name = name;
    if (name) {
        m->next = handles;
        handles = m;
    }
    return m;
}

EXPORT void *CreateFileMapping(DWORD hFile, SECURITY_ATTRIBUTES *attrs, DWORD flProtect,
                               DWORD sizeHigh, int32_t sizeLow, const WCHAR *name)
{
    uint64_t size = ((uint64_t)sizeHigh << 32) | (uint32_t)sizeLow;
    int writable = flProtect != PAGE_READONLY && flProtect != PAGE_EXECUTE_READ;
    mode_t mode = 0600;
    int fd, existed = 0, err = 0;
    char *sname = NULL;
    struct stat st;
    mapping *m;

    if (hFile != INVALID_HANDLE_VALUE32) {
        /* Only mappings backed by the paging file are stood in for. */
        errno = ERROR_INVALID_HANDLE;
        return NULL;
    }
    if (attrs && attrs->lpSecurityDescriptor) {
        const SECURITY_DESCRIPTOR *sd = attrs->lpSecurityDescriptor;
        if ((sd->control & SE_DACL_PRESENT) && sd->dacl == NULL)
            mode = 0666; /* a present null DACL lets every user in */
    }

    if (name && name[0]) {
        sname = shm_name_of(name);
        if (!sname) {
            errno = ERROR_NOT_ENOUGH_MEMORY;
            return NULL;
        }
        fd = shm_open(sname, (writable ? O_RDWR : O_RDONLY) | O_CREAT | O_EXCL, mode);
        if (fd >= 0) {
            fchmod(fd, mode); /* past the umask */
        } else if (errno == EEXIST) {
            existed = 1;
            fd = shm_open(sname, writable ? O_RDWR : O_RDONLY, 0);
        }
        if (fd < 0) {
            errno = (errno == EACCES) ? ERROR_ACCESS_DENIED : ERROR_INVALID_PARAMETER;
            free(sname);
            return NULL;
        }
    } else {
        fd = (int)syscall(SYS_memfd_create, "filemapping", MFD_CLOEXEC);
        if (fd < 0) {
            errno = ERROR_NOT_ENOUGH_MEMORY;
            return NULL;
        }
    }

    if (fstat(fd, &st) != 0)
        err = ERROR_INVALID_HANDLE;
    else if (!existed && size == 0)
        err = ERROR_INVALID_PARAMETER; /* a new paging-file mapping needs a size */
    else if ((uint64_t)st.st_size < size && (!writable || ftruncate(fd, (off_t)size) != 0))
        err = writable ? ERROR_NOT_ENOUGH_MEMORY : ERROR_ACCESS_DENIED;
    if (err) {
        if (sname && !existed)
            shm_unlink(sname);
        close(fd);
        free(sname);
        errno = err;
        return NULL;
    }

    pthread_mutex_lock(&lock);
    if (sname && !existed)
        remember_created(sname);
    m = handle_for(fd, sname, writable);
    pthread_mutex_unlock(&lock);
    if (!m) {
        errno = ERROR_NOT_ENOUGH_MEMORY;
        return NULL;
    }
    errno = existed ? ERROR_ALREADY_EXISTS : 0;
    return m;
}

EXPORT void *OpenFileMapping(DWORD access, BOOL inherit, const WCHAR *name)
{
    int writable = (access & FILE_MAP_WRITE) != 0;
    char *sname;
    int fd;
    mapping *m;
    (void)inherit;
    if (!name || !name[0]) {
        errno = ERROR_INVALID_PARAMETER;
        return NULL;
    }
    sname = shm_name_of(name);
    if (!sname) {
        errno = ERROR_NOT_ENOUGH_MEMORY;
        return NULL;
    }
    fd = shm_open(sname, writable ? O_RDWR : O_RDONLY, 0);
    if (fd < 0) {
        errno = (errno == EACCES) ? ERROR_ACCESS_DENIED : ERROR_FILE_NOT_FOUND;
        free(sname);
        return NULL;
    }
    pthread_mutex_lock(&lock);
    m = handle_for(fd, sname, writable);
    pthread_mutex_unlock(&lock);
    if (!m) {
        errno = ERROR_NOT_ENOUGH_MEMORY;
        return NULL;
    }
    errno = 0;
    return m;
}

EXPORT void *MapViewOfFile(void *handle, DWORD access, DWORD offHigh, DWORD offLow, int32_t bytes)
{
    mapping *m = handle;
    uint64_t off = ((uint64_t)offHigh << 32) | offLow;
    size_t len = (size_t)(uint32_t)bytes;
    int prot = PROT_READ, flags = MAP_SHARED;
    struct stat st;
    void *addr;
    view *v;

    if (!m || m->magic != MAPPING_MAGIC) {
        errno = ERROR_INVALID_HANDLE;
        return NULL;
    }
    if (off % (uint64_t)sysconf(_SC_PAGESIZE) != 0) {
        errno = ERROR_MAPPED_ALIGNMENT;
        return NULL;
    }
    if (fstat(m->fd, &st) != 0) {
        errno = ERROR_INVALID_HANDLE;
        return NULL;
    }
    if (len == 0) {
        if (off >= (uint64_t)st.st_size) {
            errno = ERROR_INVALID_PARAMETER;
            return NULL;
        }
        len = (size_t)((uint64_t)st.st_size - off);
    }
    if (off + len > (uint64_t)st.st_size) {
        errno = ERROR_ACCESS_DENIED; /* the view may not reach past the object */
        return NULL;
    }
    if (access & FILE_MAP_WRITE) {
        if (!m->writable) {
            errno = ERROR_ACCESS_DENIED;
            return NULL;
        }
        prot |= PROT_WRITE;
    } else if (access & FILE_MAP_COPY) {
        prot |= PROT_WRITE;
        flags = MAP_PRIVATE;
    }
    addr = mmap(NULL, len, prot, flags, m->fd, (off_t)off);
    if (addr == MAP_FAILED) {
        errno = ERROR_NOT_ENOUGH_MEMORY;
        return NULL;
    }
    v = malloc(sizeof *v);
    if (!v) {
        munmap(addr, len);
        errno = ERROR_NOT_ENOUGH_MEMORY;
        return NULL;
    }
    v->addr = addr;
    v->len = len;
    pthread_mutex_lock(&lock);
    v->next = views;
    views = v;
    pthread_mutex_unlock(&lock);
    errno = 0;
    return addr;
}

EXPORT BOOL UnmapViewOfFile(void *addr)
{
    view **pp, *v = NULL;
    pthread_mutex_lock(&lock);
    for (pp = &views; *pp; pp = &(*pp)->next) {
        if ((*pp)->addr == addr) {
            v = *pp;
            *pp = v->next;
            break;
        }
    }
    pthread_mutex_unlock(&lock);
    if (!v) {
        errno = ERROR_INVALID_ADDRESS;
        return FALSE;
    }
    munmap(v->addr, v->len);
    free(v);
    errno = 0;
    return TRUE;
}

EXPORT void RtlMoveMemory(void *dst, const void *src, DWORD n)
{
    memmove(dst, src, n);
}

/* Frees what Marshal.AllocHGlobal gave, which is malloc under Mono. */
EXPORT void *LocalFree(void *p)
{
    free(p);
    return NULL;
}

/* ---- memory status ----------------------------------------------------------------------- */

/* Reads "Name: N kB" lines of a /proc file; returns bytes, or -1 when the line is missing. */
static int64_t proc_kb(const char *file, const char *key)
{
    char line[256];
    size_t kl = strlen(key);
    int64_t v = -1;
    FILE *f = fopen(file, "re");
    if (!f)
        return -1;
    while (fgets(line, sizeof line, f)) {
        if (strncmp(line, key, kl) == 0 && line[kl] == ':') {
            v = (int64_t)strtoll(line + kl + 1, NULL, 10) * 1024;
            break;
        }
    }
    fclose(f);
    return v;
}

/* Size of the user address space: the next power of two above the stack, or RLIMIT_AS. */
static uint64_t user_address_space(void)
{
    struct rlimit rl;
    volatile char here = 0;
    uint64_t top = (uint64_t)(uintptr_t)&here, space = 1;
    if (getrlimit(RLIMIT_AS, &rl) == 0 && rl.rlim_cur != RLIM_INFINITY)
        return (uint64_t)rl.rlim_cur;
    while (space <= top && space < (1ULL << 63))
        space <<= 1;
    return space;
}

EXPORT BOOL GlobalMemoryStatusEx(MEMORYSTATUSEX *ms)
{
    int64_t total, avail, swap_total, swap_free, vm_size;
    if (!ms || ms->dwLength != sizeof(MEMORYSTATUSEX)) {
        errno = ERROR_INVALID_PARAMETER;
        return FALSE;
    }
    total = proc_kb("/proc/meminfo", "MemTotal");
    avail = proc_kb("/proc/meminfo", "MemAvailable");
    if (avail < 0)
        avail = proc_kb("/proc/meminfo", "MemFree") + proc_kb("/proc/meminfo", "Buffers") +
                proc_kb("/proc/meminfo", "Cached");
    swap_total = proc_kb("/proc/meminfo", "SwapTotal");
    swap_free = proc_kb("/proc/meminfo", "SwapFree");
    vm_size = proc_kb("/proc/self/status", "VmSize");
    if (total <= 0) {
        errno = ERROR_NOT_ENOUGH_MEMORY;
        return FALSE;
    }
    if (avail < 0 || avail > total)
        avail = total;
    if (swap_total < 0)
        swap_total = 0;
    if (swap_free < 0)
        swap_free = 0;
    ms->dwMemoryLoad = (DWORD)((uint64_t)(total - avail) * 100 / (uint64_t)total);
    ms->ullTotalPhys = (uint64_t)total;
    ms->ullAvailPhys = (uint64_t)avail;
    ms->ullTotalPageFile = (uint64_t)(total + swap_total);
    ms->ullAvailPageFile = (uint64_t)(avail + swap_free);
    ms->ullTotalVirtual = user_address_space();
    ms->ullAvailVirtual = ms->ullTotalVirtual;
    if (vm_size > 0 && (uint64_t)vm_size < ms->ullTotalVirtual)
        ms->ullAvailVirtual -= (uint64_t)vm_size;
    ms->ullAvailExtendedVirtual = 0;
    errno = 0;
    return TRUE;
}

/* ---- INI files --------------------------------------------------------------------------- */

/* Windows path -> local path: backslashes become '/'. */
static char *ini_path(const WCHAR *file)
{
    char *p = to_utf8(file), *q;
    if (!p)
        return NULL;
    for (q = p; *q; q++)
        if (*q == '\\')
            *q = '/';
    return p;
}

/* Reads a whole file; NULL if it cannot be read. */
static char *slurp(int fd, size_t *len)
{
    size_t cap = 4096, n = 0;
    char *buf = malloc(cap + 1);
    while (buf) {
        ssize_t r;
        if (n == cap) {
            char *nb = realloc(buf, cap * 2 + 1);
            if (!nb) { free(buf); return NULL; }
            buf = nb;
            cap *= 2;
        }
        r = read(fd, buf + n, cap - n);
        if (r < 0 && errno == EINTR)
            continue;
        if (r < 0) { free(buf); return NULL; }
        if (r == 0)
            break;
        n += (size_t)r;
    }
    if (buf) {
        buf[n] = 0;
        *len = n;
    }
    return buf;
}

/* One line of the file, with its surrounding blanks trimmed. */
typedef struct {
    size_t start, end;        /* the line in the text, without its line break */
    size_t next;              /* start of the following line */
    const char *t;            /* trimmed text */
    size_t tl;
} ini_line;

/* Length of a UTF-8 byte order mark at the start of the text. */
static size_t bom_len(const char *text, size_t len)
{
    return len >= 3 && memcmp(text, "\xEF\xBB\xBF", 3) == 0 ? 3 : 0;
}

static int is_blank(char c)
{
    return c == ' ' || c == '\t' || c == '\r' || c == '\v' || c == '\f';
}

static void trim(const char **s, size_t *n)
{
    while (*n && is_blank(**s)) { (*s)++; (*n)--; }
    while (*n && is_blank((*s)[*n - 1])) (*n)--;
}

static int next_line(const char *text, size_t len, size_t pos, ini_line *l)
{
    size_t e = pos;
    if (pos >= len)
        return 0;
    while (e < len && text[e] != '\n')
        e++;
    l->start = pos;
    l->end = e;
    l->next = e < len ? e + 1 : len;
    l->t = text + pos;
    l->tl = e - pos;
    trim(&l->t, &l->tl);
    return 1;
}

/* "[Name]" -> the name, trimmed. */
static int section_of(const ini_line *l, const char **name, size_t *n)
{
    const char *close;
    if (l->tl < 2 || l->t[0] != '[')
        return 0;
    close = memchr(l->t, ']', l->tl);
    if (!close)
        return 0;
    *name = l->t + 1;
    *n = (size_t)(close - l->t - 1);
    trim(name, n);
    return 1;
}

/* "Key=Value" -> key and value, trimmed. Comment lines are no keys. */
static int key_of(const ini_line *l, const char **key, size_t *kn, const char **val, size_t *vn)
{
    const char *eq;
    if (l->tl == 0 || l->t[0] == ';' || l->t[0] == '[')
        return 0;
    eq = memchr(l->t, '=', l->tl);
    *key = l->t;
    if (!eq) {
        *kn = l->tl;
        *val = l->t + l->tl;
        *vn = 0;
    } else {
        *kn = (size_t)(eq - l->t);
        *val = eq + 1;
        *vn = l->tl - *kn - 1;
    }
    trim(key, kn);
    trim(val, vn);
    return 1;
}

static int same_name(const char *a, size_t an, const char *b)
{
    size_t i, bn = strlen(b);
    if (an != bn)
        return 0;
    for (i = 0; i < an; i++)
        if (tolower((unsigned char)a[i]) != tolower((unsigned char)b[i]))
            return 0;
    return 1;
}

/*
 * Copies UTF-8 text into the caller's buffer of size units, NUL-terminated, truncated to size-1
 * units; returns the units copied.
 */
static DWORD copy_out(const char *s, size_t n, WCHAR *out, DWORD size)
{
    size_t need;
    if (!out || size == 0)
        return 0;
    need = from_utf8(s, n, out, size - 1);
    if (need > size - 1) {
        need = size - 1;
        /* do not leave half a surrogate pair at the end */
        if (need > 0 && out[need - 1] >= 0xD800 && out[need - 1] <= 0xDBFF)
            need--;
    }
    out[need] = 0;
    return (DWORD)need;
}

/* Appends a NUL-separated list entry; returns 0 when the buffer is full. */
static int list_add(const char *s, size_t n, WCHAR *out, DWORD size, DWORD *used)
{
    size_t need = from_utf8(s, n, NULL, 0);
    if (*used + need + 2 > size) {
        /* Windows fills what fits, then ends the list */
        if (size >= 2) {
            DWORD room = size - 2 > *used ? size - 2 - *used : 0;
            WCHAR *tmp = malloc((need + 1) * sizeof(WCHAR));
            if (tmp) {
                from_utf8(s, n, tmp, need);
                memcpy(out + *used, tmp, room * sizeof(WCHAR));
                free(tmp);
            }
            *used += room;
            out[*used] = 0;
            out[*used + 1] = 0;
        }
        return 0;
    }
    from_utf8(s, n, out + *used, need);
    *used += (DWORD)need;
    out[(*used)++] = 0;
    out[*used] = 0;
    return 1;
}

EXPORT DWORD GetPrivateProfileString(const WCHAR *section, const WCHAR *key, const WCHAR *def,
                                     WCHAR *out, DWORD size, const WCHAR *file)
{
    char *path = ini_path(file), *sec = to_utf8(section), *k = to_utf8(key), *text = NULL;
    char *d = def ? to_utf8(def) : strdup("");
    size_t len = 0, pos = 0;
    const char *found = NULL;
    size_t found_n = 0;
    int in_section = 0, listing = !sec || !k, full = 0;
    DWORD used = 0, result;
    ini_line l;

    if (path) {
        int fd = open(path, O_RDONLY | O_CLOEXEC);
        if (fd >= 0) {
            flock(fd, LOCK_SH);
            text = slurp(fd, &len);
            close(fd);
        }
    }
    if (out && size > 0) {
        out[0] = 0;
        if (size > 1)
            out[1] = 0;
    }
    if (text)
        pos = bom_len(text, len);
    while (text && !found && !full && next_line(text, len, pos, &l)) {
        const char *name, *val;
        size_t nn, vn;
        pos = l.next;
        if (section_of(&l, &name, &nn)) {
            if (!sec)
                full = !list_add(name, nn, out, size, &used);
            in_section = sec && same_name(name, nn, sec);
        } else if (in_section && key_of(&l, &name, &nn, &val, &vn)) {
            if (!k) {
                full = !list_add(name, nn, out, size, &used);
            } else if (same_name(name, nn, k)) {
                /* matching quotes around the value are dropped */
                if (vn >= 2 && (val[0] == '"' || val[0] == '\'') && val[vn - 1] == val[0]) {
                    val++;
                    vn -= 2;
                }
                found = val;
                found_n = vn;
            }
        }
    }
    if (listing) {
        result = full ? (size >= 2 ? size - 2 : 0) : used;
    } else if (found) {
        result = copy_out(found, found_n, out, size);
    } else {
        const char *dv = d ? d : "";
        size_t dn = strlen(dv);
        while (dn && is_blank(dv[dn - 1]))
            dn--; /* Windows drops trailing blanks of the default */
        result = copy_out(dv, dn, out, size);
    }
    errno = (found || listing) ? 0 : ERROR_FILE_NOT_FOUND;
    free(text);
    free(path);
    free(sec);
    free(k);
    free(d);
    return result;
}

/* Growable output text. */
typedef struct {
    char *p;
    size_t n, cap;
    int oom;
} sbuf;

static void put(sbuf *b, const char *s, size_t n)
{
    if (b->oom)
        return;
    if (b->n + n + 1 > b->cap) {
        size_t cap = (b->n + n + 1) * 2;
        char *np = realloc(b->p, cap);
        if (!np) { b->oom = 1; return; }
        b->p = np;
        b->cap = cap;
    }
    memcpy(b->p + b->n, s, n);
    b->n += n;
}

static void put_entry(sbuf *b, const char *k, const char *v, const char *nl)
{
    put(b, k, strlen(k));
    put(b, "=", 1);
    put(b, v, strlen(v));
    put(b, nl, strlen(nl));
}

/*
 * Sets section/key to val. A NULL val deletes the key, a NULL key deletes the section. Creates
 * the file, section and key as needed and keeps every other line. Declared long by the callers
 * (BOOL in Windows), so it returns a long.
 */
EXPORT long WritePrivateProfileString(const WCHAR *section, const WCHAR *key, const WCHAR *val,
                                      const WCHAR *file)
{
    char *path, *sec, *k, *v, *text = NULL;
    const char *nl = "\n";
    size_t len = 0, pos = 0;
    size_t sec_end = 0;          /* where a new key goes: after the section's last entry */
    int in_section = 0, sec_found = 0, done = 0, fd;
    sbuf out = {0};
    ini_line l;
    long ok = FALSE;

    if (!section && !key && !val)
        return TRUE; /* "flush the cache": nothing is cached here */
    if (!section || !file) {
        errno = ERROR_INVALID_PARAMETER;
        return FALSE;
    }
    path = ini_path(file);
    sec = to_utf8(section);
    k = to_utf8(key);
    v = to_utf8(val);
    if (!path || !sec || (key && !k) || (val && !v)) {
        errno = ERROR_NOT_ENOUGH_MEMORY;
        goto end;
    }
    fd = open(path, O_RDWR | O_CREAT | O_CLOEXEC, 0666);
    if (fd < 0) {
        errno = (errno == EACCES || errno == EROFS) ? ERROR_ACCESS_DENIED : ERROR_FILE_NOT_FOUND;
        goto end;
    }
    flock(fd, LOCK_EX);
    text = slurp(fd, &len);
    if (!text) {
        errno = ERROR_ACCESS_DENIED;
        close(fd);
        goto end;
    }
    if (memchr(text, '\r', len))
        nl = "\r\n";

    pos = bom_len(text, len);
    put(&out, text, pos);
    while (next_line(text, len, pos, &l)) {
        const char *name, *kv;
        size_t nn, vn;
        int drop = 0;
        if (section_of(&l, &name, &nn)) {
            in_section = same_name(name, nn, sec);
            if (in_section) {
                sec_found = 1;
                drop = !k; /* deleting the section: drop its header */
            }
        } else if (in_section && !k) {
            drop = 1; /* ... and its lines */
        } else if (in_section && !done && key_of(&l, &name, &nn, &kv, &vn) && same_name(name, nn, k)) {
            if (v)
                put_entry(&out, k, v, l.next > l.end ? nl : "");
            done = 1;
            drop = 1;
        }
        if (!drop)
            put(&out, text + l.start, l.next - l.start);
        if (in_section && k && l.tl > 0)
            sec_end = out.n;
        pos = l.next;
    }

    if (k && v && !done) {
        if (sec_found) {
            /* insert after the section's last non-blank line */
            sbuf fixed = {0};
            put(&fixed, out.p ? out.p : "", sec_end);
            if (sec_end > 0 && out.p[sec_end - 1] != '\n')
                put(&fixed, nl, strlen(nl));
            put_entry(&fixed, k, v, nl);
            put(&fixed, out.p ? out.p + sec_end : "", out.n - sec_end);
            free(out.p);
            out = fixed;
        } else {
            if (out.n > 0 && out.p[out.n - 1] != '\n')
                put(&out, nl, strlen(nl));
            put(&out, "[", 1);
            put(&out, sec, strlen(sec));
            put(&out, "]", 1);
            put(&out, nl, strlen(nl));
            put_entry(&out, k, v, nl);
        }
    }

    if (out.oom) {
        errno = ERROR_NOT_ENOUGH_MEMORY;
    } else {
        size_t off = 0;
        int failed = ftruncate(fd, 0) != 0 || lseek(fd, 0, SEEK_SET) != 0;
        while (!failed && off < out.n) {
            ssize_t w = write(fd, out.p + off, out.n - off);
            if (w < 0 && errno == EINTR)
                continue;
            if (w <= 0)
                failed = 1;
            else
                off += (size_t)w;
        }
        if (failed) {
            errno = ERROR_ACCESS_DENIED;
        } else {
            errno = 0;
            ok = TRUE;
        }
    }
    close(fd);
end:
    free(out.p);
    free(text);
    free(path);
    free(sec);
    free(k);
    free(v);
    return ok;
}
