/* Stand-in for mxDiskInfoLib.dll, the vendor library that scans the disk ports and reports each
 * disk's model, serial number, size and SMART raw counts to 005's MonitorItem.GetDiskInfoFromAPI.
 * Instead of asking the disks, GetTotalDiskInfo reads the `disk` lines of the simulated board file
 * named by HWMON_BOARD (format: see stubs/machine/board.txt) into a snapshot; the counts and
 * PassDiskInfoByDiskIndex then answer from that snapshot, as the real scan-then-query API does. */
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef int BOOL;
#define TRUE 1
#define FALSE 0

#define MODEL_CHARS 41
#define SERIAL_CHARS 30
#define MAX_PORTS 64

/* Layout of MonitorItem.MXDiskInfo as Mono marshals it (CharSet.Unicode, bool as 4-byte BOOL).
 * Its Size=165 is below the fields' natural size, so the marshalled size is 180. */
typedef struct {
    uint32_t drivePort;
    BOOL isDiskExist;
    uint32_t totalDiskSize; /* GB */
    uint32_t rawValue05;    /* SMART 05: reallocated sectors */
    uint32_t rawValueC5;    /* SMART C5: pending sectors */
    uint32_t rawValueC6;    /* SMART C6: uncorrectable sectors */
    uint32_t AvgEraseCount;
    uint32_t life;          /* percent left */
    uint16_t modelName[MODEL_CHARS];
    uint16_t serialNumber[SERIAL_CHARS];
    uint32_t slotStatus;    /* kept by the caller; not touched here */
} MXDiskInfo;

_Static_assert(offsetof(MXDiskInfo, modelName) == 32, "modelName offset");
_Static_assert(offsetof(MXDiskInfo, serialNumber) == 114, "serialNumber offset");
_Static_assert(offsetof(MXDiskInfo, slotStatus) == 176, "slotStatus offset");
_Static_assert(sizeof(MXDiskInfo) == 180, "MXDiskInfo size");

typedef struct {
    uint32_t port;
    int present;
    char model[256];
    char serial[256];
    uint32_t sizeGB, raw05, rawC5, rawC6, avgEraseCount, life;
} Disk;

static Disk disks[MAX_PORTS];
static int portCount;
static int scanned;

/* Next whitespace-separated token; "double quotes" keep spaces inside one token. */
static char *next_token(char **p)
{
    char *s = *p, *start;
    while (*s == ' ' || *s == '\t' || *s == '\r' || *s == '\n')
        s++;
    if (*s == '\0')
        return NULL;
    if (*s == '"') {
        start = ++s;
        while (*s != '\0' && *s != '"')
            s++;
    } else {
        start = s;
        while (*s != '\0' && *s != ' ' && *s != '\t' && *s != '\r' && *s != '\n')
            s++;
    }
    if (*s != '\0')
        *s++ = '\0';
    *p = s;
    return start;
}

static int parse_uint(const char *s, uint32_t *out)
{
    char *end;
    unsigned long long v;
    if (s == NULL || *s < '0' || *s > '9')
        return 0;
    if (s[0] == '0' && (s[1] == 'x' || s[1] == 'X'))
        v = strtoull(s + 2, &end, 16);
    else
        v = strtoull(s, &end, 10);
    if (*end != '\0')
        return 0;
    *out = (uint32_t)v;
    return 1;
}

/* A model or serial of "-" stands for an empty one. */
static void copy_text(char *dst, size_t cap, const char *src)
{
    if (strcmp(src, "-") == 0)
        src = "";
    snprintf(dst, cap, "%s", src);
}

