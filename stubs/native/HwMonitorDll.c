/* Stand-in for HwMonitorDll.dll, the board vendor's Super I/O sensor library that 005's
 * MonitorItem calls through DllImport. Instead of reading the Super I/O chip, each call reads the
 * simulated board from the text file named by HWMON_BOARD (format: see stubs/machine/board.txt),
 * again on every call, and looks up `register <index> <value>` lines.
 *
 * Every function returns a 4-byte BOOL. A missing file or register gives FALSE and leaves *out as
 * it was. Readings are "register value - profile offset" as DeviceProfile.cs describes. */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef int BOOL;
#define TRUE 1
#define FALSE 0

/* Parses a whole token as a number: "0x" hex or decimal, with an optional sign. */
static int parse_number(const char *s, long long *out)
{
    char *end;
    int neg = 0;
    if (*s == '-' || *s == '+') {
        neg = (*s == '-');
        s++;
    }
    if (!isdigit((unsigned char)*s))
        return 0;
    if (s[0] == '0' && (s[1] == 'x' || s[1] == 'X'))
        *out = strtoll(s + 2, &end, 16);
    else
        *out = strtoll(s, &end, 10);
    if (*end != '\0')
        return 0;
    if (neg)
        *out = -*out;
    return 1;
}

/* Finds `register <index> <value>` in the board file; a later line overrides an earlier one. */
static BOOL read_register(int index, long long *value)
{
    const char *path = getenv("HWMON_BOARD");
    char line[1024];
    BOOL found = FALSE;
    FILE *f;

    if (path == NULL || (f = fopen(path, "r")) == NULL)
        return FALSE;
    while (fgets(line, sizeof line, f) != NULL) {
        char *hash = strchr(line, '#');
        char *keyword, *idx, *val;
        long long i, v;
        if (hash != NULL)
            *hash = '\0';
        keyword = strtok(line, " \t\r\n");
        if (keyword == NULL || strcmp(keyword, "register") != 0)
            continue;
        idx = strtok(NULL, " \t\r\n");
        val = strtok(NULL, " \t\r\n");
        if (idx == NULL || val == NULL || !parse_number(idx, &i) || !parse_number(val, &v))
            continue;
        if (i == index) {
            *value = v;
            found = TRUE;
        }
    }
    fclose(f);
    return found;
}

static BOOL read_sensor(int index, int offset, int *out)
{
    long long v;
    if (out == NULL || !read_register(index, &v))
        return FALSE;
    *out = (int)(v - offset);
    return TRUE;
}

/* Thousandths of a degree. sioIndex/sioData name the chip's ports, which a file does not need. */
BOOL GetCPUTemperatureSensorValue(int sioIndex, int sioData, int msrIndex, int msrOffset, int *out)
{
    (void)sioIndex;
    (void)sioData;
    return read_sensor(msrIndex, msrOffset, out);
}

/* Thousandths of a degree; the profile's offset is not passed for this one. */
BOOL GetMainboardTemperatureSensorValue(int sioIndex, int sioData, int index, int *out)
{
    (void)sioIndex;
    (void)sioData;
    return read_sensor(index, 0, out);
}

/* Millivolts. */
BOOL GetVoltageSensorValue(int sioIndex, int sioData, int index, int offset, int *out)
{
    (void)sioIndex;
    (void)sioData;
    return read_sensor(index, offset, out);
}

/* Bit 0: supply 1 present, bit 1: supply 2 present. */
BOOL GetPowerIndicator(int address, int offset, int *out)
{
    return read_sensor(address, offset, out);
}