/* Reads the disk lines into the snapshot. FALSE if the board file cannot be read. */
static BOOL scan(void)
{
    const char *path = getenv("HWMON_BOARD");
    char line[1024];
    FILE *f;

    portCount = 0;
    scanned = 1;
    if (path == NULL || (f = fopen(path, "r")) == NULL)
        return FALSE;
    while (fgets(line, sizeof line, f) != NULL && portCount < MAX_PORTS) {
        char *p = line, *hash = strchr(line, '#');
        char *tok[11];
        uint32_t present;
        Disk d;
        int n;
        if (hash != NULL)
            *hash = '\0';
        for (n = 0; n < 11 && (tok[n] = next_token(&p)) != NULL; n++)
            ;
        if (n == 0 || strcmp(tok[0], "disk") != 0)
            continue;
        if (n < 11)
            continue;
        memset(&d, 0, sizeof d);
        if (!parse_uint(tok[1], &d.port) || !parse_uint(tok[2], &present) ||
            !parse_uint(tok[5], &d.sizeGB) || !parse_uint(tok[6], &d.raw05) ||
            !parse_uint(tok[7], &d.rawC5) || !parse_uint(tok[8], &d.rawC6) ||
            !parse_uint(tok[9], &d.avgEraseCount) || !parse_uint(tok[10], &d.life))
            continue;
        d.present = present != 0;
        copy_text(d.model, sizeof d.model, tok[3]);
        copy_text(d.serial, sizeof d.serial, tok[4]);
        disks[portCount++] = d;
    }
    fclose(f);
    return TRUE;
}

/* UTF-8 to NUL-terminated UTF-16 in a fixed field of cap units; the rest is zeroed. */
static void to_utf16(uint16_t *dst, size_t cap, const char *src)
{
    const unsigned char *s = (const unsigned char *)src;
    size_t n = 0;
    memset(dst, 0, cap * sizeof *dst);
    while (*s != '\0') {
        uint32_t c = *s++;
        int more = 0;
        if (c >= 0xF0) { c &= 0x07; more = 3; }
        else if (c >= 0xE0) { c &= 0x0F; more = 2; }
        else if (c >= 0xC0) { c &= 0x1F; more = 1; }
        else if (c >= 0x80) c = '?';
        while (more-- > 0 && (*s & 0xC0) == 0x80)
            c = (c << 6) | (*s++ & 0x3F);
        if (c >= 0x10000) {
            if (n + 2 > cap - 1)
                break;
            c -= 0x10000;
            dst[n++] = (uint16_t)(0xD800 | (c >> 10));
            dst[n++] = (uint16_t)(0xDC00 | (c & 0x3FF));
        } else {
            if (n + 1 > cap - 1)
                break;
            dst[n++] = (uint16_t)c;
        }
    }
}

/* Rescans the ports. */
BOOL GetTotalDiskInfo(void)
{
    return scan();
}

/* Disks present on the listed ports. */
int GetTotalDiskCount(void)
{
    int i, count = 0;
    if (!scanned)
        scan();
    for (i = 0; i < portCount; i++)
        count += disks[i].present;
    return count;
}

/* Ports listed, with or without a disk. */
int GetTotalPortCount(void)
{
    if (!scanned)
        scan();
    return portCount;
}

/* Fills info for the index-th listed port (file order). An index past the list reads as an
 * empty port numbered index. slotStatus is left as the caller had it. */
void PassDiskInfoByDiskIndex(int index, MXDiskInfo *info)
{
    uint32_t slotStatus;
    if (info == NULL)
        return;
    if (!scanned)
        scan();
    slotStatus = info->slotStatus;
    memset(info, 0, sizeof *info);
    info->slotStatus = slotStatus;
    if (index < 0 || index >= portCount) {
        info->drivePort = (uint32_t)index;
        return;
    }
    info->drivePort = disks[index].port;
    info->isDiskExist = disks[index].present ? TRUE : FALSE;
    if (!disks[index].present)
        return;
    info->totalDiskSize = disks[index].sizeGB;
    info->rawValue05 = disks[index].raw05;
    info->rawValueC5 = disks[index].rawC5;
    info->rawValueC6 = disks[index].rawC6;
    info->AvgEraseCount = disks[index].avgEraseCount;
    info->life = disks[index].life;
    to_utf16(info->modelName, MODEL_CHARS, disks[index].model);
    to_utf16(info->serialNumber, SERIAL_CHARS, disks[index].serial);
}
